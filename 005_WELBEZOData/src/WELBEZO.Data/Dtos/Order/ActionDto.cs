/*
 * Carries one action of an order, optionally tied to a node or an edge. It holds the action's
 * type, id and blocking type, and collects its key/value parameters.
 */
#nullable enable

namespace WELBEZO.Data.Dtos.Order;

/// <summary>动作数据传输对象，记录动作类型、参数、阻塞类型等。</summary>
public class ActionDto : Common.Service.Dtos.AuditDto
{
    /// <summary>NodeId</summary>
    public string? NodeId { get; set; }

    /// <summary>EdgeId</summary>
    public string? EdgeId { get; set; }

    /// <summary>动作类型，指明动作的具体功能</summary>
    public required string ActionType { get; set; }

    /// <summary>动作的唯一标识符，确保不同动作间可区分</summary>
    public required string ActionId { get; set; }

    /// <summary>动作的文本描述信息，供用户人工判读</summary>
    public string? ActionDescription { get; set; }

    /// <summary>阻塞类型指示动作是否阻塞小车行驶</summary>
    public required string BlockingType { get; set; }

    public virtual NodeDto? Node { get; set; }

    public virtual EdgeDto? Edge { get; set; }

    /// <summary>
    /// Starts as an empty list, so a new instance never has a null collection.
    /// </summary>
    public virtual ICollection<ActionParameterDto> ActionParameters { get; set; } = new List<ActionParameterDto>();
}
