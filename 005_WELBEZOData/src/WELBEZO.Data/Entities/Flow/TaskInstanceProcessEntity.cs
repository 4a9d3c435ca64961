using Common.Service.Entities;
using WELBEZO.Data.Entities.Base;
using WELBEZO.Data.Entities.Data;

namespace WELBEZO.Data.Entities.Flow
{
    /// <summary>
    /// 任务即时-子任务实体 / task instance process entity
    /// </summary>
    public class TaskInstanceProcessEntity : AuditEntity
    {
        /// <summary>
        /// 任务编码
        /// </summary>
        public required string TaskInstanceId { get; set; }

        /// <summary>
        /// 节点编码
        /// </summary>
        public string? NodeId { get; set; }

        /// <summary>
        /// 边编码
        /// </summary>
        public string? EdgeId { get; set; }

        /// <summary>
        /// 子任务编码
        /// </summary>
        public required string Code { get; set; }

        /// <summary>
        /// 名称
        /// </summary>
        public string? Name { get; set; }

        /// <summary>
        /// 类型
        /// </summary>
        public string? Type { get; set; }

        /// <summary>
        /// 状态【PENDING,RUNNING,INTERRUPTED,COMPLETED,FAILED】
        /// </summary>
        public required string State { get; set; }

        /// <summary>
        /// 开始时间
        /// </summary>
        public DateTime? StartTime { get; set; }

        /// <summary>
        /// 结束时间
        /// </summary>
        public DateTime? EndTime { get; set; }

        /// <summary>
        /// 任务即时
        /// </summary>
        public virtual TaskInstanceEntity TaskInstance { get; set; } = null!;

        /// <summary>
        /// 节点
        /// </summary>
        public virtual NodeEntity? Node { get; set; }

        /// <summary>
        /// 边
        /// </summary>
        public virtual EdgeEntity? Edge { get; set; }

        /// <summary>
        /// 动作集合
        /// </summary>
        public virtual ICollection<TaskInstanceActionEntity> TaskInstanceActions { get; set; } = [];
    }
}
