using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.Data
{
    /// <summary>
    /// 车辆充电 数据传输对象 / car charge data transfer object
    /// </summary>
    public class CarChargeDto : AuditDto
    {
        /// <summary>
        /// 车辆编码
        /// </summary>
        public required string CarId { get; set; }

        /// <summary>
        /// 充电点ID
        /// </summary>
        public required string ChargeId { get; set; }
    }
}
