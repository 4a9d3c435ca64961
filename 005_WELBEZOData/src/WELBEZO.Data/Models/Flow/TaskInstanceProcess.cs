using Common.Service.Models;
using WELBEZO.Data.Consts.Flow;
using WELBEZO.Data.Models.Base;
using WELBEZO.Data.Models.Data;

namespace WELBEZO.Data.Models.Flow
{
    /// <summary>
    /// 任务即时-子任务 / task instance process
    /// </summary>
    public class TaskInstanceProcess : SyncModel
    {
        /// <summary>
        /// 已发布
        /// </summary>
        public const string Released = TaskInstanceProcessConst.State.Released;

        /// <summary>
        /// 已下发
        /// </summary>
        public const string Distributed = TaskInstanceProcessConst.State.Distributed;

        /// <summary>
        /// 执行中
        /// </summary>
        public const string Running = TaskInstanceProcessConst.State.Running;

        /// <summary>
        /// 暂停中
        /// </summary>
        public const string Pausing = TaskInstanceProcessConst.State.Pausing;

        /// <summary>
        /// 已暂停
        /// </summary>
        public const string Paused = TaskInstanceProcessConst.State.Paused;

        /// <summary>
        /// 续行中
        /// </summary>
        public const string Resuming = TaskInstanceProcessConst.State.Resuming;

        /// <summary>
        /// 已续行
        /// </summary>
        public const string Resumed = TaskInstanceProcessConst.State.Resumed;

        /// <summary>
        /// 完成中
        /// </summary>
        public const string Completing = TaskInstanceProcessConst.State.Completing;

        /// <summary>
        /// 取消中
        /// </summary>
        public const string Canceling = TaskInstanceProcessConst.State.Canceling;

        /// <summary>
        /// 故障中
        /// </summary>
        public const string Faulting = TaskInstanceProcessConst.State.Faulting;

        /// <summary>
        /// 已故障
        /// </summary>
        public const string Faulted = TaskInstanceProcessConst.State.Faulted;

        /// <summary>
        /// 任务编码
        /// </summary>
        public required string TaskInstanceId { get; set; }

        /// <summary>
        /// 节点编码
        /// </summary>
        public string NodeId { get; set; }

        /// <summary>
        /// 边编码
        /// </summary>
        public string EdgeId { get; set; }

        /// <summary>
        /// 子任务编码
        /// </summary>
        public required string Code { get; set; }

        /// <summary>
        /// 名称
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// 类型
        /// </summary>
        public string Type { get; set; }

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
        public virtual TaskInstance TaskInstance { get; set; }

        /// <summary>
        /// 节点
        /// </summary>
        public virtual Node Node { get; set; }

        /// <summary>
        /// 边
        /// </summary>
        public virtual Edge Edge { get; set; }

        /// <summary>
        /// 动作集合
        /// </summary>
        public virtual List<TaskInstanceAction> TaskInstanceActions { get; set; } = new();
    }
}
