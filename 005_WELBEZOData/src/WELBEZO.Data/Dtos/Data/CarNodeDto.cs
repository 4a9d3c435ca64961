using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.Data
{
    /// <summary>
    /// 车辆节点 数据传输对象 / car node data transfer object
    /// </summary>
    public class CarNodeDto : AuditDto
    {
        /// <summary>
        /// 车辆编码
        /// </summary>
        public required string CarId { get; set; }

        /// <summary>
        /// 节点ID
        /// </summary>
        public required string NodeId { get; set; }

        /// <summary>
        /// 车辆编码
        /// </summary>
        public required string CarCode { get; set; }

        /// <summary>
        /// 节点编码
        /// </summary>
        public required string NodeCode { get; set; }

        /// <summary>
        /// 节点类型。
        /// </summary>
        public string Type { get; set; }

        /// <summary>
        /// 小车在当前节点上的进度值。
        /// </summary>
        public double Process { get; set; }
    }
}
