using Common.Service.Models;

namespace WELBEZO.Data.Models.Base;

/// <summary>
/// 节点扩展属性
/// </summary>
public class NodeExtend:SyncModel
{

    /// <summary>
    /// 节点ID
    /// </summary>
    public string? NodeId { get; set; }

    /// <summary>
    /// 属性键
    /// </summary>
    required public string Key { get; set; }

    /// <summary>
    /// 属性值
    /// </summary>
    public string? Value { get; set; }
    #region 引用属性

    /// <summary>
    /// 节点
    /// </summary>
    public virtual Node? Node { get; set; }
    #endregion
}
