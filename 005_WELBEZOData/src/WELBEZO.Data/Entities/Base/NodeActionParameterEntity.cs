using Common.Service.Entities;

namespace WELBEZO.Data.Entities.Base;

/// ＜summary＞
/// 节点动作参数实体
/// ＜/summary＞
public class NodeActionParameterEntity : AuditEntity
{
    /// ＜summary＞
    /// 动作主键
    /// ＜/summary＞
    public required string ActionId { get; set; }

    /// ＜summary＞
    /// 键
    /// ＜/summary＞
    public required string Key { get; set; }

    /// ＜summary＞
    /// 值
    /// ＜/summary＞
    public string? Value { get; set; }

    /// ＜summary＞
    /// 节点动作
    /// ＜/summary＞
    public virtual NodeActionEntity? NodeAction { get; set; }
}
