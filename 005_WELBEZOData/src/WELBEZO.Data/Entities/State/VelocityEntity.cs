namespace WELBEZO.Data.Entities.State;

/// <summary>
/// 速度状态（state.velocity）—— 底盘速度矢量
/// </summary>
public class VelocityEntity : AuditEntity
{
    /// <summary>
    /// 状态ID（外键 StateEntity）
    /// </summary>
    public required string StateId { get; set; }

    /// <summary>x 方向平移速度 / m/s</summary>
    public double Vx { get; set; }

    /// <summary>y 方向平移速度 / m/s</summary>
    public double Vy { get; set; }

    /// <summary>车辆自转角速度 / rad/s</summary>
    public double Omega { get; set; }

    #region 导航属性

    /// <summary>底盘状态（父状态）</summary>
    public virtual StateEntity State { get; set; } = null!;

    #endregion
}
