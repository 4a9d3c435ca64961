namespace WELBEZO.Data.Entities.State;

/// <summary>
/// 边状态信息（order.edgeState）—— 路径中已执行的边；序列 ID 0、2、4 等为边
/// </summary>
public class EdgeStateEntity : AuditEntity
{
    /// <summary>
    /// 状态ID（外键 StateEntity）
    /// </summary>
    public required string StateId { get; set; }

    /// <summary>订单内唯一的边 ID</summary>
    public required string EdgeId { get; set; }

    /// <summary>路径中的顺序（0=首个节点 → 2 → 4 …）</summary>
    public int SequenceId { get; set; }

    /// <summary>边描述</summary>
    public string? EdgeDescription { get; set; }

    /// <summary>该边是否已穿越释放</summary>
    public bool Released { get; set; }

    #region 导航属性

    /// <summary>底盘状态（父状态）</summary>
    public virtual StateEntity State { get; set; } = null!;

    /// <summary>轨迹信息</summary>
    public virtual TrajectoryEntity? Trajectory { get; set; }

    #endregion
}
