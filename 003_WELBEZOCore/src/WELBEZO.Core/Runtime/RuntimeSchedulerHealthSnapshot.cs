/*
 * Holds an immutable point-in-time copy of scheduler health: start state, tick number, command and
 * queue sizes, deferred executions, tick timings, per-window counters and a hot-jobs string.
 */
namespace WELBEZO.Core.Runtime;

public readonly record struct RuntimeSchedulerHealthSnapshot(
    bool IsStarted,
    long CurrentTick,
    int ActiveJobCount,
    int PendingCommandCount,
    int QueuedCommandKeyCount,
    int OverflowCommandCount,
    int OverflowCommandNodeCount,
    int TotalQueueLength,
    int MaxQueueLength,
    int CircuitStateCount,
    int DeferredExecutionCount,
    long MaxDeferredExecutionAgeMs,
    int OverdueDeferredExecutionCount,
    long OverdueDeferredCircuitOpenCount,
    long LastTickElapsedMs,
    long MaxTickElapsedMs,
    long SlowTickCount,
    long WindowSlowTickCount,
    long WindowOverloadTickCount,
    long WindowQueueEnqueueRejectCount,
    long WindowCommandEnqueueRejectCount,
    long WindowIsolationBusySkipCount,
    long WindowCircuitSkipCount,
    long WindowTimeoutCount,
    long WindowDispatchErrorCount,
    long WindowExecuteErrorCount,
    string HotJobs)
{
    /// <summary>
    /// These two sit outside the positional parameters, so they are set with an initializer and
    /// default to 0 when omitted; they still count in the record struct's value equality.
    /// </summary>
    public long WindowAtUnixMs { get; init; }
    public double WindowMilliseconds { get; init; }
}
