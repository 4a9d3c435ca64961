namespace WELBEZO.Data.Entities.State;

/// <summary>
/// 控制点坐标（order.controlPoints）—— NURBS 轨迹的控制点坐标
/// </summary>
public class ControlPointEntity : AuditEntity
{
    /// <summary>
    /// 轨迹ID（外键 TrajectoryEntity）
    /// </summary>
    public required string TrajectoryId { get; set; }

    /// <summary>x 坐标 / m</summary>
    public double X { get; set; }

    /// <summary>y 坐标 / m</summary>
    public double Y { get; set; }

    /// <summary>控制点权重</summary>
    public double Weight { get; set; }

    #region 导航属性

    /// <summary>所属轨迹（父轨迹）</summary>
    public virtual TrajectoryEntity Trajectory { get; set; } = null!;

    #endregion
}
