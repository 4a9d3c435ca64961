namespace WELBEZO.Data.Entities.State;

/// <summary>
/// 节点位置信息（state.nodePosition）
/// </summary>
public class NodePositionEntity : AuditEntity
{
    /// <summary>
    /// 节点状态ID（外键 NodeStateEntity）
    /// </summary>
    public required string NodeStateId { get; set; }

    /// <summary>节点唯一 ID（派生：Node_1）</summary>
    public required string NodeId { get; set; }

    /// <summary>节点地图坐标系里的 X 坐标 / m</summary>
    public double X { get; set; }

    /// <summary>节点地图坐标系里的 Y 坐标 / m</summary>
    public double Y { get; set; }

    /// <summary>节点期望 AGV 朝向角，若坐标类型不含该属性则为 NaN</summary>
    public double Theta { get; set; }

    /// <summary>XY 方向位置允许偏差 / m（派生：0.15）</summary>
    public double AllowedDeviationXY { get; set; }

    /// <summary>θ 方向位置允许偏差 / rad（派生：0.3）</summary>
    public double AllowedDeviationTheta { get; set; }

    /// <summary>所在地图 ID</summary>
    public required string MapId { get; set; }

    /// <summary>地图描述</summary>
    public string? MapDescription { get; set; }

    #region 导航属性

    /// <summary>节点状态（父状态）</summary>
    public virtual NodeStateEntity NodeState { get; set; } = null!;

    /// <summary>节点</summary>
    public virtual Base.NodeEntity? Node { get; set; }

    #endregion
}
