using Common.Service.Models;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Flow;

namespace WELBEZO.Data.Models.Base;

/// <summary>
/// 节点
/// </summary>
public class Node:SyncModel
{
    /// <summary>
    /// 类型
    /// </summary>
    required public string Kind { get; set; }
    /// <summary>
    /// 类别
    /// </summary>
    required public string Type { get; set; }

    /// <summary>
    /// 编码
    /// </summary>
    required public string Code { get; set; }

    /// <summary>
    /// 名称
    /// </summary>
    public string? Name { get; set; }

    /// <summary>
    /// 是否锁定
    /// </summary>
    public bool IsLock { get; set; }

    /// <summary>
    /// 是否占用
    /// </summary>
    public bool IsOccupy { get; set; }
    /// <summary>
    /// 占用车辆ID
    /// </summary>
    public string? OccupyCarId { get; set; }

    /// <summary>
    /// 上次,当前或预约车辆进入时间
    /// </summary>
    public DateTime? CarEnterTime { get; set; }

    /// <summary>
    /// 上次,当前或预约车辆离开时间
    /// </summary>
    public DateTime? CarLeaveTime { get; set; }

    /// <summary>
    /// 节点ID - 车体控制软件中的节点ID
    /// </summary>
    required public string NodeId { get; set; }

    /// <summary>
    /// 序列号
    /// </summary>
    public int SequenceId { get; set; }

    /// <summary>
    /// 描述
    /// </summary>
    public string? NodeDescription { get; set; }

    /// <summary>
    /// 释放（是否可以驱出）
    /// </summary>
    public bool Released { get; set; }

    /// <summary>
    /// 占用或锁定节点规则
    /// </summary>
    public string? Rule { get; set; }
    #region 引用属性

    /// <summary>
    /// 占用车辆信息
    /// </summary>
    public virtual Car OccupyCar { get; set; }

    /// <summary>
    /// 地图
    /// </summary>
    public virtual Map Map { get; set; }

    /// <summary>
    /// 位置
    /// </summary>
    public virtual NodePosition NodePosition { get; set; }

    /// <summary>
    /// 节点区域
    /// </summary>
    public virtual List<ZoneNode> ZoneNodes { get; set; } = [];

    /// <summary>
    /// 区域 - 前置属性
    /// </summary>
    public virtual List<Zone> Zones { get; set; } = [];

    /// <summary>
    /// 待命位置
    /// </summary>
    public virtual List<Standby> Standbys { get; set; } = [];

    /// <summary>
    /// 充电点
    /// </summary>
    public virtual List<Charge> Charges { get; set; } = [];

    /// <summary>
    /// 避让点
    /// </summary>
    public virtual List<Avoid> Avoids { get; set; } = [];

    /// <summary>
    /// 节点动作
    /// </summary>
    public virtual List<NodeAction> NodeActions { get; set; } = [];

    /// <summary>
    /// 节点扩展
    /// </summary>
    public virtual List<NodeExtend> NodeExtends { get; set; } = [];

    /// <summary>
    /// 边线 - 起始节点
    /// </summary>
    public virtual List<Edge> EdgeStartNodes { get; set; } = [];

    /// <summary>
    /// 边线 - 结束节点
    /// </summary>
    public virtual List<Edge> EdgeEndNodes { get; set; } = [];

    /// <summary>
    /// 车辆 - 上次节点信息
    /// </summary>
    public virtual List<Car> CarPrevNodes { get; set; } = [];

    /// <summary>
    /// 车辆 - 当前节点信息
    /// </summary>
    public virtual List<Car> CarCurrNodes { get; set; } = [];

    /// <summary>
    /// 车辆 - 预约下一个节点信息
    /// </summary>
    public virtual List<Car> CarNextNodes { get; set; } = [];

    /// <summary>
    /// 车辆 - 预约的起始节点信息
    /// </summary>
    public virtual List<Car> CarStartNodes { get; set; } = [];

    /// <summary>
    /// 车辆 - 预约的结束节点信息
    /// </summary>
    public virtual List<Car> CarEndNodes { get; set; } = [];

    /// <summary>
    /// 车辆节点
    /// </summary>
    public virtual List<CarNode> CarNodes { get; set; } = [];

    /// <summary>
    /// 作业任务流程明细
    /// </summary>
    public virtual List<TaskTemplateProcess> TaskTemplateProcesses { get; set; } = [];

    /// <summary>
    /// 作业任务流程明细
    /// </summary>
    public virtual List<TaskInstanceProcess> TaskInstanceProcesses { get; set; } = [];

    /// <summary>
    /// 作业任务节点
    /// </summary>
    public virtual List<TaskInstanceNode> TaskInstanceNodes { get; set; } = [];
    #endregion
}
