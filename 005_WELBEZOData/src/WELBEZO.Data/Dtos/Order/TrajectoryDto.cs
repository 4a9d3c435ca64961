using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.Order;

/// <summary>
/// NURBS trajectory of one edge. KnotVector is not initialised and may be null, and its values must
/// not decrease.
/// </summary>
public class TrajectoryDto : AuditDto
{
    /// <summary>
    /// 边的唯一标识（外键，非空）
    /// </summary>
    public required string EdgeId { get; set; }

    /// <summary>
    /// NURBS曲线阶数
    /// </summary>
    public double Degree { get; set; }

    /// <summary>
    /// 多个double实数，非降阶
    /// 为NURBS计算提供参数化支持
    /// </summary>
    public double[] KnotVector { get; set; }

    /// <summary>
    /// 边（导航属性，顺利建模）
    /// </summary>
    public virtual EdgeDto Edge { get; set; }

    /// <summary>
    /// 控制点集合（导航属性）
    /// </summary>
    public virtual ICollection<ControlPointDto> ControlPoints { get; set; } = new List<ControlPointDto>();
}
