using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.State
{
    /// <summary>
    /// 边状态 数据传输对象 / edge state data transfer object
    /// </summary>
    public class EdgeStateDto : AuditDto
    {
        /// <summary>
        /// 状态ID（外键 StateEntity）
        /// </summary>
        public required string StateId { get; set; }

        /// <summary>
        /// 边缘Id
        /// </summary>
        public required string EdgeId { get; set; }

        /// <summary>
        /// 边缘序列ID
        /// </summary>
        public int SequenceId { get; set; }

        /// <summary>
        /// 边缘描述
        /// </summary>
        public string? EdgeDescription { get; set; }

        /// <summary>
        /// 边缘释放状态
        /// </summary>
        public bool Released { get; set; }
    }
}
