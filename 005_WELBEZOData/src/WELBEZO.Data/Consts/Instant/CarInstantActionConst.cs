namespace WELBEZO.Data.Consts.Instant
{
    /// <summary>
    /// 车辆即时动作常量 / car instant action constants
    /// </summary>
    public class CarInstantActionConst
    {
        /// <summary>
        /// 状态 / state
        /// </summary>
        public class State
        {
            /// <summary>
            /// 已创建
            /// </summary>
            public const string Created = "Created";

            /// <summary>
            /// 已发布
            /// </summary>
            public const string Released = "Released";

            /// <summary>
            /// 执行中
            /// </summary>
            public const string Running = "Running";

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
            /// 可发布的状态
            /// </summary>
            public static readonly string[] Release = [Created];

            /// <summary>
            /// 可取消的状态
            /// </summary>
            public static readonly string[] Cancel = [Released, Running];

            /// <summary>
            /// 执行中的状态
            /// </summary>
            public static readonly string[] Execute = [Released, Running, Completing, Canceling, Faulting];

            /// <summary>
            /// 已停止的状态
            /// </summary>
            public static readonly string[] Stop = [Completed, Canceled, Faulted];
        }
    }
}
