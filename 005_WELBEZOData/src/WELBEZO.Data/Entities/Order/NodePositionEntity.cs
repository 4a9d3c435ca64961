namespace WELBEZO.Data.Entities.Order;

/// <summary>
/// 导航点坐标 entity
/// </summary>
/// <remarks>
/// 表示无人搬运车（AGV）在运动过程中路径的起点或终点，以及执行动作的地点。<br />
/// 起点与终点的的区别：终点分终点节点scripts，即整个路径段的终点；action节点，即执行动作的节点。
/// </remarks>
public class NodePositionEntity : AuditEntity
{
    /// <summary>
    /// 节点编号
    /// </summary>
    /// <remarks>
    /// 节点的唯一标识，该Id在该AGV的配置内是唯一的，其中车载部分和车外部分不共享Id。
    /// </remarks>
    public required string NodeId { get; set; }

    /// <summary>
    /// X坐标
    /// </summary>
    /// <remarks>
    /// 导航点的x轴坐标，单位 m
    /// </remarks>
    public double X { get; set; }

    /// <summary>
    /// Y坐标
    /// </summary>
    /// <remarks>
    /// 导航点的y轴坐标，单位 m
    /// </remarks>
    public double Y { get; set; }

    /// <summary>
    /// 角度
    /// </summary>
    /// <remarks>
    /// 小车到达该导航点时，小车运动方向与地图坐标系x轴的夹角，单位 rad， 取值范围(-π, π)
    /// </remarks>
    public double Theta { get; set; }

    /// <summary>
    /// 坐标偏差
    /// </summary>
    /// <remarks>
    /// 该导航点的允许偏差半径，如果为0代表只能允许小车中心到达该导航点中心，如果不为0，小车中心到达以该导航点xy坐标为中心，以该允许偏差为半径的小车导航点地图坐标系中任意位置，则认为小车找到了该点，单位 m
    /// </remarks>
    public double AllowedDeviationXY { get; set; }

    /// <summary>
    /// 角度偏差
    /// </summary>
    /// <remarks>
    /// 小车到达该导航点的允许角度偏差，该偏差角度≥0.0，单位 rad
    /// </remarks>
    public double AllowedDeviationTheta { get; set; }

    /// <summary>
    /// 地图编号
    /// </summary>
    /// <remarks>
    /// 该导航点在哪个地图上，标识该地图的ID，用于区分实体地图
    /// </remarks>
    public required string MapId { get; set; }

    /// <summary>
    /// 地图描述
    /// </summary>
    /// <remarks>
    /// 该导航点在哪个地图上，描述该地图的Id
    /// </remarks>
    public string? MapDescription { get; set; }

    // Relationships

    /// <summary>
    /// Node
    /// </summary>
    public virtual NodeEntity? Node { get; set; }

}
