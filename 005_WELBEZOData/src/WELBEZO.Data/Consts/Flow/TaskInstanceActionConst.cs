namespace WELBEZO.Data.Consts.Flow
{
    /// <summary>
    /// 任务即时动作常量 / task instance action constants
    /// </summary>
    public class TaskInstanceActionConst
    {
        /// <summary>
        /// 状态 / state
        /// </summary>
        public class State
        {
            /// <summary>
            /// 已发布
            /// </summary>
            public const string Released = "Released";

            /// <summary>
            /// 已下发
            /// </summary>
            public const string Distributed = "Distributed";

            /// <summary>
            /// 执行中
            /// </summary>
            public const string Running = "Running";

            /// <summary>
            /// 暂停中
            /// </summary>
            public const string Pausing = "Pausing";

            /// <summary>
            /// 已暂停
            /// </summary>
            public const string Paused = "Paused";

            /// <summary>
            /// 续行中
            /// </summary>
            public const string Resuming = "Resuming";

            /// <summary>
            /// 已续行
            /// </summary>
            public const string Resumed = "Resumed";

            /// <summary>
            /// 完成中
            /// </summary>
            public const string Completing = "Completing";

            /// <summary>
            /// 取消中
            /// </summary>
            public const string Canceling = "Canceling";

            /// <summary>
            /// 故障中
            /// </summary>
            public const string Faulting = "Faulting";

            /// <summary>
            /// 已完成
            /// </summary>
            public const string Completed = "Completed";

            /// <summary>
            /// 已取消
            /// </summary>
            public const string Canceled = "Canceled";

            /// <summary>
            /// 已故障
            /// </summary>
            public const string Faulted = "Faulted";

            /// <summary>
            /// 执行中的状态
            /// </summary>
            public static readonly string[] Execute = [Distributed, Running, Pausing, Paused, Resuming, Resumed, Completing, Canceling, Faulting];

            /// <summary>
            /// 已停止的状态
            /// </summary>
            public static readonly string[] Stop = [Completed, Canceled, Faulted];
        }
    }
}
