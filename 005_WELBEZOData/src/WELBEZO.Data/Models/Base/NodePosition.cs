using Common.Service.Models;

namespace WELBEZO.Data.Models.Base;

/// <summary>
/// 节点位置
/// </summary>
public class NodePosition : SyncModel
{
    /// <summary>
    /// 节点ID
    /// </summary>
    required public string NodeId { get; set; }

    /// <summary>
    /// X 位置
    /// </summary>
    public double X { get; set; }

    /// <summary>
    /// Y 位置
    /// </summary>
    public double Y { get; set; }

    /// <summary>
    /// 角度
    /// </summary>
    public double Theta { get; set; }

    /// <summary>
    /// XY方向的偏移量
    /// </summary>
    public double AllowedDeviationXY { get; set; }

    /// <summary>
    /// 角度偏移量
    /// </summary>
    public double AllowedDeviationTheta { get; set; }

    #region 地图

    /// <summary>
    /// 地图ID
    /// </summary>
    required public string MapId { get; set; }

    /// <summary>
    /// 地图描述
    /// </summary>
    public string? MapDescription { get; set; }
    #endregion

    #region 引用属性

    /// <summary>
    /// 节点
    /// </summary>
    public virtual Node? Node { get; set; }
    #endregion
}
