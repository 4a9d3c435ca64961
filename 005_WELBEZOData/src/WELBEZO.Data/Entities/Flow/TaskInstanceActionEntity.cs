using Common.Service.Entities;
using WELBEZO.Data.Entities.Base;
using WELBEZO.Data.Entities.Data;

namespace WELBEZO.Data.Entities.Flow
{
    /// <summary>
    /// 任务即时-动作实体 / task instance action entity
    /// </summary>
    public class TaskInstanceActionEntity : AuditEntity
    {
        /// <summary>
        /// 子任务编码
        /// </summary>
        public required string TaskInstanceProcessId { get; set; }

        /// <summary>
        /// 动作类型
        /// </summary>
        public required string ActionType { get; set; }

        /// <summary>
        /// 动作描述
        /// </summary>
        public string? ActionDescription { get; set; }

        /// <summary>
        /// 阻塞类型【NONE, HARD】
        /// </summary>
        public required string BlockingType { get; set; }

        /// <summary>
        /// 状态【INITIALIZED, RUNNING, PAUSED, FINISHED】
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
        /// 任务即时-子任务
        /// </summary>
        public virtual TaskInstanceProcessEntity TaskInstanceProcess { get; set; } = null!;

        /// <summary>
        /// 动作队列参数列表
        /// </summary>
        public virtual ICollection<TaskInstanceParameterEntity> TaskInstanceParameters { get; set; } = [];
    }
}
