using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.State
{
    /// <summary>
    /// 信息参考 数据传输对象 / info reference data transfer object
    /// </summary>
    public class InfoReferenceDto : AuditDto
    {
        /// <summary>
        /// 信息ID（外键 InfoEntity）
        /// </summary>
        public required string InfoId { get; set; }

        /// <summary>
        /// 参考键
        /// </summary>
        public required string ReferenceKey { get; set; }

        /// <summary>
        /// 参考值
        /// </summary>
        public string? ReferenceValue { get; set; }
    }
}
