namespace WELBEZO.Data.Consts.Data;

/// <summary>
/// 车辆动作常量.
/// </summary>
public class CarActionConst
{
    /// <summary>
    /// 类型.
    /// </summary>
    public class Type
    {
        /// <summary>
        /// 开始暂停动作类型.
        /// </summary>
        public const string StartPause = "StartPause";

        /// <summary>
        /// 停止暂停动作类型.
        /// </summary>
        public const string StopPause = "StopPause";

        /// <summary>
        /// 开始充电动作类型.
        /// </summary>
        public const string StartCharging = "StartCharging";

        /// <summary>
        /// 停止充电动作类型.
        /// </summary>
        public const string StopCharging = "StopCharging";

        /// <summary>
        /// 初始位置动作类型.
        /// </summary>
        public const string InitPosition = "InitPosition";

        /// <summary>
        /// 状态请求动作类型.
        /// </summary>
        public const string StateRequest = "StateRequest";

        /// <summary>
        /// 日志上报动作类型.
        /// </summary>
        public const string LogReport = "LogReport";

        /// <summary>
        /// 拣货动作类型.
        /// </summary>
        public const string Pick = "Pick";

        /// <summary>
        /// 放货动作类型.
        /// </summary>
        public const string Drop = "Drop";

        /// <summary>
        /// 物品检测动作类型.
        /// </summary>
        public const string DetectObject = "DetectObject";

        /// <summary>
        /// 精确定位动作类型.
        /// </summary>
        public const string FinePositioning = "FinePositioning";

        /// <summary>
        /// 等待触发动作类型.
        /// </summary>
        public const string WaitForTrigger = "WaitForTrigger";

        /// <summary>
        /// 取消订单动作类型.
        /// </summary>
        public const string CancelOrder = "CancelOrder";

        /// <summary>
        /// 工厂表请求动作类型.
        /// </summary>
        public const string FactsheetRequest = "FactsheetRequest";

        /// <summary>
        /// 暂停动作类型.
        /// </summary>
        public const string Pause = "Pause";

        /// <summary>
        /// 续行动作类型.
        /// </summary>
        public const string Resume = "Resume";

        /// <summary>
        /// 睡眠动作类型.
        /// </summary>
        public const string Sleep = "Sleep";

        /// <summary>
        /// 唤醒动作类型.
        /// </summary>
        public const string WakeUp = "WakeUp";

        /// <summary>
        /// 蜂鸣器动作类型.
        /// </summary>
        public const string Buzzer = "Buzzer";

        /// <summary>
        /// 关闭电源动作类型.
        /// </summary>
        public const string PowerOff = "PowerOff";

        /// <summary>
        /// 等待动作类型.
        /// </summary>
        public const string Wait = "Wait";

        /// <summary>
        /// 退出等待动作类型.
        /// </summary>
        public const string ExitWaiting = "ExitWaiting";

        /// <summary>
        /// 撤销任务动作类型.
        /// </summary>
        public const string CancelTask = "CancelTask";

        /// <summary>
        /// 拓展动作类型.
        /// </summary>
        public const string Extend = "Extend";
    }

    /// <summary>
    /// 参数键.
    /// </summary>
    public class ParameterKey
    {
        /// <summary>
        /// 默认参数名.
        /// </summary>
        public const string Default = "Default";
    }
}
