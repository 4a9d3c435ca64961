using Common.Frame;
using WELBEZO.Data.Entities.Transaction;
using Microsoft.Extensions.Logging;

namespace WELBEZO.Core.Runtime;

/// <summary>
///     WELBEZO 内部后台执行运行时：只保留 WELBEZO 集合业务所需的最小能力。
/// </summary>
public sealed partial class RuntimeScheduler : IAsyncDisposable
{
    private readonly record struct RuntimeDeferredExecutionMetrics(int Count, long MaxAgeMs, int OverdueCount,
        long OverdueCircuitOpenCount);

    private readonly record struct RuntimeShardMetrics(int TotalQueueLength, int MaxQueueLength,
        int TotalCircuitStateCount, int DeferredExecutionCount, long MaxDeferredExecutionAgeMs,
        int OverdueDeferredExecutionCount, long OverdueDeferredCircuitOpenCount);

    private sealed partial record RuntimeHeartbeatSnapshot
    {
        public long CriticalQueueFallbackSuccessCount { get; init; }
        public long CommandAppliedCount { get; init; }
        public long CommandCoalescedCount { get; init; }
        public long CommandOverflowCount { get; init; }
        public long CommandEnqueueRejectCount { get; init; }
        public long IsolationBusySkipCount { get; init; }
        public long CircuitSkipCount { get; init; }
        public long CircuitStateTrimCount { get; init; }
        public long TimeoutCount { get; init; }
        public long TimedOutStillRunningCount { get; init; }
        public long TimedOutCompletionErrorCount { get; init; }
        public long DispatchErrorCount { get; init; }
        public long ExecuteErrorCount { get; init; }
        public long SlowTickWindowCount { get; init; }
        public long SlowTickTotalCount { get; init; }
        public double QueueWaitAverageMilliseconds { get; init; }
        public long QueueWaitMaxMilliseconds { get; init; }
        public double DispatchLagAverageMilliseconds { get; init; }
        public int DispatchLagP50Milliseconds { get; init; }
        public int DispatchLagP95Milliseconds { get; init; }
        public int DispatchLagP99Milliseconds { get; init; }
        public int DispatchLagMaxMilliseconds { get; init; }
        public RuntimeJobMetricSnapshot First { get; init; }
        public RuntimeJobMetricSnapshot Second { get; init; }

        public string HotJobs =>
            _hotJobs
            ?? (_hotJobs = First.HasValue
                ? Second.HasValue
                    ? First.ToText() + ";" + Second.ToText()
                    : First.ToText()
                : string.Empty);
    }
}
