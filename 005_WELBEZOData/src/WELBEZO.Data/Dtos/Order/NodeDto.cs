using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.Order;

/// <summary>
/// One node of an order. Its pose appears twice: once as NodePositionX, NodePositionY and
/// NodePositionTheta, and once in NodePosition, which also carries the map and the allowed
/// deviation. This class does not keep the two in step. SequenceId gives the node's place in the
/// order.
/// </summary>
public class NodeDto : AuditDto
{
    /// <summary>
    /// 节点类型
    /// </summary>
    public required string Kind { get; set; }

    /// <summary>
    /// 节点类型
    /// </summary>
    public required string Type { get; set; }

    /// <summary>
    /// 编码
    /// </summary>
    public required string Code { get; set; }

    /// <summary>
    /// 名称
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// 节点id
    /// </summary>
    public required string NodeId { get; set; }

    /// <summary>
    /// 节点次序
    /// </summary>
    public int SequenceId { get; set; }

    /// <summary>
    /// 节点描述
    /// </summary>
    public string NodeDescription { get; set; }

    /// <summary>
    /// 是否已发布
    /// </summary>
    public bool Released { get; set; }

    /// <summary>
    /// 节点X位置[m]
    /// </summary>
    public double NodePositionX { get; set; }

    /// <summary>
    /// 节点Y位置[m]
    /// </summary>
    public double NodePositionY { get; set; }

    /// <summary>
    /// 节点角度[rad]
    /// </summary>
    public double NodePositionTheta { get; set; }

    /// <summary>
    /// 节点偏移量（属性位置）
    /// </summary>
    public virtual NodePositionDto NodePosition { get; set; }

    /// <summary>
    /// 动作集合（导航属性）
    /// </summary>
    public virtual ICollection<ActionDto> Actions { get; set; } = new List<ActionDto>();

    /// <summary>
    /// 该节点作为起点的边集合（导航属性）
    /// </summary>
    public virtual ICollection<EdgeDto> StartNodes { get; set; } = new List<EdgeDto>();

    /// <summary>
    /// 该节点作为终点的边集合（导航属性）
    /// </summary>
    public virtual ICollection<EdgeDto> EndNodes { get; set; } = new List<EdgeDto>();
}
