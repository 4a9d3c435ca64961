using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.Factsheet
{
    /// <summary>
    /// 协议特性 数据传输对象 / protocol features data transfer object
    /// </summary>
    public class ProtocolFeaturesDto : AuditDto
    {
        /// <summary>
        /// 车辆规格表id
        /// </summary>
        public required string FactsheetId { get; set; }
    }
}
