using Common.Service.Entities;

namespace WELBEZO.Data.Entities.Base;

/// ＜summary＞
/// 节点位置实体
/// ＜/summary＞
public class NodePositionEntity : AuditEntity
{
    /// ＜summary＞
    /// 节点主键
    /// ＜/summary＞
    public required string NodeId { get; set; }

    /// ＜summary＞
    /// X 坐标
    /// ＜/summary＞
    public double X { get; set; }

    /// ＜summary＞
    /// Y 坐标
    /// ＜/summary＞
    public double Y { get; set; }

    /// ＜summary＞
    /// 朝向
    /// ＜/summary＞
    public double Theta { get; set; }

    /// ＜summary＞
    /// 允许的位置偏差（单位：米）
    /// ＜/summary＞
    public double AllowedDeviationXY { get; set; }

    /// ＜summary＞
    /// 允许的角度偏差（单位：弧度）
    /// ＜/summary＞
    public double AllowedDeviationTheta { get; set; }

    /// ＜summary＞
    /// 地图主键
    /// ＜/summary＞
    public required string MapId { get; set; }

    /// ＜summary＞
    /// 地图描述
    /// ＜/summary＞
    public string? MapDescription { get; set; }

    /// ＜summary＞
    /// 节点
    /// ＜/summary＞
    public virtual NodeEntity Node { get; set; }
}
