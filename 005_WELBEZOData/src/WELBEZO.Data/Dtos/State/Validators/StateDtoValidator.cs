using Common.Service.Dtos.Validators;
using FluentValidation;

namespace WELBEZO.Data.Dtos.State.Validators;

/// <summary>
/// StateDtoValidator 状态 数据传输对象验证器 / validator of StateDto
/// </summary>
public class StateDtoValidator : AuditDtoValidator<StateDto>
{
    /// <summary>
    /// 构造函数：必填字段不为空且不超过列宽 / constructor: required fields are not empty and fit their column
    /// </summary>
    public StateDtoValidator()
    {
        // These are the same three identity fields as in the factsheet validator, with the same
        // rule: non-empty and at most 50 characters.
        RuleFor(e => e.CarId)
            .NotEmpty()
            .MaximumLength(50);

        RuleFor(e => e.Manufacturer)
            .NotEmpty()
            .MaximumLength(50);

        RuleFor(e => e.SerialNumber)
            .NotEmpty()
            .MaximumLength(50);
    }
}
