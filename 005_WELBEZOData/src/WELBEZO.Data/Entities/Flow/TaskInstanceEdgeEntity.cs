using Common.Service.Entities;
using WELBEZO.Data.Entities.Base;
using WELBEZO.Data.Entities.Data;

namespace WELBEZO.Data.Entities.Flow
{
    /// <summary>
    /// 任务即时-边实体 / task instance edge entity
    /// </summary>
    public class TaskInstanceEdgeEntity : AuditEntity
    {
        /// <summary>
        /// 任务编码
        /// </summary>
        public required string TaskInstanceId { get; set; }

        /// <summary>
        /// 节点编码
        /// </summary>
        public required string EdgeId { get; set; }

        /// <summary>
        /// 任务即时
        /// </summary>
        public virtual TaskInstanceEntity TaskInstance { get; set; } = null!;

        /// <summary>
        /// 边
        /// </summary>
        public virtual EdgeEntity Edge { get; set; } = null!;
    }
}
