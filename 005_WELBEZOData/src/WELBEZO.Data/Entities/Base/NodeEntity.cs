using Common.Service.Entities;
using System;
using WELBEZO.Data.Entities.Data;
using WELBEZO.Data.Entities.Flow;
using System.Collections.Generic;

namespace WELBEZO.Data.Entities.Base;

/// ＜summary＞
/// 节点实体
/// ＜/summary＞
public class NodeEntity : AuditEntity
{
    /// ＜summary＞
    /// 类别（KNOWN：已知;UNKNOWN：未知）
    /// ＜/summary＞
    public required string Kind { get; set; }

    /// ＜summary＞
    /// 类型（CODE：编码;PHYSICAL：物理;VIRTUAL：虚拟）
    /// ＜/summary＞
    public required string Type { get; set; }

    /// ＜summary＞
    /// 编码
    /// ＜/summary＞
    public required string Code { get; set; }

    /// ＜summary＞
    /// 名称
    /// ＜/summary＞
    public string? Name { get; set; }

    /// ＜summary＞
    /// 是否锁定
    /// ＜/summary＞
    public bool IsLock { get; set; }

    /// ＜summary＞
    /// 是否占用
    /// ＜/summary＞
    public bool IsOccupy { get; set; }

    /// ＜summary＞
    /// 占用的车辆主键
    /// ＜/summary＞
    public string? OccupyCarId { get; set; }

    /// ＜summary＞
    /// 车辆进入时间
    /// ＜/summary＞
    public DateTime? CarEnterTime { get; set; }

    /// ＜summary＞
    /// 车辆离开时间
    /// ＜/summary＞
    public DateTime? CarLeaveTime { get; set; }

    /// ＜summary＞
    /// 主键
    /// ＜/summary＞
    public required string NodeId { get; set; }

    /// ＜summary＞
    /// 序列化标识
    /// ＜/summary＞
    public int SequenceId { get; set; }

    /// ＜summary＞
    /// 节点描述
    /// ＜/summary＞
    public string? NodeDescription { get; set; }

    /// ＜summary＞
    /// 让行属性
    /// ＜/summary＞
    public bool Released { get; set; }

    /// ＜summary＞
    /// 规则
    /// ＜/summary＞
    public string? Rule { get; set; }

    /// ＜summary＞
    /// 占用的车辆
    /// ＜/summary＞
    public virtual CarEntity OccupyCar { get; set; }

    /// ＜summary＞
    /// 节点位置
    /// ＜/summary＞
    public virtual NodePositionEntity NodePosition { get; set; }

    /// ＜summary＞
    /// 关联的区域集合
    /// ＜/summary＞
    public virtual ICollection<ZoneNodeEntity> ZoneNodes { get; set; } = [];

    /// ＜summary＞
    /// 待命集合
    /// ＜/summary＞
    public virtual ICollection<StandbyEntity> Standbys { get; set; } = [];

    /// ＜summary＞
    /// 充电集合
    /// ＜/summary＞
    public virtual ICollection<ChargeEntity> Charges { get; set; } = [];

    /// ＜summary＞
    /// 避让集合
    /// ＜/summary＞
    public virtual ICollection<AvoidEntity> Avoids { get; set; } = [];

    /// ＜summary＞
    /// 动作集合
    /// ＜/summary＞
    public virtual ICollection<NodeActionEntity> NodeActions { get; set; } = [];

    /// ＜summary＞
    /// 扩展列表
    /// ＜/summary＞
    public virtual ICollection<NodeExtendEntity> NodeExtends { get; set; } = [];

    /// ＜summary＞
    /// 边集合（开始）
    /// ＜/summary＞
    public virtual ICollection<EdgeEntity> EdgeStartNodes { get; set; } = [];

    /// ＜summary＞
    /// 边集合（结束）
    /// ＜/summary＞
    public virtual ICollection<EdgeEntity> EdgeEndNodes { get; set; } = [];

    /// ＜summary＞
    /// 车辆集合（前一个）
    /// ＜/summary＞
    public virtual ICollection<CarEntity> CarPrevNodes { get; set; } = [];

    /// ＜summary＞
    /// 车辆集合（本次）
    /// ＜/summary＞
    public virtual ICollection<CarEntity> CarCurrNodes { get; set; } = [];

    /// ＜summary＞
    /// 车辆集合（下一个）
    /// ＜/summary＞
    public virtual ICollection<CarEntity> CarNextNodes { get; set; } = [];

    /// ＜summary＞
    /// 车辆集合（起点）
    /// ＜/summary＞
    public virtual ICollection<CarEntity> CarStartNodes { get; set; } = [];

    /// ＜summary＞
    /// 车辆集合（终点）
    /// ＜/summary＞
    public virtual ICollection<CarEntity> CarEndNodes { get; set; } = [];

    /// ＜summary＞
    /// 车辆集合
    /// ＜/summary＞
    public virtual ICollection<CarNodeEntity> CarNodes { get; set; } = [];

    /// ＜summary＞
    /// 任务模板工序集合
    /// ＜/summary＞
    public virtual ICollection<TaskTemplateProcessEntity> TaskTemplateProcesses { get; set; } = [];

    /// ＜summary＞
    /// 任务实例工序集合
    /// ＜/summary＞
    public virtual ICollection<TaskInstanceProcessEntity> TaskInstanceProcesses { get; set; } = [];

    /// ＜summary＞
    /// 任务实例节点集合
    /// ＜/summary＞
    public virtual ICollection<TaskInstanceNodeEntity> TaskInstanceNodes { get; set; } = [];
}
