using Common.Service.Dtos.Validators;
using FluentValidation;

namespace WELBEZO.Data.Dtos.Data.Validators;

/// <summary>
/// CarTrafficDtoValidator 车辆交通管制 数据传输对象验证器 / validator of CarTrafficDto
/// </summary>
public class CarTrafficDtoValidator : AuditDtoValidator<CarTrafficDto>
{
    /// <summary>
    /// 构造函数：必填字段不为空且不超过列宽 / constructor: required fields are not empty and fit their column
    /// </summary>
    public CarTrafficDtoValidator()
    {
        // Both car ids are checked separately, so the same id on both sides passes; Count is not
        // checked.
        RuleFor(e => e.FromCarId)
            .NotEmpty()
            .MaximumLength(50);

        RuleFor(e => e.ToCarId)
            .NotEmpty()
            .MaximumLength(50);
    }
}
