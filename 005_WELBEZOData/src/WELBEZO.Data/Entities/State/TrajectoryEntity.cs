namespace WELBEZO.Data.Entities.State;

/// <summary>
/// 轨迹信息（order.trajectory）
/// </summary>
public class TrajectoryEntity : AuditEntity
{
    /// <summary>
    /// 边状态ID（外键 EdgeStateEntity）
    /// </summary>
    public required string EdgeStateId { get; set; }

    /// <summary>边 ID</summary>
    public required string EdgeId { get; set; }

    /// <summary>样条曲线的度数（NURBS 曲线度数 3 = 三阶样条）</summary>
    public double Degree { get; set; }

    /// <summary>样条曲线的节点向量（如 a, a, a, b, b, b）</summary>
    public double[]? KnotVector { get; set; }

    #region 导航属性

    /// <summary>边状态（父状态）</summary>
    public virtual EdgeStateEntity EdgeState { get; set; } = null!;

    /// <summary>边</summary>
    public virtual Base.EdgeEntity? Edge { get; set; }

    /// <summary>控制点列表</summary>
    public virtual ICollection<ControlPointEntity> ControlPoints { get; set; }
        = new List<ControlPointEntity>();

    #endregion
}
