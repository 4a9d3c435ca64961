using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.Data
{
    /// <summary>
    /// 车辆边 数据传输对象 / car edge data transfer object
    /// </summary>
    public class CarEdgeDto : AuditDto
    {
        /// <summary>
        /// 车辆编码
        /// </summary>
        public required string CarId { get; set; }

        /// <summary>
        /// 边编码
        /// </summary>
        public required string EdgeId { get; set; }

        /// <summary>
        /// 车辆编码
        /// </summary>
        public required string CarCode { get; set; }

        /// <summary>
        /// 边编码
        /// </summary>
        public required string EdgeCode { get; set; }

        /// <summary>
        /// 边类型。
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// 小车在当前边上的进度值。
        /// </summary>
        public double Process { get; set; }
    }
}
