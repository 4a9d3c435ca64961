using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.Order;

/// <summary>
/// Pose of one node on one vehicle map, linked by NodeId. X and Y are in metres and Theta in
/// radians. The two deviation fields bound how far the vehicle may land from that pose.
/// </summary>
public class NodePositionDto : AuditDto
{
    /// <summary>
    /// 节点的唯一标识（外键）
    /// </summary>
    public required string NodeId { get; set; }

    /// <summary>
    /// 节点X位置[m]
    /// </summary>
    public double X { get; set; }

    /// <summary>
    /// 节点Y位置[m]
    /// </summary>
    public double Y { get; set; }

    /// <summary>
    /// 节点角度[rad]
    /// </summary>
    public double Theta { get; set; }

    /// <summary>
    /// 允许的位置偏差范围[m]
    /// </summary>
    public double AllowedDeviationXY { get; set; }

    /// <summary>
    /// 允许的角度偏差范围[rad]
    /// </summary>
    public double AllowedDeviationTheta { get; set; }

    /// <summary>
    /// 车载地图的唯一标识符
    /// </summary>
    public required string MapId { get; set; }

    /// <summary>
    /// 车载地图的描述
    /// </summary>
    public string? MapDescription { get; set; }

    /// <summary>
    /// 关联节点（导航属性）
    /// </summary>
    public virtual NodeDto Node { get; set; }
}
