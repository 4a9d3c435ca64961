using Common.Service.Dtos.Validators;
using FluentValidation;

namespace WELBEZO.Data.Dtos.Base.Validators;

/// <summary>
/// EdgeDtoValidator 边 数据传输对象验证器 / validator of EdgeDto
/// </summary>
public class EdgeDtoValidator : AuditDtoValidator<EdgeDto>
{
    /// <summary>
    /// 构造函数：必填字段不为空且不超过列宽 / constructor: required fields are not empty and fit their column
    /// </summary>
    public EdgeDtoValidator()
    {
        // Each rule runs on its own, so one call reports every failing field; whitespace-only text
        // fails NotEmpty, and 51 characters fails MaximumLength.
        RuleFor(e => e.Kind)
            .NotEmpty()
            .MaximumLength(50);

        RuleFor(e => e.Type)
            .NotEmpty()
            .MaximumLength(50);

        RuleFor(e => e.Code)
            .NotEmpty()
            .MaximumLength(50);

        RuleFor(e => e.EdgeId)
            .NotEmpty()
            .MaximumLength(50);

        // Start and end node ids are checked separately, so equal values pass.
        RuleFor(e => e.StartNodeId)
            .NotEmpty()
            .MaximumLength(50);

        RuleFor(e => e.EndNodeId)
            .NotEmpty()
            .MaximumLength(50);
    }
}
