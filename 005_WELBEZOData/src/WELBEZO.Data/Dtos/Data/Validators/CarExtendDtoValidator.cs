using Common.Service.Dtos.Validators;
using FluentValidation;

namespace WELBEZO.Data.Dtos.Data.Validators;

/// <summary>
/// CarExtendDtoValidator 车辆扩展 数据传输对象验证器 / validator of CarExtendDto
/// </summary>
public class CarExtendDtoValidator : AuditDtoValidator<CarExtendDto>
{
    /// <summary>
    /// 构造函数：必填字段不为空且不超过列宽 / constructor: required fields are not empty and fit their column
    /// </summary>
    public CarExtendDtoValidator()
    {
        // Only Key is checked; CarId and Value may be null or empty, and Value has no length limit
        // here.
        RuleFor(e => e.Key)
            .NotEmpty()
            .MaximumLength(50);
    }
}
