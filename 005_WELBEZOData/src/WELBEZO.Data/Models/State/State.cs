using Common.Service.Models;
using Data = WELBEZO.Data.Models.Data;
using Order = WELBEZO.Data.Models.Order;
using System.ComponentModel.DataAnnotations.Schema;

namespace WELBEZO.Data.Models.State
{
    /// <summary>
    /// 状态 业务模型
    /// </summary>
    public class State : SyncModel
    {
        /// <summary>
        /// 小车Id
        /// </summary>
        [Column(TypeName = "varchar(50)")]
        public required string CarId { get; set; }

        /// <summary>
        /// 制造商
        /// </summary>
        [Column(TypeName = "varchar(250)")]
        public required string Manufacturer { get; set; }

        /// <summary>
        /// 序列号
        /// </summary>
        [Column(TypeName = "varchar(250)")]
        public required string SerialNumber { get; set; }

        /// <summary>
        /// 订单Id
        /// </summary>
        [Column(TypeName = "varchar(250)")]
        public string? OrderId { get; set; }

        /// <summary>
        /// 订单更新Id
        /// </summary>
        public int OrderUpdateId { get; set; }

        /// <summary>
        /// 区域设置Id
        /// </summary>
        [Column(TypeName = "varchar(250)")]
        public string? ZoneSetId { get; set; }

        /// <summary>
        /// 最后节点Id
        /// </summary>
        [Column(TypeName = "varchar(250)")]
        public string? LastNodeId { get; set; }

        /// <summary>
        /// 最后节点序列ID
        /// </summary>
        public int LastNodeSequenceId { get; set; }

        /// <summary>
        /// 驾驶状态
        /// </summary>
        public bool Driving { get; set; }

        /// <summary>
        /// 暂停状态
        /// </summary>
        public bool Paused { get; set; }

        /// <summary>
        /// 新基础请求状态
        /// </summary>
        public bool NewBaseRequest { get; set; }

        /// <summary>
        /// 距离上一个节点的距离
        /// </summary>
        public double DistanceSinceLastNode { get; set; }

        /// <summary>
        /// 操作模式
        /// </summary>
        [Column(TypeName = "varchar(50)")]
        public string? OperatingMode { get; set; }

        /// <summary>
        /// 节点状态列表
        /// </summary>
        public virtual ICollection<NodeState> NodeStates { get; set; } = [];

        /// <summary>
        /// 边缘状态列表
        /// </summary>
        public virtual ICollection<EdgeState> EdgeStates { get; set; } = [];

        /// <summary>
        /// 载荷列表
        /// </summary>
        public virtual ICollection<Load> Loads { get; set; } = [];

        /// <summary>
        /// 动作状态列表
        /// </summary>
        public virtual ICollection<ActionState> ActionStates { get; set; } = [];

        /// <summary>
        /// 错误列表
        /// </summary>
        public virtual ICollection<Error> Errors { get; set; } = [];

        /// <summary>
        /// 信息列表
        /// </summary>
        public virtual ICollection<Info> Information { get; set; } = [];

        /// <summary>
        /// 小车
        /// </summary>
        public virtual Data.Car? Car { get; set; }

        /// <summary>
        /// 订单
        /// </summary>
        public virtual Order.Order? Order { get; set; }

        /// <summary>
        /// Agv坐标
        /// </summary>
        public virtual AgvPosition? AgvPosition { get; set; }

        /// <summary>
        /// 速度
        /// </summary>
        public virtual Velocity? Velocity { get; set; }

        /// <summary>
        /// 电池状态
        /// </summary>
        public virtual BatteryState? BatteryState { get; set; }

        /// <summary>
        /// 安全状态
        /// </summary>
        public virtual SafetyState? SafetyState { get; set; }
    }
}
