using Common.Service.Models;
using WELBEZO.Data.Consts.Flow;
using WELBEZO.Data.Models.Base;
using WELBEZO.Data.Models.Data;

namespace WELBEZO.Data.Models.Flow
{
    /// <summary>
    /// 任务即时 / task instance
    /// </summary>
    public class TaskInstance : SyncModel
    {
        /// <summary>
        /// 已下发
        /// </summary>
        public const string Distributed = TaskInstanceConst.State.Distributed;

        /// <summary>
        /// 执行中
        /// </summary>
        public const string Running = TaskInstanceConst.State.Running;

        /// <summary>
        /// 暂停中
        /// </summary>
        public const string Pausing = TaskInstanceConst.State.Pausing;

        /// <summary>
        /// 已暂停
        /// </summary>
        public const string Paused = TaskInstanceConst.State.Paused;

        /// <summary>
        /// 续行中
        /// </summary>
        public const string Resuming = TaskInstanceConst.State.Resuming;

        /// <summary>
        /// 已续行
        /// </summary>
        public const string Resumed = TaskInstanceConst.State.Resumed;

        /// <summary>
        /// 完成中
        /// </summary>
        public const string Completing = TaskInstanceConst.State.Completing;

        /// <summary>
        /// 取消中
        /// </summary>
        public const string Canceling = TaskInstanceConst.State.Canceling;

        /// <summary>
        /// 故障中
        /// </summary>
        public const string Faulting = TaskInstanceConst.State.Faulting;

        /// <summary>
        /// 模板编码
        /// </summary>
        public string TaskTemplateId { get; set; }

        /// <summary>
        /// 追加到任务编码
        /// </summary>
        public string AppendId { get; set; }

        /// <summary>
        /// 车辆编码
        /// </summary>
        public string CarId { get; set; }

        /// <summary>
        /// 车型编码
        /// </summary>
        public string CarTypeId { get; set; }

        /// <summary>
        /// 模板编码
        /// </summary>
        public string TaskTemplateCode { get; set; }

        /// <summary>
        /// 即时任务编码
        /// </summary>
        public string Code { get; set; }

        /// <summary>
        /// 名称
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 类型
        /// </summary>
        public string Type { get; set; }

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
        public bool IsLoop { get; set; }

        /// <summary>
        /// 打断模式【NONE,IMMEDIATE,NODE】
        /// </summary>
        public string InterruptMode { get; set; }

        /// <summary>
        /// 打断时间
        /// </summary>
        public DateTime? InterruptTime { get; set; }

        /// <summary>
        /// 状态【PENDING,RUNNING,INTERRUPTED,COMPLETED,FAILED】
        /// </summary>
        public string State { get; set; }

        /// <summary>
        /// 开始时间
        /// </summary>
        public DateTime? StartTime { get; set; }

        /// <summary>
        /// 结束时间
        /// </summary>
        public DateTime? EndTime { get; set; }

        /// <summary>
        /// 恢复【JUDGE,CANCEL,RESTART,CONTINUE】
        /// </summary>
        public string Recovery { get; set; }

        /// <summary>
        /// 当前任务节点索引
        /// </summary>
        public string[] Nodes { get; set; }

        /// <summary>
        /// 当前任务边索引
        /// </summary>
        public string[] Edges { get; set; }

        /// <summary>
        /// 任务模板
        /// </summary>
        public virtual TaskTemplate TaskTemplate { get; set; }

        /// <summary>
        /// 追加到的任务
        /// </summary>
        public virtual TaskInstance Append { get; set; }

        /// <summary>
        /// 车辆
        /// </summary>
        public virtual Car Car { get; set; }

        /// <summary>
        /// 车型
        /// </summary>
        public virtual CarType CarType { get; set; }

        /// <summary>
        /// 作业任务节点
        /// </summary>
        public virtual List<TaskInstanceNode> TaskInstanceNodes { get; set; } = new();

        /// <summary>
        /// 任务即时-边
        /// </summary>
        public virtual List<TaskInstanceEdge> TaskInstanceEdges { get; set; } = new();

        /// <summary>
        /// 任务即时-步骤
        /// </summary>
        public virtual List<TaskInstanceProcess> TaskInstanceProcesses { get; set; } = new();
    }
}
