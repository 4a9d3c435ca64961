namespace WELBEZO.Data.Entities.State;

/// <summary>
/// 安全状态（state.safetyState）—— AGV 安全状态信息
/// </summary>
public class SafetyStateEntity : AuditEntity
{
    /// <summary>
    /// 状态ID（外键 StateEntity）
    /// </summary>
    public required string StateId { get; set; }

    /// <summary>E-Stop 状态</summary>
    public required string EStop { get; set; }

    /// <summary>AGV 是否处于保护场违规状态</summary>
    public bool FieldViolation { get; set; }

    #region 导航属性

    /// <summary>底盘状态（父状态）</summary>
    public virtual StateEntity State { get; set; } = null!;

    #endregion
}
