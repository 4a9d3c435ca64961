/*
 * Carries one key/value parameter of an action, linked by the required ActionId and an optional
 * Action reference.
 */
#nullable enable

namespace WELBEZO.Data.Dtos.Order;

/// <summary>动作参数数据传输对象。</summary>
public class ActionParameterDto : Common.Service.Dtos.AuditDto
{
    /// <summary>ActionId</summary>
    public required string ActionId { get; set; }

    public required string Key { get; set; }

    public string? Value { get; set; }

    public virtual ActionDto? Action { get; set; }
}
