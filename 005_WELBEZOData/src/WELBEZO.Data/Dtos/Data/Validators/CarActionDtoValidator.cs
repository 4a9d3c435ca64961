using Common.Service.Dtos.Validators;
using FluentValidation;

namespace WELBEZO.Data.Dtos.Data.Validators;

/// <summary>
/// CarActionDtoValidator 车辆动作 数据传输对象验证器 / validator of CarActionDto
/// </summary>
public class CarActionDtoValidator : AuditDtoValidator<CarActionDto>
{
    /// <summary>
    /// 构造函数：必填字段不为空且不超过列宽 / constructor: required fields are not empty and fit their column
    /// </summary>
    public CarActionDtoValidator()
    {
        // CarTypeId must be present and at most 50 characters; whether it names an existing car
        // type is not checked here.
        RuleFor(e => e.CarTypeId)
            .NotEmpty()
            .MaximumLength(50);

        RuleFor(e => e.Code)
            .NotEmpty()
            .MaximumLength(50);
    }
}
