using WELBEZO.Data.Entities.Data;
using WELBEZO.Data.Entities.Order;

namespace WELBEZO.Data.Entities.State;

/// <summary>
/// 底盘状态（state）—— VDA5050 State & OPCUA Chap7
/// </summary>
public class StateEntity : AuditEntity
{
    #region 状态信息

    /// <summary>设备唯一标识</summary>
    public required string CarId { get; set; }

    /// <summary>生产厂商</summary>
    public required string Manufacturer { get; set; }

    /// <summary>设备序列号</summary>
    public required string SerialNumber { get; set; }

    /// <summary>当前订单 ID</summary>
    public string? OrderId { get; set; }

    /// <summary>订单更新 ID</summary>
    public int OrderUpdateId { get; set; }

    /// <summary>区域集 ID</summary>
    public string? ZoneSetId { get; set; }

    /// <summary>最后访问到的节点 ID</summary>
    public string? LastNodeId { get; set; }

    /// <summary>最后访问到的节点顺序 ID</summary>
    public int LastNodeSequenceId { get; set; }

    /// <summary>正在驶向目标</summary>
    public bool Driving { get; set; }

    /// <summary>暂停状态</summary>
    public bool Paused { get; set; }

    /// <summary>当前基地请求状态</summary>
    public bool NewBaseRequest { get; set; }

    /// <summary>距上一个节点走过的距离 / m</summary>
    public double DistanceSinceLastNode { get; set; }

    /// <summary>OPCUA 中的工厂运行模式（Chap7）</summary>
    public string? OperatingMode { get; set; }
    #endregion

    #region 导航属性

    /// <summary>设备信息</summary>
    public virtual CarEntity? Car { get; set; }

    /// <summary>订单基本信息</summary>
    public virtual OrderEntity Order { get; set; } = null!;

    /// <summary>AGV 位置信息（一对一导航）</summary>
    public virtual AgvPositionEntity? AgvPosition { get; set; }

    /// <summary>速度信息（一对一导航）</summary>
    public virtual VelocityEntity? Velocity { get; set; }

    /// <summary>电池状态（一对一导航）</summary>
    public virtual BatteryStateEntity? BatteryState { get; set; }

    /// <summary>安全状态（一对一导航）</summary>
    public virtual SafetyStateEntity? SafetyState { get; set; }

    /// <summary>已执行节点状态列表（order.nodeStates）</summary>
    public virtual ICollection<NodeStateEntity> NodeStates { get; set; }
        = new List<NodeStateEntity>();

    /// <summary>已执行边状态列表（order.edgeState）</summary>
    public virtual ICollection<EdgeStateEntity> EdgeStates { get; set; }
        = new List<EdgeStateEntity>();

    /// <summary>与 AGV 连接的载荷列表</summary>
    public virtual ICollection<LoadEntity> Loads { get; set; }
        = new List<LoadEntity>();

    /// <summary>动作状态列表（order.actionState）</summary>
    public virtual ICollection<ActionStateEntity> ActionStates { get; set; }
        = new List<ActionStateEntity>();

    /// <summary>错误状态列表（errorState）</summary>
    public virtual ICollection<ErrorEntity> Errors { get; set; }
        = new List<ErrorEntity>();

    /// <summary>Info 级别事件信息列表（info）</summary>
    public virtual ICollection<InfoEntity> Information { get; set; }
        = new List<InfoEntity>();
    #endregion
}
