using Common.Service.Models;
using WELBEZO.Data.Consts.Flow;
using WELBEZO.Data.Models.Base;
using WELBEZO.Data.Models.Data;

namespace WELBEZO.Data.Models.Flow
{
    /// <summary>
    /// 任务即时-动作 / task instance action
    /// </summary>
    public class TaskInstanceAction : SyncModel
    {
        /// <summary>
        /// 已发布
        /// </summary>
        public const string Released = TaskInstanceActionConst.State.Released;

        /// <summary>
        /// 已下发
        /// </summary>
        public const string Distributed = TaskInstanceActionConst.State.Distributed;

        /// <summary>
        /// 执行中
        /// </summary>
        public const string Running = TaskInstanceActionConst.State.Running;

        /// <summary>
        /// 暂停中
        /// </summary>
        public const string Pausing = TaskInstanceActionConst.State.Pausing;

        /// <summary>
        /// 已暂停
        /// </summary>
        public const string Paused = TaskInstanceActionConst.State.Paused;

        /// <summary>
        /// 续行中
        /// </summary>
        public const string Resuming = TaskInstanceActionConst.State.Resuming;

        /// <summary>
        /// 已续行
        /// </summary>
        public const string Resumed = TaskInstanceActionConst.State.Resumed;

        /// <summary>
        /// 完成中
        /// </summary>
        public const string Completing = TaskInstanceActionConst.State.Completing;

        /// <summary>
        /// 取消中
        /// </summary>
        public const string Canceling = TaskInstanceActionConst.State.Canceling;

        /// <summary>
        /// 故障中
        /// </summary>
        public const string Faulting = TaskInstanceActionConst.State.Faulting;

        /// <summary>
        /// 已故障
        /// </summary>
        public const string Faulted = TaskInstanceActionConst.State.Faulted;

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
        public string ActionDescription { get; set; }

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
        public virtual TaskInstanceProcess TaskInstanceProcess { get; set; }

        /// <summary>
        /// 动作队列参数列表
        /// </summary>
        public virtual List<TaskInstanceParameter> TaskInstanceParameters { get; set; } = new();
    }
}
