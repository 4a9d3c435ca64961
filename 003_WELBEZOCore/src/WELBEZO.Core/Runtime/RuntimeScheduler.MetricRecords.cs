/*
 * Declares value records for scheduler metrics and a heartbeat hot-jobs text built once and
 * cached.
 */
using Microsoft.Extensions.Logging;

namespace WELBEZO.Core.Runtime;

/// <summary>
///     WELBEZO 内部后台执行运行时：只保留 WELBEZO 集合业务所需的最小能力。
/// </summary>
public sealed partial class RuntimeScheduler : IAsyncDisposable
{
    /// <summary>
    /// Deferred-execution figures as a readonly record struct, so instances compare by value.
    /// </summary>
    private readonly record struct RuntimeDeferredExecutionMetrics(int Count, long MaxAgeMs, int OverdueCount,
        long OverdueCircuitOpenCount);

    private readonly partial record struct RuntimeShardMetrics(int TotalQueueLength, int MaxQueueLength,
        int TotalCircuitStateCount, int DeferredExecutionCount, long MaxDeferredExecutionAgeMs,
        int OverdueDeferredExecutionCount, long OverdueDeferredCircuitOpenCount);

    private sealed partial record RuntimeHeartbeatSnapshot
    {
        /// <summary>
        /// First only gives its text, both give "first;second", and no First gives an empty string
        /// even if Second is set; the result, empty included, is cached.
        /// </summary>
        public string HotJobs =>
            _hotJobs
            ?? (_hotJobs = First.HasValue
                ? Second.HasValue
                    ? First.ToText() + ";" + Second.ToText()
                    : First.ToText()
                : string.Empty);
    }
}
