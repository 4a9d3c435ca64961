using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.Base
{
    /// <summary>
    /// 边扩展 数据传输对象 / edge extend data transfer object
    /// </summary>
    public class EdgeExtendDto : AuditDto
    {
        /// <summary>
        /// 边编码
        /// </summary>
        public string? EdgeId { get; set; }

        /// <summary>
        /// 参数键
        /// </summary>
        public required string Key { get; set; }

        /// <summary>
        /// 参数值
        /// </summary>
        public string? Value { get; set; }
    }
}
