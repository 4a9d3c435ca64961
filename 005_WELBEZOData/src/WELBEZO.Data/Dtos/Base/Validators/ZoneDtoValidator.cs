using Common.Service.Dtos.Validators;
using FluentValidation;

namespace WELBEZO.Data.Dtos.Base.Validators;

/// <summary>
/// ZoneDtoValidator 区域 数据传输对象验证器 / validator of ZoneDto
/// </summary>
public class ZoneDtoValidator : AuditDtoValidator<ZoneDto>
{
    /// <summary>
    /// 构造函数：必填字段不为空且不超过列宽 / constructor: required fields are not empty and fit their column
    /// </summary>
    public ZoneDtoValidator()
    {
        // Only Kind, Type and Code are checked; a MaxCar of zero or a negative count passes this
        // validator.
        RuleFor(e => e.Kind)
            .NotEmpty()
            .MaximumLength(50);

        RuleFor(e => e.Type)
            .NotEmpty()
            .MaximumLength(50);

        RuleFor(e => e.Code)
            .NotEmpty()
            .MaximumLength(50);
    }
}
