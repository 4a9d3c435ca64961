namespace WELBEZO.Data.Entities.Order;

/// <summary>
/// 路径段 entity
/// </summary>
/// <remarks>
/// 表示无人搬运车（AGV）的运动路径。
/// </remarks>
public class EdgeEntity : AuditEntity
{
    /// <summary>
    /// 类型
    /// </summary>
    /// <remarks>
    /// 路径段的种类：[virtual（虚拟节点）、temporary（临时节点）]，后续可以拓展
    /// </remarks>
    public required string Kind { get; set; }

    /// <summary>
    /// 小类
    /// </summary>
    /// <remarks>
    /// 路径段的类型：[normal（普通路径段）、unload（卸载路径段）、load（装载路径段）、charger（充电电站路径段）、mount（挂载功能）、unmount（离挂功能）、extend（扩展轴移动）、rack（货架）、elevator（电梯）]，后续可以拓展
    /// </remarks>
    public required string Type { get; set; }

    /// <summary>
    /// 编码
    /// </summary>
    /// <remarks>
    /// 路径段的名称，该ID在一辆AGV的配置内是唯一的，其中车载部分和车外部分不共享Id，也可以用于唯一标识该节点
    /// </remarks>
    public required string Code { get; set; }

    /// <summary>
    /// 名称
    /// </summary>
    /// <remarks>
    /// 路径段的名称
    /// </remarks>
    public string? Name { get; set; }

    /// <summary>
    /// 是否单向
    /// </summary>
    /// <remarks>
    /// 路径段是否只允许单向通行
    /// </remarks>
    public bool IsOneway { get; set; }

    /// <summary>
    /// 路径段编号
    /// </summary>
    /// <remarks>
    /// 路径段的唯一标识，该ID在一辆AGV的配置内是唯一的，其中车载部分和车外部分不共享Id。
    /// </remarks>
    public required string EdgeId { get; set; }

    /// <summary>
    /// 顺序号
    /// </summary>
    /// <remarks>
    /// 顺序号用于标识路径段在订单中的执行顺序，通常从1开始递增
    /// </remarks>
    public int SequenceId { get; set; }

    /// <summary>
    /// 路径段描述
    /// </summary>
    /// <remarks>
    /// 路径段的描述
    /// </remarks>
    public string? EdgeDescription { get; set; }

    /// <summary>
    /// 已下发
    /// </summary>
    /// <remarks>
    /// 该路径段是否已下发
    /// </remarks>
    public bool Released { get; set; }

    /// <summary>
    /// 起点节点
    /// </summary>
    /// <remarks>
    /// 路径段的起点节点
    /// </remarks>
    public required string StartNodeId { get; set; }

    /// <summary>
    /// 终点节点
    /// </summary>
    /// <remarks>
    /// 路径段的终点节点
    /// </remarks>
    public required string EndNodeId { get; set; }

    /// <summary>
    /// 最大速度
    /// </summary>
    /// <remarks>
    /// 该路径段允许的最大速度，单位 m/s
    /// </remarks>
    public double MaxSpeed { get; set; }

    /// <summary>
    /// 最大高度
    /// </summary>
    /// <remarks>
    /// 该路径段的最大高度，单位 m
    /// </remarks>
    public double MaxHeight { get; set; }

    /// <summary>
    /// 最小高度
    /// </summary>
    /// <remarks>
    /// 该路径段的最小高度，单位 m
    /// </remarks>
    public double MinHeight { get; set; }

    /// <summary>
    /// 路径角度
    /// </summary>
    /// <remarks>
    /// 该路径段移动方向与地图坐标系之间的夹角，单位 rad，取值范围 [-π , π)
    /// </remarks>
    public double Orientation { get; set; }

    /// <summary>
    /// 偏差角范围
    /// </summary>
    /// <remarks>
    /// 车辆是否保持方向变化：该值取决于行进方向、最终方向和路径段方向之间的角度关系<br />
    /// undefined：无要求，车辆通过该点时方向任意<br />
    /// along：沿路径段方向，车辆通过该点时方向与路径段方向一致(与路径段方向的偏差小于90°)<br />
    /// opposite：与路径段方向相反，车辆通过该点时方向与路径段方向相反(与路径段方向的偏差大于90°)<br />
    /// tangential：与路径段方向相切，车辆通过该点时方向与路径段方向相切(与路径段方向的偏差等于90°)
    /// </remarks>
    public string? OrientationType { get; set; }

    /// <summary>
    /// 行走方向
    /// </summary>
    /// <remarks>
    /// 车辆选择前进或后退行走的方向，forward：前进行走，reverse：后退行走
    /// </remarks>
    public string? Direction { get; set; }

    /// <summary>
    /// 允许旋转
    /// </summary>
    /// <remarks>
    /// 该路径段是否允许旋转（默认值为false）
    /// </remarks>
    public bool RotationAllowed { get; set; }

    /// <summary>
    /// 最大旋转速度
    /// </summary>
    /// <remarks>
    /// 如果该路径段允许旋转，则有最大旋转速度，单位 rad/s，取值范围（0,+∞）
    /// </remarks>
    public double MaxRotationSpeed { get; set; }

    /// <summary>
    /// 长度
    /// </summary>
    /// <remarks>
    /// 路径段的长度，用于插值参数 t 的计算，单位 m
    /// </remarks>
    public double Length { get; set; }

    // Relationships

    /// <summary>
    /// Trajectory
    /// </summary>
    public virtual TrajectoryEntity? Trajectory { get; set; }

    /// <summary>
    /// StartNode
    /// </summary>
    public virtual NodeEntity? StartNode { get; set; }

    /// <summary>
    /// EndNode
    /// </summary>
    public virtual NodeEntity? EndNode { get; set; }

    /// <summary>
    /// Actions
    /// </summary>
    public virtual ICollection<ActionEntity> Actions { get; set; } = new List<ActionEntity>();
}
