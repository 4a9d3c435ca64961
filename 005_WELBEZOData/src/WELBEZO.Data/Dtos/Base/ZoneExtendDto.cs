using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.Base
{
    /// <summary>
    /// 区域扩展 数据传输对象 / zone extend data transfer object
    /// </summary>
    public class ZoneExtendDto : AuditDto
    {
        /// <summary>
        /// 区域ID
        /// </summary>
        public string? ZoneId { get; set; }

        /// <summary>
        /// Key值
        /// </summary>
        public required string Key { get; set; }

        /// <summary>
        /// Value值
        /// </summary>
        public string? Value { get; set; }
    }
}
