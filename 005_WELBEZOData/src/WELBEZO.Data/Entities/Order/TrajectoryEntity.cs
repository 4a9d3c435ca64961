namespace WELBEZO.Data.Entities.Order;

/// <summary>
/// 轨迹 entity
/// </summary>
/// <remarks>
/// 表示无人搬运车（AGV）在某个导航路径段上需要执行的轨迹。
/// </remarks>
public class TrajectoryEntity : AuditEntity
{
    /// <summary>
    /// 路径段编号
    /// </summary>
    /// <remarks>
    /// 路径段的唯一标识，该ID在一辆AGV的配置内是唯一的，其中车载部分和车外部分不共享Id。
    /// </remarks>
    public required string EdgeId { get; set; }

    /// <summary>
    /// 阶数
    /// </summary>
    /// <remarks>
    /// 贝塞尔曲线阶数，用于插值
    ///
    /// 如果阶数 degree == lengths && lengths > 0，那么插值参数 t 为弧长
    /// 如果阶数 degree > lengths && lengths > 0，那么插值参数 t 为倍数
    /// 如果阶数 degree == 0 && lengths == 0，那么默认阶数 degree 为 2
    /// </remarks>
    public double Degree { get; set; }

    /// <summary>
    /// 曲线节点向量
    /// </summary>
    /// <remarks>
    /// 曲线节点向量，用逗号分隔，每个值的范围是 [0, 1]
    ///
    /// 如果未定义，那么 Degree = ControlPoints.Count - 1
    ///
    /// 定义是 MultiplicityOfKnotVectors = 阶数 degree + 控制点数量 ControlPoints.Count
    ///
    /// 如果定义了，那么 lengths 必须为 0，且 MultiplicityOfKnotVectors 要与控制点数匹配
    /// </remarks>
    public double[]? KnotVector { get; set; }

    // Relationships

    /// <summary>
    /// Edge
    /// </summary>
    public virtual EdgeEntity? Edge { get; set; }

    /// <summary>
    /// ControlPoints
    /// </summary>
    public virtual ICollection<ControlPointEntity> ControlPoints { get; set; } = new List<ControlPointEntity>();
}
