using Common.Service.Models;

namespace WELBEZO.Data.Models.Base;

/// <summary>
/// 节点动作参数
/// </summary>
public class NodeActionParameter : SyncModel
{

    /// <summary>
    /// 动作ID
    /// </summary>
    required public string ActionId { get; set; }

    /// <summary>
    /// Key
    /// </summary>
    required public string Key { get; set; }

    /// <summary>
    /// Value
    /// </summary>
    public string? Value { get; set; }
    #region 引用属性

    /// <summary>
    /// 节点动作
    /// </summary>
    public virtual NodeAction? NodeAction { get; set; }
    #endregion
}
