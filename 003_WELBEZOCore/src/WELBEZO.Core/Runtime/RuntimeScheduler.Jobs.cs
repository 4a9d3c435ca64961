/*
 * Defines the scheduler's private helper types: per-tick dispatch counters, the scheduled wrapper
 * for each periodic job, circuit-breaker results, control commands, shard queue entries and the
 * heartbeat metrics record. A ScheduledRuntimeJob turns a job's millisecond timings into tick
 * counts and owns that job's cancellation. A RuntimeShardItem pairs such a job with an enqueue
 * timestamp and a copy of its due tick. A RuntimeControlCommand carries an upsert or a removal of
 * a job by id.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace WELBEZO.Core.Runtime;

/// <summary>
/// 表示运行时调度器。
/// </summary>
public sealed partial class RuntimeScheduler : IAsyncDisposable
{
    /// <summary>
    /// Mutable struct: a copy keeps its own counters, so it must be updated in place (as a local or
    /// by ref) or Mark calls are lost.
    /// </summary>
    private struct DispatchTickState
    {
        private readonly long _startTimestamp;

        internal DispatchTickState(long tick, long startTimestamp)
        {
            Tick = tick;
            _startTimestamp = startTimestamp;
        }

        internal long Tick { get; }
        internal int DispatchedCount { get; private set; }
        internal int DeferredByCountLimit { get; private set; }
        internal int DeferredByBudget { get; private set; }
        internal int DeferredByQueueReject { get; private set; }
        /// <summary>
        /// Recomputed from the start timestamp on every read, so it keeps growing while the tick is
        /// processed.
        /// </summary>
        internal long ElapsedMilliseconds => GetElapsedMilliseconds(_startTimestamp);
        /// <summary>
        /// Sum of the three deferral reasons; for example 2 by count limit, 1 by budget and 0 by
        /// queue reject gives 3.
        /// </summary>
        internal int DeferredCount => DeferredByCountLimit + DeferredByBudget + DeferredByQueueReject;

        internal void MarkDispatched()
        {
            DispatchedCount++;
        }

        internal void MarkDeferredByCountLimit()
        {
            DeferredByCountLimit++;
        }

        internal void MarkDeferredByBudget()
        {
            DeferredByBudget++;
        }

        internal void MarkDeferredByQueueReject()
        {
            DeferredByQueueReject++;
        }
    }

    /// <summary>
    /// Wraps one periodic job with its shard, tick timing and its own cancellation source, plus a
    /// lazily built token linked to a caller's token.
    /// </summary>
    private sealed class ScheduledRuntimeJob
    {
        private readonly CancellationTokenSource _cancellationTokenSource = new();
        private readonly Lock _controlGate = new();
        private int _isCanceled;
        private CancellationTokenSource? _controlSource;
        private CancellationToken _controlOuter;
        private CancellationToken _controlToken;
        public RuntimeIsolationGateManager? IsolationGate;
        public LinkedListNode<ScheduledRuntimeJob>? IsolationWaiter;
        public int IsolationRetryQueued;

        public ScheduledRuntimeJob(RuntimePeriodicJob job, int tickMilliseconds, long currentTick, int shardCount)
        {
            Job = job;
            MetricKind = (int)job.Kind;
            ShardIndex = HashToShard(job.ShardKey, shardCount);
            // Rounds up to whole ticks with a floor of 1; DueMilliseconds 250 and tick 100 give
            // ceil(2.5) = 3, and 0 gives 1.
            IntervalTick = Math.Max(1, (int)Math.Ceiling((double)job.DueMilliseconds / tickMilliseconds));
            // A non-positive first-run offset falls back to one full interval; an offset of 50
            // with tick 100 rounds up to 1.
            int firstDelayTick = job.FirstRunOffsetMilliseconds <= 0 ? IntervalTick : Math.Max(1, (int)Math.Ceiling((double)job.FirstRunOffsetMilliseconds / tickMilliseconds));
            // With currentTick 10 and a first delay of 3, both DueTick and NextTick start at 13.
            DueTick = NextTick = currentTick + firstDelayTick;
        }

        public RuntimePeriodicJob Job { get; }
        public int MetricKind { get; }
        public int ShardIndex { get; }
        public int IntervalTick { get; }
        public long DueTick { get; set; }
        public long NextTick { get; set; }
        public CancellationToken CancellationToken => _cancellationTokenSource.Token;
        public bool IsCanceled => Volatile.Read(ref _isCanceled) == 1;

        /// <summary>
        /// Returns the job's own token once canceled; otherwise it reuses a cached linked source
        /// until a different outer token arrives, which disposes and replaces it. The lock keeps
        /// this from racing Cancel's disposal.
        /// </summary>
        public CancellationToken GetControlToken(CancellationToken outer)
        {
            using Lock.Scope _ = _controlGate.EnterScope();
            if (IsCanceled)
            {
                return CancellationToken;
            }

            if (_controlSource is null || _controlOuter != outer)
            {
                _controlSource?.Dispose();
                _controlSource = CancellationTokenSource.CreateLinkedTokenSource(outer, CancellationToken);
                _controlOuter = outer;
                _controlToken = _controlSource.Token;
            }

            return _controlToken;
        }

        public void Cancel()
        {
            CancelWithLogging(null);
        }

        public void CancelWithLogging(ILogger? logger)
        {
            // Exchange makes cancellation take effect once; every later call returns here.
            if (Interlocked.Exchange(ref _isCanceled, 1) != 0)
            {
                return;
            }

            // Withdraws the job from any isolation gate wait before its tokens are signalled.
            Volatile.Read(ref IsolationGate)?.CancelWait(this);
            try
            {
                // Cancel runs registered callbacks inline, so their exceptions land in the catch
                // below and go to the logger, or are dropped when it is null.
                _cancellationTokenSource.Cancel();
                using Lock.Scope _ = _controlGate.EnterScope();
                // After this, GetControlToken sees IsCanceled and hands out the job's own token
                // instead of building a new linked source.
                _controlSource?.Dispose();
                _controlSource = null;
            }
            catch (Exception exception)
            {
                logger?.LogError(exception, "运行时任务取消回调异常：任务[{JobName}] 编号[{JobId}]，已继续清理调度状态。", Job.Name, Job.Id);
            }
        }
    }

    private readonly record struct RuntimeCircuitDecision(
        bool IsAllowed,
        int RemainingMilliseconds,
        bool ShouldLog);

    private readonly record struct RuntimeCircuitFailure(
        int ConsecutiveFailures,
        int OpenMilliseconds,
        bool IsOpened);

    private readonly record struct RuntimeControlCommand(
        RuntimeCommandType Type,
        string JobId,
        RuntimePeriodicJob? Job,
        TaskCompletionSource<bool>? Applied = null)
    {
        public static RuntimeControlCommand CreateUpsert(RuntimePeriodicJob job)
        {
            return new RuntimeControlCommand(RuntimeCommandType.Upsert, job.Id, job);
        }

        /// <summary>
        /// Remove carries no job, only the id and an optional TaskCompletionSource; CreateUpsert
        /// never sets one.
        /// </summary>
        public static RuntimeControlCommand CreateRemove(string jobId, TaskCompletionSource<bool>? applied = null)
        {
            return new RuntimeControlCommand(RuntimeCommandType.Remove, jobId, null, applied);
        }
    }

    private readonly record struct RuntimeShardItem(
        ScheduledRuntimeJob ScheduledJob,
        long EnqueueTimestamp)
    {
        /// <summary>
        /// Copied when the item is created, so later changes to ScheduledJob.DueTick do not change
        /// it, while Job still reads through to the wrapper.
        /// </summary>
        public long DueTick { get; } = ScheduledJob.DueTick;
        public RuntimePeriodicJob Job => ScheduledJob.Job;
    }

    private sealed partial record RuntimeHeartbeatSnapshot(
        long DueCount,
        long DispatchedCount,
        long ExecuteSuccessCount,
        long DeferredByCountLimitCount,
        long DeferredByBudgetCount,
        long OverloadTickCount,
        long QueueEnqueueRejectCount,
        long QueueCoalescedCount,
        long CriticalQueueEnqueueRejectCount,
        long CriticalQueueFallbackSuccessCount,
        long CommandAppliedCount,
        long CommandCoalescedCount,
        long CommandOverflowCount,
        long CommandEnqueueRejectCount,
        long IsolationBusySkipCount,
        long CircuitSkipCount,
        long CircuitStateTrimCount,
        long TimeoutCount,
        long TimedOutStillRunningCount,
        long TimedOutCompletionErrorCount,
        long DispatchErrorCount,
        long ExecuteErrorCount,
        long SlowTickWindowCount,
        long SlowTickTotalCount,
        double QueueWaitAverageMilliseconds,
        long QueueWaitMaxMilliseconds,
        double DispatchLagAverageMilliseconds,
        int DispatchLagP50Milliseconds,
        int DispatchLagP95Milliseconds,
        int DispatchLagP99Milliseconds,
        int DispatchLagMaxMilliseconds,
        RuntimeJobMetricSnapshot First,
        RuntimeJobMetricSnapshot Second)
    {
        private string? _hotJobs;
    }
}
