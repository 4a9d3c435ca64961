using Common.Service.Entities;
using WELBEZO.Data.Entities.Base;
using WELBEZO.Data.Entities.Data;

namespace WELBEZO.Data.Entities.Flow
{
    /// <summary>
    /// 任务模板实体 / task template entity
    /// </summary>
    public class TaskTemplateEntity : AuditEntity
    {
        /// <summary>
        /// 车型Id
        /// </summary>
        public string? CarTypeId { get; set; }

        /// <summary>
        /// 模板编码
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
        /// 优先级[double, 0, 1, 0.1]
        /// </summary>
        public double Priority { get; set; }

        /// <summary>
        /// 是否允许被其他代替[true、false]
        /// </summary>
        public bool IsBreak { get; set; } = true;

        /// <summary>
        /// 是否允许抢占其他任务[true、false]
        /// </summary>
        public bool IsPreempt { get; set; }

        /// <summary>
        /// 是否循环执行[true、false]
        /// </summary>
        public bool IsLoop { get; set; }

        /// <summary>
        /// 超时时间
        /// </summary>
        public int Timeout { get; set; }

        /// <summary>
        /// 车型
        /// </summary>
        public virtual CarTypeEntity? CarType { get; set; }

        /// <summary>
        /// 作业任务流程明细
        /// </summary>
        public virtual ICollection<TaskTemplateProcessEntity> TaskTemplateProcesses { get; set; } = [];

        /// <summary>
        /// 任务即时
        /// </summary>
        public virtual ICollection<TaskInstanceEntity> TaskInstances { get; set; } = [];
    }
}
