using Common.Service.Dtos.Validators;
using FluentValidation;

namespace WELBEZO.Data.Dtos.Data.Validators;

/// <summary>
/// StandbyDtoValidator 待命点 数据传输对象验证器 / validator of StandbyDto
/// </summary>
public class StandbyDtoValidator : AuditDtoValidator<StandbyDto>
{
    /// <summary>
    /// 构造函数：必填字段不为空且不超过列宽 / constructor: required fields are not empty and fit their column
    /// </summary>
    public StandbyDtoValidator()
    {
        // Code and State must be non-empty and at most 50 characters; NotEmpty also fails on null
        // or whitespace-only text.
        RuleFor(e => e.Code)
            .NotEmpty()
            .MaximumLength(50);

        RuleFor(e => e.State)
            .NotEmpty()
            .MaximumLength(50);
    }
}
