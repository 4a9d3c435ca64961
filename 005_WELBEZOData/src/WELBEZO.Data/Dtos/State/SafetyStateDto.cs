using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.State
{
    /// <summary>
    /// 安全状态 数据传输对象 / safety state data transfer object
    /// </summary>
    public class SafetyStateDto : AuditDto
    {
        /// <summary>
        /// 状态ID（外键 StateEntity）
        /// </summary>
        public required string StateId { get; set; }

        /// <summary>
        /// 急停状态
        /// </summary>
        public required string EStop { get; set; }

        /// <summary>
        /// 输入字段违规
        /// </summary>
        public bool FieldViolation { get; set; }
    }
}
