namespace WELBEZO.Data.Entities.Order;

/// <summary>
/// 控制点 entity
/// </summary>
/// <remarks>
/// 表示无人搬运车（AGV）在某个导航点或路径段上需要控制的点。
/// </remarks>
public class ControlPointEntity : AuditEntity
{
    /// <summary>
    /// 轨迹编号
    /// </summary>
    /// <remarks>
    /// 该控制点所属轨迹的标识。
    /// </remarks>
    public required string TrajectoryId { get; set; }

    /// <summary>
    /// X坐标
    /// </summary>
    /// <remarks>
    /// 控制的x轴坐标，单位 m
    /// </remarks>
    public double X { get; set; }

    /// <summary>
    /// Y坐标
    /// </summary>
    /// <remarks>
    /// 控制的y轴坐标，单位 m
    /// </remarks>
    public double Y { get; set; }

    /// <summary>
    /// 权重
    /// </summary>
    /// <remarks>
    /// 控制点的权重，用于控制路径的平滑度，默认值为 0.0。
    /// </remarks>
    public double Weight { get; set; }

    // Relationships

    /// <summary>
    /// Trajectory
    /// </summary>
    public virtual TrajectoryEntity? Trajectory { get; set; }
}
