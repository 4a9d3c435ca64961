/*
 * Collects the scheduler's heartbeat counters for one window and turns them into a snapshot each
 * time that window is closed. Callers record events through the Record methods, some with
 * Interlocked and some with plain arithmetic. They read live window values through the Window
 * properties and HasRisk, then call SnapshotAndReset, which zeroes each window counter, derives
 * dispatch-lag percentiles from a per-millisecond histogram, folds per-shard job metrics into
 * per-kind totals and picks the two highest-scoring kinds. The resulting snapshot is wrapped in a
 * Report with a timestamp and window length and published through LastReport.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace WELBEZO.Core.Runtime;

/// <summary>
/// Runtime 分片调度器。
/// </summary>
public sealed partial class RuntimeScheduler : IAsyncDisposable
{
    private readonly partial record struct RuntimeShardMetrics;

    /// <summary>
    /// Holds counters for one heartbeat window; apart from the lifetime slow-tick total, every
    /// counter here is cleared by SnapshotAndReset.
    /// </summary>
    private sealed class RuntimeHeartbeatMetrics
    {
        /// <summary>
        /// Number of job kinds; it must match the length of JobMetricNames, because
        /// CollectJobMetrics indexes that array by kind.
        /// </summary>
        private const int JobMetricKindCount = 5;

        /// <summary>
        /// Upper bound of the histogram in milliseconds; lags above it still count toward total,
        /// max and average but land in no bucket.
        /// </summary>
        private readonly int _dispatchLagHistogramMaxMilliseconds;
        /// <summary>
        /// One bucket per whole millisecond from 0 to the bound inclusive, hence length bound + 1.
        /// </summary>
        private readonly int[] _dispatchLagHistogram;
        /// <summary>
        /// Flat array of per-shard, per-kind job metrics; CollectJobMetrics reads entry i as kind i
        /// % JobMetricKindCount, so kind k of every shard sits at k, k + 5, k + 10 and so on.
        /// </summary>
        private readonly RuntimeJobMetric[] _jobMetrics;

        /// <summary>
        /// Window counters start here; SnapshotAndReset zeroes them all except _slowTickTotalCount,
        /// which keeps growing for the lifetime of the instance.
        /// </summary>
        private long _dueCount;
        private long _dispatchedCount;
        private long _deferredByCountLimitCount;
        private long _deferredByBudgetCount;
        private long _overloadTickCount;
        private long _queueEnqueueRejectCount;
        private long _queueCoalescedCount;
        private long _criticalQueueEnqueueRejectCount;
        private long _criticalQueueFallbackSuccessCount;
        private long _commandAppliedCount;
        private long _commandCoalescedCount;
        private long _commandOverflowCount;
        private long _commandEnqueueRejectCount;
        private long _isolationBusySkipCount;
        private long _circuitSkipCount;
        private long _circuitStateTrimCount;
        private long _timeoutCount;
        private long _timedOutStillRunningCount;
        private long _timedOutCompletionErrorCount;
        private long _dispatchErrorCount;
        private long _executeErrorCount;
        private long _slowTickWindowCount;
        private long _slowTickTotalCount;
        /// <summary>
        /// Sum and maximum of clamped dispatch lags in the window; the average is derived from the
        /// sum and _dispatchedCount at snapshot time.
        /// </summary>
        private long _dispatchLagTotalMilliseconds;
        private long _dispatchLagMaxMilliseconds;
        /// <summary>
        /// Last published report, written with Volatile.Write only after the snapshot is fully
        /// built, so readers through LastReport get either the previous or the new complete report.
        /// </summary>
        private Report? _lastReport;

        public Report? LastReport => Volatile.Read(in _lastReport);
        /// <summary>
        /// Stopwatch timestamp of the current window's start, used for the Report's Milliseconds
        /// and moved forward on each snapshot.
        /// </summary>
        private long _windowStarted = Stopwatch.GetTimestamp();

        /// <summary>
        /// shardCount sizes the job-metric array; a histogram bound below
        /// WheelRestartDelayMilliseconds is raised to that value.
        /// </summary>
        public RuntimeHeartbeatMetrics(int dispatchLagHistogramMaxMilliseconds, int shardCount)
        {
            this._dispatchLagHistogramMaxMilliseconds = Math.Max(WheelRestartDelayMilliseconds,
                                                                 dispatchLagHistogramMaxMilliseconds);
            this._dispatchLagHistogram = new int[this._dispatchLagHistogramMaxMilliseconds + 1];
            // Each slot gets an entry up front, so the Record methods can index without null
            // checks.
            this._jobMetrics = new RuntimeJobMetric[JobMetricKindCount * shardCount];
            for (var i = 0; i < this._jobMetrics.Length; ++i)
            {
                this._jobMetrics[i] = new RuntimeJobMetric();
            }
        }

        /// <summary>
        /// Adds the number of entries found due in a tick.
        /// </summary>
        public void RecordDue(int dueCount) => this._dueCount += dueCount;

        /// <summary>
        /// Records one dispatch with its lag; negative lags are clamped to 0, so a lag of -3 counts
        /// as 0 ms in total, max and bucket 0.
        /// </summary>
        public void RecordDispatched(int dispatchLagMilliseconds)
        {
            this._dispatchedCount++;
            var dispatchLag = Math.Max(0, dispatchLagMilliseconds);
            this._dispatchLagTotalMilliseconds += dispatchLag;
            this._dispatchLagMaxMilliseconds = Math.Max(this._dispatchLagMaxMilliseconds, dispatchLag);
            // Lags beyond the bound stay out of the histogram; percentiles that fall among them
            // come out as bound + 1 in SnapshotAndReset.
            if (dispatchLag > this._dispatchLagHistogramMaxMilliseconds)
            {
                return;
            }

            this._dispatchLagHistogram[dispatchLag]++;
        }

        public void RecordDeferred(int deferredByCountLimit, int deferredByBudget)
        {
            this._deferredByCountLimitCount += deferredByCountLimit;
            this._deferredByBudgetCount += deferredByBudget;
        }

        public void RecordOverloadTick() => this._overloadTickCount++;

        /// <summary>
        /// Every reject counts toward the overall total, and critical ones are counted again in
        /// their own counter, so the overall total already includes them.
        /// </summary>
        public void RecordQueueEnqueueReject(bool isCritical)
        {
            Interlocked.Increment(ref this._queueEnqueueRejectCount);
            if (isCritical)
            {
                Interlocked.Increment(ref this._criticalQueueEnqueueRejectCount);
            }
        }

        public void RecordQueueCoalesced() => Interlocked.Increment(ref this._queueCoalescedCount);

        public void RecordCriticalQueueFallbackSuccess() => Interlocked.Increment(ref this._criticalQueueFallbackSuccessCount);

        public void RecordCommandApplied(int count) => this._commandAppliedCount += count;

        public void RecordCommandCoalesced() => Interlocked.Increment(ref this._commandCoalescedCount);

        public void RecordCommandOverflow() => Interlocked.Increment(ref this._commandOverflowCount);

        public void RecordCommandEnqueueReject() => Interlocked.Increment(ref this._commandEnqueueRejectCount);

        public void RecordIsolationBusySkip() => Interlocked.Increment(ref this._isolationBusySkipCount);

        public void RecordCircuitSkip() => Interlocked.Increment(ref this._circuitSkipCount);

        /// <summary>
        /// Zero or negative counts are ignored, so the trim total never decreases.
        /// </summary>
        public void RecordCircuitStateTrim(int count)
        {
            if (count > 0) Interlocked.Add(ref this._circuitStateTrimCount, count);
        }

        public void RecordTimeout() => Interlocked.Increment(ref this._timeoutCount);

        public void RecordTimedOutStillRunning() => Interlocked.Increment(ref this._timedOutStillRunningCount);

        public void RecordTimedOutCompletionError() => Interlocked.Increment(ref this._timedOutCompletionErrorCount);

        public void RecordDispatchError() => this._dispatchErrorCount++;

        public void RecordExecuteError() => Interlocked.Increment(ref this._executeErrorCount);

        /// <summary>
        /// Lifetime count of slow ticks, never reset.
        /// </summary>
        public long SlowTickCount => Volatile.Read(in this._slowTickTotalCount);
        /// <summary>
        /// The Window properties read the current window's counters, so after SnapshotAndReset they
        /// start again from 0.
        /// </summary>
        public long WindowSlowTickCount => Volatile.Read(in this._slowTickWindowCount);
        public long WindowOverloadTickCount => Volatile.Read(in this._overloadTickCount);
        public long WindowQueueEnqueueRejectCount => Volatile.Read(in this._queueEnqueueRejectCount);
        public long WindowCommandEnqueueRejectCount => Volatile.Read(in this._commandEnqueueRejectCount);
        public long WindowIsolationBusySkipCount => Volatile.Read(in this._isolationBusySkipCount);
        public long WindowCircuitSkipCount => Volatile.Read(in this._circuitSkipCount);
        public long WindowTimeoutCount => Volatile.Read(in this._timeoutCount);
        public long WindowDispatchErrorCount => Volatile.Read(in this._dispatchErrorCount);
        public long WindowExecuteErrorCount => Volatile.Read(in this._executeErrorCount);

        /// <summary>
        /// True when any risk counter in the current window is nonzero; due, dispatched, coalesced,
        /// command-applied, fallback-success and trim counts are not considered.
        /// </summary>
        public bool HasRisk()
        {
            return Volatile.Read(in this._deferredByCountLimitCount) > 0
                   || Volatile.Read(in this._deferredByBudgetCount) > 0
                   || Volatile.Read(in this._overloadTickCount) > 0
                   || Volatile.Read(in this._queueEnqueueRejectCount) > 0
                   || Volatile.Read(in this._criticalQueueEnqueueRejectCount) > 0
                   || Volatile.Read(in this._commandOverflowCount) > 0
                   || Volatile.Read(in this._commandEnqueueRejectCount) > 0
                   || Volatile.Read(in this._isolationBusySkipCount) > 0
                   || Volatile.Read(in this._circuitSkipCount) > 0
                   || Volatile.Read(in this._timeoutCount) > 0
                   || Volatile.Read(in this._timedOutStillRunningCount) > 0
                   || Volatile.Read(in this._timedOutCompletionErrorCount) > 0
                   || Volatile.Read(in this._dispatchErrorCount) > 0
                   || Volatile.Read(in this._executeErrorCount) > 0
                   || Volatile.Read(in this._slowTickWindowCount) > 0;
        }

        /// <summary>
        /// A tick counts as slow only when it runs strictly longer than the threshold, which is
        /// floored at 1 ms: with a threshold of 0, a 1 ms tick is normal and a 2 ms tick is slow.
        /// </summary>
        public void RecordTickElapsed(int elapsedMilliseconds,
                                      int slowThresholdMilliseconds)
        {
            if (elapsedMilliseconds <= Math.Max(1, slowThresholdMilliseconds))
            {
                return;
            }

            this._slowTickWindowCount++;
            // The window and lifetime slow-tick counts always advance together.
            this._slowTickTotalCount++;
        }

        /// <summary>
        /// kind is used directly as the flat index into _jobMetrics, so callers pass the combined
        /// shard-and-kind slot rather than just 0 to 4; negative waits are clamped to 0.
        /// </summary>
        public void RecordQueueWait(int kind,
                                    int queueWaitMilliseconds)
        {
            this._jobMetrics[kind].RecordQueueWait(Math.Max(0, queueWaitMilliseconds));
        }

        /// <summary>
        /// Success, timeout and error pass the elapsed time through unchanged and follow the same
        /// flat-index rule as RecordQueueWait.
        /// </summary>
        public void RecordJobSuccess(int kind,
                                     int elapsedMilliseconds)
        {
            this._jobMetrics[kind].RecordSuccess(elapsedMilliseconds);
        }

        public void RecordJobTimeout(int kind,
                                     int elapsedMilliseconds)
        {
            this._jobMetrics[kind].RecordTimeout(elapsedMilliseconds);
        }

        public void RecordJobError(int kind,
                                   int elapsedMilliseconds)
        {
            this._jobMetrics[kind].RecordError(elapsedMilliseconds);
        }

        /// <summary>
        /// Closes the window: reads and zeroes every window counter, turns the histogram into
        /// percentiles, collects job metrics, publishes a Report and starts the next window.
        /// </summary>
        public RuntimeHeartbeatSnapshot SnapshotAndReset()
        {
            // Counters are swapped to zero with Interlocked.Exchange, except _dispatchedCount and
            // the lag sum and max, which are read and then cleared in two steps.
            var dueCount = Interlocked.Exchange(ref this._dueCount, 0);
            var dispatchedCount = this._dispatchedCount;
            this._dispatchedCount = 0;
            var deferredByCountLimit = Interlocked.Exchange(ref this._deferredByCountLimitCount, 0);
            var deferredByBudget = Interlocked.Exchange(ref this._deferredByBudgetCount, 0);
            var overloadTicks = Interlocked.Exchange(ref this._overloadTickCount, 0);
            var queueEnqueueRejectCount = Interlocked.Exchange(ref this._queueEnqueueRejectCount, 0);
            var queueCoalescedCount = Interlocked.Exchange(ref this._queueCoalescedCount, 0);
            var criticalQueueEnqueueRejectCount = Interlocked.Exchange(ref this._criticalQueueEnqueueRejectCount, 0);
            var criticalQueueFallbackSuccessCount =
                Interlocked.Exchange(ref this._criticalQueueFallbackSuccessCount, 0);
            var commandApplied = Interlocked.Exchange(ref this._commandAppliedCount, 0);
            var commandCoalescedCount = Interlocked.Exchange(ref this._commandCoalescedCount, 0);
            var commandOverflow = Interlocked.Exchange(ref this._commandOverflowCount, 0);
            var commandEnqueueRejectCount = Interlocked.Exchange(ref this._commandEnqueueRejectCount, 0);
            var isolationBusySkips = Interlocked.Exchange(ref this._isolationBusySkipCount, 0);
            var circuitSkips = Interlocked.Exchange(ref this._circuitSkipCount, 0);
            var circuitStateTrims = Interlocked.Exchange(ref this._circuitStateTrimCount, 0);
            var timeouts = Interlocked.Exchange(ref this._timeoutCount, 0);
            var timedOutStillRunningCount =
                Interlocked.Exchange(ref this._timedOutStillRunningCount, 0);
            var timedOutCompletionErrorCount =
                Interlocked.Exchange(ref this._timedOutCompletionErrorCount, 0);
            var dispatchErrors = Interlocked.Exchange(ref this._dispatchErrorCount, 0);
            var executeErrors = Interlocked.Exchange(ref this._executeErrorCount, 0);
            var slowTicks = Interlocked.Exchange(ref this._slowTickWindowCount, 0);
            // The lifetime total is only read, not exchanged.
            var slowTickTotal = Volatile.Read(in this._slowTickTotalCount);
            var dispatchLagTotal = this._dispatchLagTotalMilliseconds;
            this._dispatchLagTotalMilliseconds = 0;
            var dispatchLagMax = this._dispatchLagMaxMilliseconds;
            this._dispatchLagMaxMilliseconds = 0;
            // With no dispatches the average is 0 instead of a division by zero.
            var dispatchLagAvg =
                dispatchedCount == 0
                    ? 0D
                    : dispatchLagTotal / (double)dispatchedCount;
            // Sentinel meaning not found within the histogram; it also stays as the reported value
            // when a percentile falls among lags above the bound.
            var histogramInvalidValue = this._dispatchLagHistogramMaxMilliseconds + 1;
            // Percentile targets are ranks: with 10 dispatches, P50 needs 5, while P95 needs
            // ceil(9.5) = 10 and P99 needs ceil(9.9) = 10 dispatches at or below the lag.
            var dispatchLagP50Target = (long)Math.Ceiling(dispatchedCount * 0.50D);
            var dispatchLagP95Target = (long)Math.Ceiling(dispatchedCount * 0.95D);
            var dispatchLagP99Target = (long)Math.Ceiling(dispatchedCount * 0.99D);
            // Zero dispatches give target 0, and the percentile is reported as 0 rather than the
            // sentinel.
            var dispatchLagP50 = dispatchLagP50Target == 0 ? 0 : histogramInvalidValue;
            var dispatchLagP95 = dispatchLagP95Target == 0 ? 0 : histogramInvalidValue;
            var dispatchLagP99 = dispatchLagP99Target == 0 ? 0 : histogramInvalidValue;
            long cumulative = 0;
            // The loop visits every bucket even after all three percentiles are found, because it
            // also clears each bucket for the next window.
            for (var lag = 0; lag < this._dispatchLagHistogram.Length; ++lag)
            {
                var count = this._dispatchLagHistogram[lag];
                this._dispatchLagHistogram[lag] = 0;
                if (count <= 0)
                {
                    continue;
                }

                // Example with bound 1000: nine dispatches at 3 ms and one at 2000 ms give
                // cumulative 9 at bucket 3, so P50 (target 5) is 3, while P95 and P99 (target 10)
                // are never reached and stay 1001.
                cumulative += count;
                // Each percentile takes the first lag whose cumulative count reaches its target
                // and is not overwritten afterwards.
                if (dispatchLagP50 == histogramInvalidValue && cumulative >= dispatchLagP50Target)
                {
                    dispatchLagP50 = lag;
                }

                if (dispatchLagP95 == histogramInvalidValue && cumulative >= dispatchLagP95Target)
                {
                    dispatchLagP95 = lag;
                }

                if (dispatchLagP99 == histogramInvalidValue && cumulative >= dispatchLagP99Target)
                {
                    dispatchLagP99 = lag;
                }
            }

            // Collecting job metrics also resets every shard's job counters.
            var (risk, pressure, jobSuccess, jobQueueCount, jobQueueTotal, jobQueueMax) =
                this.CollectJobMetrics();
            // The overall queue-wait average spans all kinds and shards, and the lag maximum is
            // narrowed to int, capped at int.MaxValue.
            var snapshot = new RuntimeHeartbeatSnapshot(dueCount,
                                                        dispatchedCount,
                                                        jobSuccess,
                                                        deferredByCountLimit,
                                                        deferredByBudget,
                                                        overloadTicks,
                                                        queueEnqueueRejectCount,
                                                        queueCoalescedCount,
                                                        criticalQueueEnqueueRejectCount,
                                                        criticalQueueFallbackSuccessCount,
                                                        commandApplied,
                                                        commandCoalescedCount,
                                                        commandOverflow,
                                                        commandEnqueueRejectCount,
                                                        isolationBusySkips,
                                                        circuitSkips,
                                                        circuitStateTrims,
                                                        timeouts,
                                                        timedOutStillRunningCount,
                                                        timedOutCompletionErrorCount,
                                                        dispatchErrors,
                                                        executeErrors,
                                                        slowTicks,
                                                        slowTickTotal,
                                                        jobQueueCount == 0
                                                            ? 0D
                                                            : jobQueueTotal / (double)jobQueueCount,
                                                        jobQueueMax,
                                                        dispatchLagAvg,
                                                        dispatchLagP50,
                                                        dispatchLagP95,
                                                        dispatchLagP99,
                                                        dispatchLagMax >= int.MaxValue
                                                            ? int.MaxValue
                                                            : (int)dispatchLagMax,
                                                        risk,
                                                        pressure);
            // One timestamp both ends this window's measured length and starts the next, so no
            // time falls between windows.
            var nowTimestamp = Stopwatch.GetTimestamp();
            Volatile.Write(ref this._lastReport,
                           new Report(snapshot,
                                      DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                                      Stopwatch.GetElapsedTime(this._windowStarted,
                                                               nowTimestamp).TotalMilliseconds));
            // Moved forward only after the report is written, so the report's length runs from the
            // previous snapshot, or from construction, to now.
            this._windowStarted = nowTimestamp;
            return snapshot;
        }

        /// <summary>
        /// Sums each kind across shards and ranks kinds by Score: Risk is the highest-scoring kind
        /// with data and Pressure the second highest; either stays default when fewer kinds have
        /// data.
        /// </summary>
        private (RuntimeJobMetricSnapshot Risk,
                 RuntimeJobMetricSnapshot Pressure,
                 long TotalSuccess,
                 long QueueCount,
                 long QueueTotal,
                 long QueueMax) CollectJobMetrics()
        {
            long totalSuccess = 0;
            long queueCount = 0;
            long queueTotal = 0;
            long queueMax = 0;
            var risk = default(RuntimeJobMetricSnapshot);
            var pressure = default(RuntimeJobMetricSnapshot);
            for (var kind = 0; kind < JobMetricKindCount; ++kind)
            {
                // Seeding with the kind's name matters because Add keeps the left operand's name.
                var kindSnapshot = new RuntimeJobMetricSnapshot(JobMetricNames[kind],
                                                                0,
                                                                0,
                                                                0,
                                                                0,
                                                                0,
                                                                0,
                                                                0,
                                                                0);
                for (var i = kind; i < this._jobMetrics.Length; i += JobMetricKindCount)
                {
                    // Each shard's entry is snapshotted and reset as it is added.
                    kindSnapshot = kindSnapshot.Add(this._jobMetrics[i].SnapshotAndReset(JobMetricNames[kind]));
                }

                // Totals include every kind, even those left out of the ranking below.
                totalSuccess += kindSnapshot.Success;
                queueCount += kindSnapshot.QueueCount;
                queueTotal += kindSnapshot.QueueTotal;
                queueMax = Math.Max(queueMax, kindSnapshot.QueueMax);
                // Kinds with no executions and no queue waits take no part in ranking.
                if (!kindSnapshot.HasValue)
                {
                    continue;
                }

                // A new leader pushes the old leader down to Pressure; with equal scores the
                // earlier kind keeps its place, since only a strictly greater score moves it.
                if (!risk.HasValue || kindSnapshot.Score > risk.Score)
                {
                    pressure = risk;
                    risk = kindSnapshot;
                }
                else if (!pressure.HasValue || kindSnapshot.Score > pressure.Score)
                {
                    pressure = kindSnapshot;
                }
            }

            return (risk, pressure, totalSuccess, queueCount, queueTotal, queueMax);
        }

        /// <summary>
        /// Display names for kinds 0 to 4, in index order.
        /// </summary>
        private static readonly string[] JobMetricNames = ["其它", "请求", "响应", "流程", "交通"];

        /// <summary>
        /// AtUnixMs is the wall-clock time of the snapshot; Milliseconds is the Stopwatch-measured
        /// window length.
        /// </summary>
        public sealed record Report(RuntimeHeartbeatSnapshot Snapshot,
                                    long AtUnixMs,
                                    double Milliseconds);
    }

    private readonly partial record struct RuntimeJobMetricSnapshot(string Name,
                                                                    long Success,
                                                                    long Timeout,
                                                                    long Error,
                                                                    long QueueCount,
                                                                    long QueueMax,
                                                                    long QueueTotal,
                                                                    long ExecuteMax,
                                                                    long ExecuteTotal)
    {
        /// <summary>
        /// Every finished execution, whether success, timeout or error, counts toward the execution
        /// average.
        /// </summary>
        private long ExecuteCount => this.Success + this.Timeout + this.Error;
        private double ExecuteAvg => this.ExecuteCount == 0 ? 0D : this.ExecuteTotal / (double)this.ExecuteCount;

        /// <summary>
        /// Counts and totals are summed and maxima combined with Math.Max; the name comes from this
        /// instance, not from value.
        /// </summary>
        internal RuntimeJobMetricSnapshot Add(RuntimeJobMetricSnapshot value)
        {
            return new RuntimeJobMetricSnapshot(this.Name,
                                                this.Success + value.Success,
                                                this.Timeout + value.Timeout,
                                                this.Error + value.Error,
                                                this.QueueCount + value.QueueCount,
                                                Math.Max(this.QueueMax, value.QueueMax),
                                                this.QueueTotal + value.QueueTotal,
                                                Math.Max(this.ExecuteMax, value.ExecuteMax),
                                                this.ExecuteTotal + value.ExecuteTotal);
        }

        /// <summary>
        /// The default value has all zeros and so reports false; CollectJobMetrics relies on this
        /// to recognise an unset Risk or Pressure.
        /// </summary>
        public bool HasValue => this.ExecuteCount > 0 || this.QueueCount > 0;
        private double QueueAvg => this.QueueCount == 0 ? 0D : this.QueueTotal / (double)this.QueueCount;

        /// <summary>
        /// Each timeout or error weighs 100,000: a kind with one timeout and a 5 ms max scores
        /// 100,005, outranking one with no failures, a 20,000 ms execution max and a 500 ms queue
        /// max, which scores 20,500.
        /// </summary>
        public double Score => this.Timeout * 100_000D + this.Error * 100_000D + this.ExecuteMax + this.QueueMax;

        /// <summary>
        /// One-line summary with counts, then queue and execution average and max in milliseconds,
        /// with averages rounded to at most two decimals.
        /// </summary>
        public string ToText()
        {
            return $"{this.Name}[成功:{this.Success}," +
                   $"超时:{this.Timeout},异常:{this.Error}," +
                   $"排队均:{this.QueueAvg:0.##}/max:{this.QueueMax}ms," +
                   $"执行均:{this.ExecuteAvg:0.##}/max:{this.ExecuteMax}ms]";
        }
    }
}
