namespace WELBEZO.Data.Entities.State;

/// <summary>
/// 动作状态信息（order.actionState）—— 单次动作的执行状态与结果
/// </summary>
public class ActionStateEntity : AuditEntity
{
    /// <summary>
    /// 状态ID（外键 StateEntity）
    /// </summary>
    public required string StateId { get; set; }

    /// <summary>订单内唯一的动作 ID</summary>
    public required string ActionId { get; set; }

    /// <summary>动作类型</summary>
    public string? ActionType { get; set; }

    /// <summary>动作描述</summary>
    public string? ActionDescription { get; set; }

    /// <summary>动作状态</summary>
    public required string ActionStatus { get; set; }

    /// <summary>结果描述</summary>
    public string? ResultDescription { get; set; }

    #region 导航属性

    /// <summary>底盘状态（父状态）</summary>
    public virtual StateEntity State { get; set; } = null!;

    #endregion
}
