namespace WELBEZO.Data.Entities.Order;

/// <summary>
/// 导航点 entity
/// </summary>
/// <remarks>
/// 表示无人搬运车（AGV）在运动过程中路径的起点或终点，以及执行动作的地点。<br />
/// 起点和终点区别在于路径段scripts中：以终点节点的名称命名。<br />
/// 没有任意一个路径段可以将某个节点既存为起始节点，又存为终止节点。
/// </remarks>
public class NodeEntity : AuditEntity
{
    /// <summary>
    /// 类型
    /// </summary>
    /// <remarks>
    /// 导航点的种类：[virtual（虚拟节点）、temporary（临时节点）]，后续可以拓展
    /// </remarks>
    public required string Kind { get; set; }

    /// <summary>
    /// 小类
    /// </summary>
    /// <remarks>
    /// 导航点的类型：[normal（普通导航点）、wait（等待点）、work（工作点）、parking（停车点）、ready（预备点）、unload（卸载点）、load（装配点）、charger（充电点）、mount（挂载功能）、unmount（离挂功能）、extend（扩展轴移动）、rack（货架）、elevator（电梯），后续可以拓展
    /// </remarks>
    public required string Type { get; set; }

    /// <summary>
    /// 编码
    /// </summary>
    /// <remarks>
    /// 导航点的名称，该ID在一辆AGV的配置内是唯一的，其中车载部分和车外部分不共享Id，也可以用于唯一标识该节点
    /// </remarks>
    public required string Code { get; set; }

    /// <summary>
    /// 名称
    /// </summary>
    /// <remarks>
    /// 节点名称
    /// </remarks>
    public string? Name { get; set; }

    /// <summary>
    /// 节点编号
    /// </summary>
    /// <remarks>
    /// 节点的唯一标识，该Id在一辆AGV的配置内是唯一的，其中车载部分和车外部分不共享Id。
    /// </remarks>
    public required string NodeId { get; set; }

    /// <summary>
    /// 顺序号
    /// </summary>
    /// <remarks>
    /// 顺序号用于标识节点在订单中的执行顺序，通常从1开始递增
    /// </remarks>
    public int SequenceId { get; set; }

    /// <summary>
    /// 节点描述
    /// </summary>
    /// <remarks>
    /// 节点的描述
    /// </remarks>
    public string? NodeDescription { get; set; }

    /// <summary>
    /// 已下发
    /// </summary>
    /// <remarks>
    /// 该节点是否已下发
    /// </remarks>
    public bool Released { get; set; }

    // Relationships
    /// <summary>
    /// Actions
    /// </summary>
    public virtual ICollection<ActionEntity> Actions { get; set; } = new List<ActionEntity>();

    /// <summary>
    /// NodePosition
    /// </summary>
    public virtual NodePositionEntity? NodePosition { get; set; }

    /// <summary>
    /// StartNodes
    /// </summary>
    public virtual ICollection<EdgeEntity> StartNodes { get; set; } = new List<EdgeEntity>();
    
    /// <summary>
    /// EndNodes
    /// </summary>
    public virtual ICollection<EdgeEntity> EndNodes { get; set; } = new List<EdgeEntity>();
}
