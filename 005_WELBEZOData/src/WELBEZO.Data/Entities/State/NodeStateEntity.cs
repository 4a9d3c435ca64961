namespace WELBEZO.Data.Entities.State;

/// <summary>
/// 已执行节点状态（order.nodeStates）—— VDA5050 沿订单依次执行的节点列表（含已访问/正在执行）
/// </summary>
public class NodeStateEntity : AuditEntity
{
    /// <summary>
    /// 状态ID（外键 StateEntity）
    /// </summary>
    public required string StateId { get; set; }

    /// <summary>订单内唯一的节点 ID</summary>
    public required string NodeId { get; set; }

    /// <summary>路径中的顺序（0=第1个、2=第2个、4=第3个，与边一起计数）</summary>
    public int SequenceId { get; set; }

    /// <summary>节点描述，如站点说明</summary>
    public string? NodeDescription { get; set; }

    /// <summary>该节点是否被释放</summary>
    public bool Released { get; set; }

    #region 导航属性

    /// <summary>底盘状态（父状态）</summary>
    public virtual StateEntity State { get; set; } = null!;

    /// <summary>
    /// 节点位置信息
    /// </summary>
    public virtual NodePositionEntity? NodePosition { get; set; }

    #endregion
}
