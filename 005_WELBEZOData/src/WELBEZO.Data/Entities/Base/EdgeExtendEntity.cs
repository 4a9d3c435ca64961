using Common.Service.Entities;

namespace WELBEZO.Data.Entities.Base;

/// ＜summary＞
/// 边扩展属性实体
/// ＜/summary＞
public class EdgeExtendEntity : AuditEntity
{
    /// ＜summary＞
    /// 边主键
    /// ＜/summary＞
    public string? EdgeId { get; set; }

    /// ＜summary＞
    /// 键
    /// ＜/summary＞
    public required string Key { get; set; }

    /// ＜summary＞
    /// 值
    /// ＜/summary＞
    public string? Value { get; set; }

    /// ＜summary＞
    /// 边
    /// ＜/summary＞
    public virtual EdgeEntity? Edge { get; set; }
}
