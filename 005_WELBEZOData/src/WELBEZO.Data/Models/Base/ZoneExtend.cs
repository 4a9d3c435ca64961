using Common.Service.Models;

namespace WELBEZO.Data.Models.Base;

/// <summary>
/// 区域扩展属性
/// </summary>
public class ZoneExtend : SyncModel
{

    /// <summary>
    /// 区域ID
    /// </summary>
    public string? ZoneId { get; set; }

    /// <summary>
    /// Key值
    /// </summary>
    required public string Key { get; set; }

    /// <summary>
    /// Value值
    /// </summary>
    public string? Value { get; set; }
    #region 引用属性

    /// <summary>
    /// 区域
    /// </summary>
    public virtual Zone? Zone { get; set; }
    #endregion
}
