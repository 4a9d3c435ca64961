/*
 * Describes one edge of an order running from a start node to an end node. Both ends are given by
 * id and by code. It carries the edge's position in the order (SequenceId), whether it has been
 * released, and its limits for speed, height, orientation and rotation. It can link to an optional
 * trajectory and holds the actions to run on the edge. IsOneway, Released and RotationAllowed all
 * default to false.
 */
#nullable enable

namespace WELBEZO.Data.Dtos.Order;

/// <summary>描述路线的数据传输对象，定义AGV行进路径与方向参数。</summary>
public class EdgeDto : Common.Service.Dtos.AuditDto
{
    /// <summary>路线种类</summary>
    public required string Kind { get; set; }

    /// <summary>路线类型，区分路线的几何生成方式。</summary>
    public required string Type { get; set; }

    /// <summary>编号</summary>
    public required string Code { get; set; }

    /// <summary>名称</summary>
    public string? Name { get; set; }

    /// <summary>指明路线行驶模式为单向或双向，控制路线可行驶方向性</summary>
    public bool IsOneway { get; set; } = false;

    /// <summary>路线编号，订单中路线的唯一标识符，各路线间不可重复</summary>
    public required string EdgeId { get; set; }

    /// <summary>路线在订单中的先后顺序编号</summary>
    public int SequenceId { get; set; }

    /// <summary>路线描述信息，供用户阅读无实际逻辑含义</summary>
    public string? EdgeDescription { get; set; }

    /// <summary>路线是否已下发，默认false</summary>
    public bool Released { get; set; } = false;

    /// <summary>起始站点编号</summary>
    public required string StartNodeId { get; set; }

    /// <summary>终止站点编号</summary>
    public required string EndNodeId { get; set; }

    /// <summary>路线允许行驶的最大速度，单位为米每秒</summary>
    public double MaxSpeed { get; set; }

    /// <summary>限制车辆在该路线段行驶时的最大高度，单位为米</summary>
    public double MaxHeight { get; set; }

    /// <summary>限制车辆在该路线段行驶时的最小高度，单位为米</summary>
    public double MinHeight { get; set; }

    /// <summary>AGV行驶的朝向，单位为弧度</summary>
    public double Orientation { get; set; }

    /// <summary>设置当前路线AGV允许的朝向类型</summary>
    public string? OrientationType { get; set; }

    /// <summary>车辆通过路线的方向</summary>
    public string? Direction { get; set; }

    /// <summary>是否允许在当前路线段上自旋，默认false</summary>
    public bool RotationAllowed { get; set; } = false;

    /// <summary>允许自旋时的最大角速度，单位为弧度每秒(rad/s)</summary>
    public double MaxRotationSpeed { get; set; }

    /// <summary>路线长度</summary>
    public double Length { get; set; }

    /// <summary>起始站点编码</summary>
    public required string StartNodeCode { get; set; }

    /// <summary>终止站点编码</summary>
    public required string EndNodeCode { get; set; }

    /// <summary>
    /// Optional; an edge without a trajectory carries no curve geometry here.
    /// </summary>
    public virtual TrajectoryDto? Trajectory { get; set; }

    /// <summary>
    /// Both node references may be null while StartNodeId/EndNodeId are required; nothing in this
    /// class checks that they agree.
    /// </summary>
    public virtual NodeDto? StartNode { get; set; }

    public virtual NodeDto? EndNode { get; set; }

    /// <summary>
    /// Starts empty, so callers can add actions without a null check.
    /// </summary>
    public virtual ICollection<ActionDto> Actions { get; set; } = new List<ActionDto>();
}
