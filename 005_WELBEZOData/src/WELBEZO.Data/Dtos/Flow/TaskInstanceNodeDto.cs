using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.Flow
{
    /// <summary>
    /// 任务即时-节点
    /// </summary>
    public class TaskInstanceNodeDto : AuditDto
    {
        /// <summary>
        /// 任务编码
        /// </summary>
        public required string TaskInstanceId { get; set; }

        /// <summary>
        /// 节点编码
        /// </summary>
        public required string NodeId { get; set; }
    }
}
