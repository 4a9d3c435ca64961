using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.Data
{
    /// <summary>
    /// 车辆交通管制 数据传输对象 / car traffic data transfer object
    /// </summary>
    public class CarTrafficDto : AuditDto
    {
        /// <summary>
        /// 发起车辆ID
        /// </summary>
        public required string FromCarId { get; set; }

        /// <summary>
        /// 目标车辆ID
        /// </summary>
        public required string ToCarId { get; set; }

        /// <summary>
        /// 次数
        /// </summary>
        public int Count { get; set; }

        /// <summary>
        /// 是否互相
        /// </summary>
        public bool IsMutual { get; set; }

        /// <summary>
        /// 是否结束
        /// </summary>
        public bool IsFinish { get; set; }

        /// <summary>
        /// 开始时间
        /// </summary>
        public DateTime? StartTime { get; set; }

        /// <summary>
        /// 结束时间
        /// </summary>
        public DateTime? EndTime { get; set; }

        /// <summary>
        /// 发起车辆编码
        /// </summary>
        public string? FromCarCode { get; set; }

        /// <summary>
        /// 目标车辆编码
        /// </summary>
        public string? ToCarCode { get; set; }
    }
}
