/*
 * Carries one weighted curve control point, with X and Y in metres, belonging to the trajectory
 * named by TrajectoryId.
 */
#nullable enable

namespace WELBEZO.Data.Dtos.Order;

/// <summary>决定路线弯曲程度的曲线控制点，辅助轨迹生成的数据传输对象。</summary>
public class ControlPointDto : Common.Service.Dtos.AuditDto
{
    /// <summary>TrajectoryId</summary>
    public required string TrajectoryId { get; set; }

    /// <summary>控制点的横坐标，单位为米，确定路线弯曲程度</summary>
    public double X { get; set; }

    /// <summary>控制点的纵坐标，单位为米，确定路线弯曲程度</summary>
    public double Y { get; set; }

    /// <summary>控制点的权重系数，权重越大路线越接近该控制点</summary>
    public double Weight { get; set; }

    /// <summary>
    /// Optional back-reference; TrajectoryId stays required even when this is null.
    /// </summary>
    public virtual TrajectoryDto? Trajectory { get; set; }
}
