using Common.Service.Entities;

namespace WELBEZO.Data.Entities.Base;

/// ＜summary＞
/// 节点扩展属性实体
/// ＜/summary＞
public class NodeExtendEntity : AuditEntity
{
    /// ＜summary＞
    /// 节点主键
    /// ＜/summary＞
    public string? NodeId { get; set; }

    /// ＜summary＞
    /// 键
    /// ＜/summary＞
    public required string Key { get; set; }

    /// ＜summary＞
    /// 值
    /// ＜/summary＞
    public string? Value { get; set; }

    /// ＜summary＞
    /// 节点
    /// ＜/summary＞
    public virtual NodeEntity? Node { get; set; }
}
