namespace WELBEZO.Data.Consts.Flow;

/// <summary>
/// 任务实例常量.
/// </summary>
public class TaskInstanceConst
{
    /// <summary>
    /// 类型.
    /// </summary>
    public class Type
    {
        /// <summary>
        /// 普通任务.
        /// </summary>
        public const string Normal = "Normal";

        /// <summary>
        /// 追加任务.
        /// </summary>
        public const string Append = "Append";

        /// <summary>
        /// 待命任务.
        /// </summary>
        public const string Standby = "Standby";

        /// <summary>
        /// 充电任务.
        /// </summary>
        public const string Charge = "Charge";

        /// <summary>
        /// 避让任务.
        /// </summary>
        public const string Avoid = "Avoid";
    }

    /// <summary>
    /// 状态.
    /// </summary>
    public class State
    {
        /// <summary>
        /// 已创建.
        /// </summary>
        public const string Created = "Created";

        /// <summary>
        /// 已发布.
        /// </summary>
        public const string Released = "Released";

        /// <summary>
        /// 已下发.
        /// </summary>
        public const string Distributed = "Distributed";

        /// <summary>
        /// 执行中.
        /// </summary>
        public const string Running = "Running";

        /// <summary>
        /// 暂停中.
        /// </summary>
        public const string Pausing = "Pausing";

        /// <summary>
        /// 已暂停.
        /// </summary>
        public const string Paused = "Paused";

        /// <summary>
        /// 续行中.
        /// </summary>
        public const string Resuming = "Resuming";

        /// <summary>
        /// 已续行.
        /// </summary>
        public const string Resumed = "Resumed";

        /// <summary>
        /// 完成中.
        /// </summary>
        public const string Completing = "Completing";

        /// <summary>
        /// 取消中.
        /// </summary>
        public const string Canceling = "Canceling";

        /// <summary>
        /// 故障中.
        /// </summary>
        public const string Faulting = "Faulting";

        /// <summary>
        /// 已完成.
        /// </summary>
        public const string Completed = "Completed";

        /// <summary>
        /// 已取消.
        /// </summary>
        public const string Canceled = "Canceled";

        /// <summary>
        /// 已故障.
        /// </summary>
        public const string Faulted = "Faulted";

        /// <summary>
        /// 更新.
        /// </summary>
        public static readonly string[] Update = [Created];

        /// <summary>
        /// 发布.
        /// </summary>
        public static readonly string[] Release = [Created];

        /// <summary>
        /// 删除.
        /// </summary>
        public static readonly string[] Delete = [Created, Completed, Canceled, Faulted];

        /// <summary>
        /// 暂停.
        /// </summary>
        public static readonly string[] Pause = [Running];

        /// <summary>
        /// 续行.
        /// </summary>
        public static readonly string[] Resume = [Paused];

        /// <summary>
        /// 取消.
        /// </summary>
        public static readonly string[] Cancel = [Distributed, Running, Paused, Resumed];

        /// <summary>
        /// 下发.
        /// </summary>
        public static readonly string[] Distribute = [Released];

        /// <summary>
        /// 启动.
        /// </summary>
        public static readonly string[] Start = [Created];

        /// <summary>
        /// 激活.
        /// </summary>
        public static readonly string[] Activate =
        [
            Released, Distributed, Running, Pausing, Paused, Resuming,
            Resumed, Completing, Canceling, Faulting
        ];

        /// <summary>
        /// 执行.
        /// </summary>
        public static readonly string[] Execute =
        [
            Distributed, Running, Pausing, Paused, Resuming, Resumed,
            Completing, Canceling, Faulting
        ];

        /// <summary>
        /// 停止.
        /// </summary>
        public static readonly string[] Stop = [Completed, Canceled, Faulted];
    }

    /// <summary>
    /// 调度.
    /// </summary>
    public static class Dispatch
    {
        /// <summary>
        /// 抢占惩罚.
        /// </summary>
        public const double PreemptPenalty = 1_000_000d;
    }

    /// <summary>
    /// 中断模式.
    /// </summary>
    public static class InterruptMode
    {
        /// <summary>
        /// 手动.
        /// </summary>
        public const string Manual = "Manual";

        /// <summary>
        /// 抢占.
        /// </summary>
        public const string Preempt = "Preempt";

        /// <summary>
        /// 避让.
        /// </summary>
        public const string Avoid = "Avoid";

        /// <summary>
        /// 恢复.
        /// </summary>
        public const string Recovery = "Recovery";
    }
}
