using Common.Service.Dtos.Validators;

namespace WELBEZO.Data.Dtos.Order.Validators;

/// <summary>
/// NodeDtoValidator
/// </summary>
public class NodeDtoValidator : AuditDtoValidator<NodeDto>
{
    /// <summary>
    /// 构造函数
    /// </summary>
    public NodeDtoValidator()
    {
    }
}
