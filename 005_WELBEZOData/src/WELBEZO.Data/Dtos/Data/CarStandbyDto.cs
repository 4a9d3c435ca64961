using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.Data
{
    /// <summary>
    /// 车辆待命 数据传输对象 / car standby data transfer object
    /// </summary>
    public class CarStandbyDto : AuditDto
    {
        /// <summary>
        /// 车辆编码
        /// </summary>
        public required string CarId { get; set; }

        /// <summary>
        /// 待命点ID
        /// </summary>
        public required string StandbyId { get; set; }
    }
}
