using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.Data
{
    /// <summary>
    /// 车辆扩展 数据传输对象 / car extend data transfer object
    /// </summary>
    public class CarExtendDto : AuditDto
    {
        /// <summary>
        /// 车辆编码
        /// </summary>
        public string CarId { get; set; }

        /// <summary>
        /// 参数键
        /// </summary>
        public required string Key { get; set; }

        /// <summary>
        /// 参数值
        /// </summary>
        public string Value { get; set; }
    }
}
