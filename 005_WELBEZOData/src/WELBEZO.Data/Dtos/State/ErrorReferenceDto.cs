using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.State
{
    /// <summary>
    /// 错误参考 数据传输对象 / error reference data transfer object
    /// </summary>
    public class ErrorReferenceDto : AuditDto
    {
        /// <summary>
        /// 错误ID（外键 ErrorEntity）
        /// </summary>
        public required string ErrorId { get; set; }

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
