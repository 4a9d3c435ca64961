using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.State
{
    /// <summary>
    /// 信息 数据传输对象 / info data transfer object
    /// </summary>
    public class InfoDto : AuditDto
    {
        /// <summary>
        /// 状态ID（外键 StateEntity）
        /// </summary>
        public required string StateId { get; set; }

        /// <summary>
        /// 信息类型
        /// </summary>
        public required string InfoType { get; set; }

        /// <summary>
        /// 详细描述
        /// </summary>
        public string? InfoDescription { get; set; }

        /// <summary>
        /// 信息级别
        /// </summary>
        public required string InfoLevel { get; set; }
    }
}
