using Common.Service.Entities;
using WELBEZO.Data.Entities.Base;
using WELBEZO.Data.Entities.Data;

namespace WELBEZO.Data.Entities.Flow
{
    /// <summary>
    /// 任务即时-节点实体 / task instance node entity
    /// </summary>
    public class TaskInstanceNodeEntity : AuditEntity
    {
        /// <summary>
        /// 任务编码
        /// </summary>
        public required string TaskInstanceId { get; set; }

        /// <summary>
        /// 节点编码
        /// </summary>
        public required string NodeId { get; set; }

        /// <summary>
        /// 任务即时
        /// </summary>
        public virtual TaskInstanceEntity TaskInstance { get; set; } = null!;

        /// <summary>
        /// 节点
        /// </summary>
        public virtual NodeEntity Node { get; set; } = null!;
    }
}
