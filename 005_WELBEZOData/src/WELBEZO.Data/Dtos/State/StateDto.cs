using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.State
{
    /// <summary>
    /// 状态 数据传输对象 / state data transfer object
    /// </summary>
    public class StateDto : AuditDto
    {
        /// <summary>
        /// 小车Id
        /// </summary>
        public required string CarId { get; set; }

        /// <summary>
        /// 制造商
        /// </summary>
        public required string Manufacturer { get; set; }

        /// <summary>
        /// 序列号
        /// </summary>
        public required string SerialNumber { get; set; }

        /// <summary>
        /// 订单Id
        /// </summary>
        public string? OrderId { get; set; }

        /// <summary>
        /// 订单更新Id
        /// </summary>
        public int OrderUpdateId { get; set; }

        /// <summary>
        /// 区域设置Id
        /// </summary>
        public string? ZoneSetId { get; set; }

        /// <summary>
        /// 最后节点Id
        /// </summary>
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
        public string? OperatingMode { get; set; }
    }
}
