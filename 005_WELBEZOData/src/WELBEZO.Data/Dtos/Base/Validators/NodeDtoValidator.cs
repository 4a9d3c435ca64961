using Common.Service.Dtos.Validators;
using FluentValidation;

namespace WELBEZO.Data.Dtos.Base.Validators;

/// <summary>
/// NodeDtoValidator 节点 数据传输对象验证器 / validator of NodeDto
/// </summary>
public class NodeDtoValidator : AuditDtoValidator<NodeDto>
{
    /// <summary>
    /// 构造函数：必填字段不为空且不超过列宽 / constructor: required fields are not empty and fit their column
    /// </summary>
    public NodeDtoValidator()
    {
        RuleFor(e => e.Kind)
            .NotEmpty()
            .MaximumLength(50);

        RuleFor(e => e.Type)
            .NotEmpty()
            .MaximumLength(50);

        RuleFor(e => e.Code)
            .NotEmpty()
            .MaximumLength(50);

        // The required keyword only forces assignment at compile time, so an empty or whitespace
        // NodeId is caught only by this rule.
        RuleFor(e => e.NodeId)
            .NotEmpty()
            .MaximumLength(50);
    }
}
