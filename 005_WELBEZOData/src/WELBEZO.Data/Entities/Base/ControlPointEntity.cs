using Common.Service.Entities;

namespace WELBEZO.Data.Entities.Base;

/// ＜summary＞
/// 控制点实体
/// ＜/summary＞
public class ControlPointEntity : AuditEntity
{
    /// ＜summary＞
    /// 轨迹主键
    /// ＜/summary＞
    public required string TrajectoryId { get; set; }

    /// ＜summary＞
    /// X 坐标
    /// ＜/summary＞
    public double X { get; set; }

    /// ＜summary＞
    /// Y 坐标
    /// ＜/summary＞
    public double Y { get; set; }

    /// ＜summary＞
    /// 权重
    /// ＜/summary＞
    public double Weight { get; set; }

    /// ＜summary＞
    /// 轨迹
    /// ＜/summary＞
    public virtual TrajectoryEntity Trajectory { get; set; }
}
