using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.State
{
    /// <summary>
    /// 错误 数据传输对象 / error data transfer object
    /// </summary>
    public class ErrorDto : AuditDto
    {
        /// <summary>
        /// 状态ID（外键 StateEntity）
        /// </summary>
        public required string StateId { get; set; }

        /// <summary>
        /// 错误类型
        /// </summary>
        public required string ErrorType { get; set; }

        /// <summary>
        /// 详细描述
        /// </summary>
        public string? ErrorDescription { get; set; }

        /// <summary>
        /// 级别
        /// </summary>
        public required string ErrorLevel { get; set; }
    }
}
