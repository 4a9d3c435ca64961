using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.Factsheet
{
    /// <summary>
    /// 协议限制 数据传输对象 / protocol limits data transfer object
    /// </summary>
    public class ProtocolLimitsDto : AuditDto
    {
        /// <summary>
        /// 车辆规格表id
        /// </summary>
        public required string FactsheetId { get; set; }
    }
}
