using Common.Service.Entities;
using System.Collections.Generic;

namespace WELBEZO.Data.Entities.Base;

/// ＜summary＞
/// 边动作实体
/// ＜/summary＞
public class EdgeActionEntity : AuditEntity
{
    /// ＜summary＞
    /// 边主键
    /// ＜/summary＞
    public string? EdgeId { get; set; }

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
    /// 边
    /// ＜/summary＞
    public virtual EdgeEntity? Edge { get; set; }

    /// ＜summary＞
    /// 边动作参数列表
    /// ＜/summary＞
    public virtual ICollection<EdgeActionParameterEntity> EdgeActionParameters { get; set; } = [];
}
