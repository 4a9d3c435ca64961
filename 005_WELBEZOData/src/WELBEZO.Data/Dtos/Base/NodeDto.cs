using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.Base
{
    /// <summary>
    /// 节点 数据传输对象 / node data transfer object
    /// </summary>
    public class NodeDto : AuditDto
    {
        /// <summary>
        /// 类型
        /// </summary>
        public required string Kind { get; set; }

        /// <summary>
        /// 类别
        /// </summary>
        public required string Type { get; set; }

        /// <summary>
        /// 编码
        /// </summary>
        public required string Code { get; set; }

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
        public required string NodeId { get; set; }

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
    }
}
