using Common.Service.Dtos.Validators;

namespace WELBEZO.Data.Dtos.Order.Validators;

/// <summary>
/// NodePositionDtoValidator
/// </summary>
public class NodePositionDtoValidator : AuditDtoValidator<NodePositionDto>
{
    /// <summary>
    /// 构造函数
    /// </summary>
    public NodePositionDtoValidator()
    {
    }
}
