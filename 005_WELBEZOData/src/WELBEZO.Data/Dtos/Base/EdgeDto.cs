using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.Base
{
    /// <summary>
    /// 边 数据传输对象 / edge data transfer object
    /// </summary>
    public class EdgeDto : AuditDto
    {
        /// <summary>
        /// 类型
        /// </summary>
        public required string Kind { get; set; }

        /// <summary>
        /// 类型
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
        /// 是否单向
        /// </summary>
        public bool IsOneway { get; set; }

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
        /// 负载尺寸--宽度！
        /// </summary>
        public double Width { get; set; }

        /// <summary>
        /// 边编码
        /// </summary>
        public required string EdgeId { get; set; }

        /// <summary>
        /// 序列号
        /// </summary>
        public int SequenceId { get; set; }

        /// <summary>
        /// 边缘描述
        /// </summary>
        public string? EdgeDescription { get; set; }

        /// <summary>
        /// 释放（是否可以驱出）
        /// </summary>
        public bool Released { get; set; }

        /// <summary>
        /// 起始节点ID
        /// </summary>
        public required string StartNodeId { get; set; }

        /// <summary>
        /// 结束节点ID
        /// </summary>
        public required string EndNodeId { get; set; }

        /// <summary>
        /// 最大速度
        /// </summary>
        public double MaxSpeed { get; set; }

        /// <summary>
        /// 最大高度
        /// </summary>
        public double MaxHeight { get; set; }

        /// <summary>
        /// 最小高度
        /// </summary>
        public double MinHeight { get; set; }

        /// <summary>
        /// 朝向
        /// </summary>
        public double Orientation { get; set; }

        /// <summary>
        /// 朝向类型
        /// </summary>
        public string? OrientationType { get; set; }

        /// <summary>
        /// 方向
        /// </summary>
        public string? Direction { get; set; }

        /// <summary>
        /// 是否允许旋转
        /// </summary>
        public bool RotationAllowed { get; set; }

        /// <summary>
        /// 最大旋转速度
        /// </summary>
        public double MaxRotationSpeed { get; set; }

        /// <summary>
        /// 负载尺寸--长度！
        /// </summary>
        public double Length { get; set; }

        /// <summary>
        /// 区域规则
        /// </summary>
        public string? Rule { get; set; }

        /// <summary>
        /// 起始节点编码
        /// </summary>
        public string? StartNodeCode { get; set; }

        /// <summary>
        /// 结束节点编码
        /// </summary>
        public string? EndNodeCode { get; set; }
    }
}
