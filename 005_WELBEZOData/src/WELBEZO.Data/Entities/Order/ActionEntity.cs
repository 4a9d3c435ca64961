namespace WELBEZO.Data.Entities.Order;

/// <summary>
/// 动作 entity
/// </summary>
/// <remarks>
/// 表示无人搬运车（AGV）在某个导航点或路径段上需要执行的动作。
/// </remarks>
public class ActionEntity : AuditEntity
{
    /// <summary>
    /// 导航点编号
    /// </summary>
    /// <remarks>
    /// 导航点编号idstring指导航点的唯一标识。该Id在一辆AGV的配置内是唯一的，其中车载部分和车外部分不共享Id。
    /// </remarks>
    public string? NodeId { get; set; }

    /// <summary>
    /// 路径段编号
    /// </summary>
    /// <remarks>
    /// 路径段编号idstring指路径段的唯一标识。该ID在一辆AGV的配置内是唯一的，其中车载部分和车外部分不共享id。
    /// </remarks>
    public string? EdgeId { get; set; }

    /// <summary>
    /// 动作类型
    /// </summary>
    /// <remarks>
    /// 动作的类型，不同厂商之间的AGV该参数应为物料类型type描述的字符串相同
    /// </remarks>
    public required string ActionType { get; set; }

    /// <summary>
    /// 动作编号
    /// </summary>
    /// <remarks>
    /// 动作的唯一标识，该Id在该AGV的配置内是唯一的，其中车载部分和车外部分不共享Id。
    /// </remarks>
    public required string ActionId { get; set; }

    /// <summary>
    /// 动作描述
    /// </summary>
    /// <remarks>
    /// 动作的描述
    /// </remarks>
    public string? ActionDescription { get; set; }

    /// <summary>
    /// 阻塞类型
    /// </summary>
    /// <remarks>
    /// 动作执行过程中的阻塞类型<br />
    /// 阻塞类型 description：<br />
    /// NONE：动作执行过程中AGV可以继续行进<br />
    /// SOFT：AGV可以开始规划路径，但不能移动，只能在碰撞检测的允许下旋转<br />
    /// HARD：动作执行过程中AGV不能继续行进或规划路径<br />
    /// 车企平台首先需要避免上述指令的产生。除此之外，在上述指令产生的情况下，如果所有的指令都是NONE，然后车企平台按照先来后到，分批下发指令给AGV，防止动作之间的协调问题
    /// </remarks>
    public required string BlockingType { get; set; }

    // Relationships

    /// <summary>
    /// Node
    /// </summary>
    public virtual NodeEntity? Node { get; set; }

    /// <summary>
    /// Edge
    /// </summary>
    public virtual EdgeEntity? Edge { get; set; }

    /// <summary>
    /// ActionParameters
    /// </summary>
    public virtual ICollection<ActionParameterEntity> ActionParameters { get; set; } = new List<ActionParameterEntity>();
}
