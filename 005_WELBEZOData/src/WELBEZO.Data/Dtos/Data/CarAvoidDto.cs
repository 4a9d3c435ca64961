using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.Data
{
    /// <summary>
    /// 车辆避让 数据传输对象 / car avoid data transfer object
    /// </summary>
    public class CarAvoidDto : AuditDto
    {
        /// <summary>
        /// 车辆编码
        /// </summary>
        public required string CarId { get; set; }

        /// <summary>
        /// 避让点ID
        /// </summary>
        public required string AvoidId { get; set; }
    }
}
