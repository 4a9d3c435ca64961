using Common.Service.Models;

namespace WELBEZO.Data.Models.Base;

/// <summary>
/// 区域明细
/// </summary>
public class ZoneNode : SyncModel
{
    /// <summary>
    /// 区域ID
    /// </summary>
    required public string ZoneId { get; set; }

    /// <summary>
    /// 节点ID
    /// </summary>
    required public string NodeId { get; set; }
    #region 引用属性

    /// <summary>
    /// 区域
    /// </summary>
    public virtual Zone? Zone { get; set; }

    /// <summary>
    /// 节点
    /// </summary>
    public virtual Node? Node { get; set; }
    #endregion
}
