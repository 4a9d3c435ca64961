using Common.Service.Dtos.Validators;
using FluentValidation;

namespace WELBEZO.Data.Dtos.Data.Validators;

/// <summary>
/// AvoidDtoValidator 避让点 数据传输对象验证器 / validator of AvoidDto
/// </summary>
public class AvoidDtoValidator : AuditDtoValidator<AvoidDto>
{
    /// <summary>
    /// 构造函数：必填字段不为空且不超过列宽 / constructor: required fields are not empty and fit their column
    /// </summary>
    public AvoidDtoValidator()
    {
        // Only Code and State are checked; NodeId and Name pass even when null or empty.
        RuleFor(e => e.Code)
            .NotEmpty()
            .MaximumLength(50);

        RuleFor(e => e.State)
            .NotEmpty()
            .MaximumLength(50);
    }
}
