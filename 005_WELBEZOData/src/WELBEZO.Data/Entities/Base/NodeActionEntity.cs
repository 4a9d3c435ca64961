using Common.Service.Entities;
using System.Collections.Generic;

namespace WELBEZO.Data.Entities.Base;

/// ＜summary＞
/// 节点动作实体
/// ＜/summary＞
public class NodeActionEntity : AuditEntity
{
    /// ＜summary＞
    /// 节点主键
    /// ＜/summary＞
    public string? NodeId { get; set; }

    /// ＜summary＞
    /// 动作类型
    /// ＜/summary＞
    public required string ActionType { get; set; }

    /// ＜summary＞
    /// 动作描述
    /// ＜/summary＞
    public string? ActionDescription { get; set; }

    /// ＜summary＞
    /// 堵塞类型（NONE：无；HARD：强制；SOFT：弱制）
    /// ＜/summary＞
    public required string BlockingType { get; set; }

    /// ＜summary＞
    /// 节点
    /// ＜/summary＞
    public virtual NodeEntity? Node { get; set; }

    /// ＜summary＞
    /// 节点动作参数列表
    /// ＜/summary＞
    public virtual ICollection<NodeActionParameterEntity> NodeActionParameters { get; set; } = [];
}
