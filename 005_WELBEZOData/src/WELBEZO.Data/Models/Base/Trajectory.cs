using Common.Service.Models;

namespace WELBEZO.Data.Models.Base;

/// <summary>
/// 轨迹 - 贝塞尔曲线
/// </summary>
public class Trajectory : SyncModel
{
    /// <summary>
    /// 边ID
    /// </summary>
    required public string EdgeId { get; set; }

    /// <summary>
    /// 阶数
    /// </summary>
    public double Degree { get; set; }

    /// <summary>
    /// 节点向量
    /// </summary>
    public double[]? KnotVector { get; set; }

    #region 引用属性

    /// <summary>
    /// 边线
    /// </summary>
    public virtual Edge Edge { get; set; }

    /// <summary>
    /// 控制点
    /// </summary>
    public virtual List<ControlPoint> ControlPoints { get; set; } = [];
    #endregion
}
