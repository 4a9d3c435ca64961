using Common.Service.Entities;
using System;
using WELBEZO.Data.Entities.Data;
using WELBEZO.Data.Entities.Flow;
using System.Collections.Generic;

namespace WELBEZO.Data.Entities.Base;

/// ＜summary＞
/// 边实体
/// ＜/summary＞
public class EdgeEntity : AuditEntity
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
    /// 是否单向占用
    /// ＜/summary＞
    public bool IsOneway { get; set; }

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
    /// 宽
    /// ＜/summary＞
    public double Width { get; set; }

    /// ＜summary＞
    /// 主键
    /// ＜/summary＞
    public required string EdgeId { get; set; }

    /// ＜summary＞
    /// 序列化标识
    /// ＜/summary＞
    public int SequenceId { get; set; }

    /// ＜summary＞
    /// 边描述
    /// ＜/summary＞
    public string? EdgeDescription { get; set; }

    /// ＜summary＞
    /// 让行属性
    /// ＜/summary＞
    public bool Released { get; set; }

    /// ＜summary＞
    /// 起点关联的节点
    /// ＜/summary＞
    public required string StartNodeId { get; set; }

    /// ＜summary＞
    /// 终点关联的节点
    /// ＜/summary＞
    public required string EndNodeId { get; set; }

    /// ＜summary＞
    /// 最大速度
    /// ＜/summary＞
    public double MaxSpeed { get; set; }

    /// ＜summary＞
    /// 驶入的最大高度
    /// ＜/summary＞
    public double MaxHeight { get; set; }

    /// ＜summary＞
    /// 驶入的最小高度
    /// ＜/summary＞
    public double MinHeight { get; set; }

    /// ＜summary＞
    /// 车辆方向
    /// ＜/summary＞
    public double Orientation { get; set; }

    /// ＜summary＞
    /// 车辆方向的类型（TANGENTIAL：切线方向;TANGENTIAL_FORWARD：切线方向（前进方向);TANGENTIAL_REVERSE：切线方向（逆行方向）;GLOBAL：全局方向;GLOBAL_PREVIOUS：全局方向与上一条边的角度差;GLOBAL_NEXT：全局方向与下一条边的角度差）
    /// ＜/summary＞
    public string? OrientationType { get; set; }

    /// ＜summary＞
    /// 运动方向（FORWARD：小车车体朝前运动;REVERSE：小车车体朝后运动）
    /// ＜/summary＞
    public string? Direction { get; set; }

    /// ＜summary＞
    /// 是否允许原地旋转（合法值为true与false,默认为false）
    /// ＜/summary＞
    public bool RotationAllowed { get; set; }

    /// ＜summary＞
    /// 最大允许原地旋转速度
    /// ＜/summary＞
    public double MaxRotationSpeed { get; set; }

    /// ＜summary＞
    /// 路径长度
    /// ＜/summary＞
    public double Length { get; set; }

    /// ＜summary＞
    /// 规则
    /// ＜/summary＞
    public string? Rule { get; set; }

    /// ＜summary＞
    /// 占用的车辆
    /// ＜/summary＞
    public virtual CarEntity OccupyCar { get; set; }

    /// ＜summary＞
    /// 轨迹
    /// ＜/summary＞
    public virtual TrajectoryEntity Trajectory { get; set; }

    /// ＜summary＞
    /// 起点的节点
    /// ＜/summary＞
    public virtual NodeEntity StartNode { get; set; }

    /// ＜summary＞
    /// 终点的节点
    /// ＜/summary＞
    public virtual NodeEntity EndNode { get; set; }

    /// ＜summary＞
    /// 动作集合
    /// ＜/summary＞
    public virtual ICollection<EdgeActionEntity> EdgeActions { get; set; } = [];

    /// ＜summary＞
    /// 扩展列表
    /// ＜/summary＞
    public virtual ICollection<EdgeExtendEntity> EdgeExtends { get; set; } = [];

    /// ＜summary＞
    /// 车辆集合（前一条边）
    /// ＜/summary＞
    public virtual ICollection<CarEntity> CarPrevEdges { get; set; } = [];

    /// ＜summary＞
    /// 车辆集合（此条边）
    /// ＜/summary＞
    public virtual ICollection<CarEntity> CarCurrEdges { get; set; } = [];

    /// ＜summary＞
    /// 车辆集合（下一条边）
    /// ＜/summary＞
    public virtual ICollection<CarEntity> CarNextEdges { get; set; } = [];

    /// ＜summary＞
    /// 车辆集合（起点）
    /// ＜/summary＞
    public virtual ICollection<CarEntity> CarStartEdges { get; set; } = [];

    /// ＜summary＞
    /// 车辆集合（终点）
    /// ＜/summary＞
    public virtual ICollection<CarEntity> CarEndEdges { get; set; } = [];

    /// ＜summary＞
    /// 车辆集合
    /// ＜/summary＞
    public virtual ICollection<CarEdgeEntity> CarEdges { get; set; } = [];

    /// ＜summary＞
    /// 任务模板工序集合
    /// ＜/summary＞
    public virtual ICollection<TaskTemplateProcessEntity> TaskTemplateProcesses { get; set; } = [];

    /// ＜summary＞
    /// 任务实例工序集合
    /// ＜/summary＞
    public virtual ICollection<TaskInstanceProcessEntity> TaskInstanceProcesses { get; set; } = [];

    /// ＜summary＞
    /// 任务实例边集合
    /// ＜/summary＞
    public virtual ICollection<TaskInstanceEdgeEntity> TaskInstanceEdges { get; set; } = [];
}
