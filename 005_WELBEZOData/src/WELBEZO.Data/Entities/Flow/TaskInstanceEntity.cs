using Common.Service.Entities;
using WELBEZO.Data.Entities.Base;
using WELBEZO.Data.Entities.Data;

namespace WELBEZO.Data.Entities.Flow
{
    /// <summary>
    /// 任务即时实体 / task instance entity
    /// </summary>
    public class TaskInstanceEntity : AuditEntity
    {
        /// <summary>
        /// 模板编码
        /// </summary>
        public string? TaskTemplateId { get; set; }

        /// <summary>
        /// 追加到任务编码
        /// </summary>
        public string? AppendId { get; set; }

        /// <summary>
        /// 车辆编码
        /// </summary>
        public string? CarId { get; set; }

        /// <summary>
        /// 车型编码
        /// </summary>
        public string? CarTypeId { get; set; }

        /// <summary>
        /// 模板编码
        /// </summary>
        public string? TaskTemplateCode { get; set; }

        /// <summary>
        /// 即时任务编码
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
        public double? Priority { get; set; }

        /// <summary>
        /// 是否允许被其他代替[true、false]
        /// </summary>
        public bool? IsBreak { get; set; }

        /// <summary>
        /// 是否允许抢占其他任务[true、false]
        /// </summary>
        public bool? IsPreempt { get; set; }

        /// <summary>
        /// 是否循环执行[true、false]
        /// </summary>
        public bool? IsLoop { get; set; }

        /// <summary>
        /// 打断模式【NONE,IMMEDIATE,NODE】
        /// </summary>
        public string? InterruptMode { get; set; }

        /// <summary>
        /// 打断时间
        /// </summary>
        public DateTime? InterruptTime { get; set; }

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
        /// 任务日期（加载运行态时的首要排序）/ task date, first sort key when the runtime is loaded
        /// </summary>
        public DateTime? TaskDate { get; set; }

        /// <summary>
        /// 恢复【JUDGE,CANCEL,RESTART,CONTINUE】
        /// </summary>
        public string? Recovery { get; set; }

        /// <summary>
        /// 当前任务节点索引
        /// </summary>
        public string[]? Nodes { get; set; }

        /// <summary>
        /// 当前任务边索引
        /// </summary>
        public string[]? Edges { get; set; }

        /// <summary>
        /// 任务模板
        /// </summary>
        public virtual TaskTemplateEntity? TaskTemplate { get; set; }

        /// <summary>
        /// 追加到的任务
        /// </summary>
        public virtual TaskInstanceEntity? Append { get; set; }

        /// <summary>
        /// 车辆
        /// </summary>
        public virtual CarEntity? Car { get; set; }

        /// <summary>
        /// 车型
        /// </summary>
        public virtual CarTypeEntity? CarType { get; set; }

        /// <summary>
        /// 作业任务节点
        /// </summary>
        public virtual ICollection<TaskInstanceNodeEntity> TaskInstanceNodes { get; set; } = [];

        /// <summary>
        /// 任务即时-边
        /// </summary>
        public virtual ICollection<TaskInstanceEdgeEntity> TaskInstanceEdges { get; set; } = [];

        /// <summary>
        /// 任务即时-步骤
        /// </summary>
        public virtual ICollection<TaskInstanceProcessEntity> TaskInstanceProcesses { get; set; } = [];
    }
}
