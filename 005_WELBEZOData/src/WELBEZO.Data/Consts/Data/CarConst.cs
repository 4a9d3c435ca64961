namespace WELBEZO.Data.Consts.Data;

/// <summary>
/// 机器人常量.
/// </summary>
public class CarConst
{
    /// <summary>
    /// 服务.
    /// </summary>
    public class Service
    {
        /// <summary>
        /// 默认服务名.
        /// </summary>
        public const string Default = "Default";
    }

    /// <summary>
    /// 状态.
    /// </summary>
    public class State
    {
        /// <summary>
        /// 离线.
        /// </summary>
        public const string None = "None";

        /// <summary>
        /// 正常.
        /// </summary>
        public const string Running = "Running";

        /// <summary>
        /// 停车.
        /// </summary>
        public const string Stopping = "Stopping";

        /// <summary>
        /// 急停.
        /// </summary>
        public const string EmergencyStop = "EmergencyStop";

        /// <summary>
        /// 故障.
        /// </summary>
        public const string Faulting = "Faulting";

        /// <summary>
        /// 任务执行中.
        /// </summary>
        public const string Tasking = "Tasking";
    }

    /// <summary>
    /// Recovery states, kept apart from State. These are const strings, so other assemblies compile
    /// the literal in and keep the old text until they are rebuilt.
    /// </summary>
    public class RecoveryState
    {
        /// <summary>
        /// Unlike State and ControlType, this set has no None value.
        /// </summary>
        public const string Runnable = "Runnable";
        public const string Recovering = "Recovering";
        public const string Resyncing = "Resyncing";
        public const string ReplanPending = "ReplanPending";
    }

    /// <summary>
    /// 控制模式.
    /// </summary>
    public class ControlType
    {
        /// <summary>
        /// 无.
        /// </summary>
        public const string None = "None";

        /// <summary>
        /// 手动.
        /// </summary>
        public const string Manual = "Manual";

        /// <summary>
        /// 自动.
        /// </summary>
        public const string Automatic = "Automatic";
    }

    /// <summary>
    /// 避让类型.
    /// </summary>
    public class AvoidType
    {
        /// <summary>
        /// 不需要避让.
        /// </summary>
        public const string NoNeedToAvoid = "NoNeedToAvoid";

        /// <summary>
        /// 需要避让.
        /// </summary>
        public const string NeedToAvoid = "NeedToAvoid";

        /// <summary>
        /// 无法避让.
        /// </summary>
        public const string CanNotAvoid = "CanNotAvoid";
    }

    /// <summary>
    /// 字典编码.
    /// </summary>
    public class DictCode
    {
        /// <summary>
        /// 车辆状态字典键.
        /// </summary>
        public const string CarState = "CarState";

        /// <summary>
        /// 车辆报警字典键.
        /// </summary>
        public const string CarAlarm = "CarAlarm";
    }
}
