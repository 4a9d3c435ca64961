namespace WELBEZO.Core.Runtime;
/// <summary>
/// 路由运行时的性能阈值定义，统一集中管理路由、规划等相关耗时与预算。
/// </summary>
public static class RouteRuntimeThresholds
{
    /// <summary>
    /// All time values are milliseconds. The slow warning fires at 100 ms and the budget warning at
    /// 500 ms, so any over-budget plan also exceeds the slow threshold.
    /// </summary>
    public static class Plan
    {
        /// <summary>
        /// 预算检查的调用间隔。
        /// </summary>
        public const int BudgetCheckInterval = 256;

        /// <summary>
        /// 判断规划慢的执行时间阈值，超出此时长会记录慢调用Warning。
        /// </summary>
        public const int SlowWarningElapsedMilliseconds = 100;

        /// <summary>
        /// 判断规划预算超时的执行时间阈值，超出此时长会记录预算超限Warning。
        /// </summary>
        public const int BudgetWarningElapsedMilliseconds = 500;

        /// <summary>
        /// 规划警告汇总的周期，聚合多次Warning为一次输出。
        /// </summary>
        public const int WarningSummaryIntervalMilliseconds = 5000;
    }
}
