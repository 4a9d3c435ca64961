/*
 * Runs one shard's worker loop and job execution. Items go into one of two channels, a critical
 * one and a normal one, through TryWriteQueue, which also bumps _queueLength and releases one
 * _queueSignal permit. A worker waits on that permit, reads by priority, lowers the count, and
 * then runs the job under an isolation lease and the circuit registry, with a timeout and
 * cancellation. If a job outlives its timeout or cancellation, its lease and token source pass to
 * a continuation, tracked in _deferredExecutionByKey. Every path ends by removing the job from
 * _pendingJobs. StopAsync cancels the workers' token, waits for the workers and clears the queues.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace WELBEZO.Core.Runtime;

public sealed partial class RuntimeScheduler : IAsyncDisposable
{
    private sealed partial class RuntimeShard : IDisposable
    {
        /// <summary>
        /// Records a job whose isolation key stays held after a timeout or cancellation, keyed by
        /// isolation key. The lease lets CompleteExecution remove only the entry that belongs to
        /// the run being released.
        /// </summary>
        private sealed class DeferredExecutionState(
            long startTimestamp,
            long isolationLease,
            int overdueMilliseconds,
            string jobId,
            string jobName)
        {
            /// <summary>
            /// Holds 0 until the first MarkOverdueHandled call swaps it to 1.
            /// </summary>
            private int _isOverdueHandled;

            internal long StartTimestamp { get; } = startTimestamp;
            internal long IsolationLease { get; } = isolationLease;
            internal int OverdueMilliseconds { get; } = overdueMilliseconds;
            internal string JobId { get; } = jobId;
            internal string JobName { get; } = jobName;

            /// <summary>
            /// Interlocked.Exchange returns the old value, so only the first caller on a given
            /// state gets true and every later call gets false.
            /// </summary>
            internal bool MarkOverdueHandled()
            {
                return Interlocked.Exchange(ref _isOverdueHandled, 1) == 0;
            }
        }

        private void TryLogWorkerRecover(Exception ex)
        {
            // The worker only logs when TryEnterWindow accepts the shared timestamp for the
            // overload window. Otherwise the exception is dropped and recovery goes on without a
            // log line.
            if (!TryEnterWindow(ref _nextWorkerRecoverLogTimestamp, OverloadLogWindowTimestamp))
            {
                return;
            }

            _logger.LogError(ex, "运行时分片工作线程异常，已触发自动恢复：分片[{Shard}]。", _shardId);
        }

        /// <summary>
        /// The 10 ms pause keeps a worker that keeps failing from spinning in a tight loop. A
        /// cancel ends the pause quietly, and the worker loop's condition then exits.
        /// </summary>
        private static async Task DelayWorkerRecoverAsync(CancellationToken cancellationToken)
        {
            try
            {
                await Task.Delay(10, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // 关闭或取消过程中不再继续等待。
            }
        }

        /// <summary>
        /// Trimming is throttled by its own timestamp and interval. ExecuteAsync calls this for
        /// every dequeued item, so the interval, not the call rate, sets how often the registry is
        /// scanned.
        /// </summary>
        private void TryTrimCircuitStates()
        {
            if (!TryEnterWindow(ref _nextCircuitTrimTimestamp, _circuitTrimIntervalTimestamp))
            {
                return;
            }

            var removedCount = _circuitRegistry.TrimIdle(
                Stopwatch.GetTimestamp(),
                _circuitIdleDurationTimestamp,
                _circuitTrimBatchSize,
                _circuitTrimScanLimit);
            // The trim metric is recorded only when at least one idle circuit state was actually
            // removed.
            if (removedCount > 0)
            {
                _metrics.RecordCircuitStateTrim(removedCount);
            }
        }

        private async Task RunWorkerAsync(CancellationToken cancellationToken)
        {
            // Counts critical items read back to back, capped at 16. Once it reaches 16, the next
            // read tries the normal channel first. Example: after 16 critical reads, a normal item
            // is taken and the count resets to 0. If the normal channel is empty, a critical item
            // is read and the count stays at 16.
            var criticalReads = 0;
            while (!cancellationToken.IsCancellationRequested)
            {
                RuntimeShardItem item;
                try
                {
                    item = await ReadNextItemAsync(cancellationToken, criticalReads >= 16)
                        .ConfigureAwait(false);
                    criticalReads = item.Job.IsCritical
                        ? Math.Min(criticalReads + 1, 16)
                        : 0;
                }
                catch (ChannelClosedException)
                {
                    // ReadNextItemAsync throws this once both channels are completed, which ends
                    // the worker normally.
                    break;
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // No item was taken, so _queueLength is left alone. The worker logs, pauses
                    // and tries to read again.
                    await RecoverWorkerAsync(ex, cancellationToken).ConfigureAwait(false);
                    continue;
                }

                // The count drops as soon as an item leaves a channel, before it runs, so
                // _queueLength counts only waiting items.
                FinalizeDequeuedItem();
                try
                {
                    await ExecuteAsync(item, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Any cancellation that escapes ExecuteAsync still clears the pending entry
                    // before the worker stops.
                    CompletePending(item.Job.Id);
                    break;
                }
                catch (Exception ex)
                {
                    // After another escaped fault, the pending entry is cleared and the worker
                    // pauses, then moves on to the next item.
                    CompletePending(item.Job.Id);
                    await RecoverWorkerAsync(ex, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        private bool TryWriteQueue(
            ChannelWriter<RuntimeShardItem> writer,
            RuntimeShardItem item)
        {
            // The count is raised before the write, so a reader that picks up the item at once
            // never sees a count behind the channel. A failed write (channel full or completed)
            // rolls the count back.
            Interlocked.Increment(ref _queueLength);
            if (!writer.TryWrite(item))
            {
                Interlocked.Decrement(ref _queueLength);
                return false;
            }

            // Exactly one permit is released per accepted item, matching one WaitAsync per read
            // attempt.
            _queueSignal.Release();

            return true;
        }

        private void FinalizeDequeuedItem()
        {
            // If the decrement falls below zero, the count is reset to 0.
            if (Interlocked.Decrement(ref _queueLength) < 0)
            {
                Interlocked.Exchange(ref _queueLength, 0);
            }
        }

        private async ValueTask<RuntimeShardItem> ReadNextItemAsync(
            CancellationToken cancellationToken,
            bool preferNormal)
        {
            // Each pass uses up one permit and then tries the channels in priority order: normal
            // first only when fairness is asked for, otherwise critical before normal. A permit
            // that finds no item loops back to wait again until both channels report completion.
            do
            {
                await _queueSignal.WaitAsync(cancellationToken).ConfigureAwait(false);
                if (preferNormal && _normalChannel.Reader.TryRead(out var fairNormalItem))
                {
                    return fairNormalItem;
                }

                if (_criticalChannel.Reader.TryRead(out var criticalItem))
                {
                    return criticalItem;
                }

                if (_normalChannel.Reader.TryRead(out var normalItem))
                {
                    return normalItem;
                }
            } while (!_criticalChannel.Reader.Completion.IsCompleted ||
                     !_normalChannel.Reader.Completion.IsCompleted);

            throw new ChannelClosedException();
        }

        /// <summary>
        /// Pools the async state machine boxes, so each ValueTask-returning execution allocates
        /// less.
        /// </summary>
        [AsyncMethodBuilder(typeof(PoolingAsyncValueTaskMethodBuilder))]
        private async ValueTask ExecuteAsync(RuntimeShardItem item, CancellationToken cancellationToken)
        {
            var queueWaitMilliseconds = GetElapsedMilliseconds(item.EnqueueTimestamp);
            // The metric key is _shardId * 5 + MetricKind. For example, shard 2 with kind 3 gives
            // 12 + 3 = 15, and keys from different shards stay apart while MetricKind is below 5.
            _metrics.RecordQueueWait(_shardId * 5 + item.ScheduledJob.MetricKind, queueWaitMilliseconds);
            TryTrimCircuitStates();

            // The job was cancelled before it started. No lease has been taken yet, so only the
            // pending entry is removed.
            if (item.ScheduledJob.IsCanceled)
            {
                CompletePending(item.Job.Id);
                return;
            }

            // A blank isolation key falls back to the job id, so such a job is serialized only
            // against its own runs.
            var isolationKey = string.IsNullOrWhiteSpace(item.Job.IsolationKey)
                ? item.Job.Id
                : item.Job.IsolationKey;
            var jobId = item.Job.Id;
            var jobName = item.Job.Name;
            // A timeout of zero or below becomes 1 ms (0 or -5 both give 1), so the wait below
            // always gets a positive limit.
            var timeoutMilliseconds = item.Job.TimeoutMilliseconds <= 0
                ? 1
                : item.Job.TimeoutMilliseconds;
            var executeStartTimestamp = Stopwatch.GetTimestamp();
            if (!_isolationGateManager.TryEnter(
                    isolationKey,
                    item.ScheduledJob,
                    out var isolationLease))
            {
                // The key is busy and no lease was issued, so the gate is not exited. The item
                // goes to the _retryIsolation callback instead of running.
                _metrics.RecordIsolationBusySkip();
                CompletePending(jobId);
                _retryIsolation(item);
                return;
            }

            // The circuit check comes after the lease is taken, so a rejected job has to go
            // through CompleteExecution to release the lease.
            var circuitDecision = _circuitRegistry.TryAllow(
                jobId,
                Stopwatch.GetTimestamp());
            if (!circuitDecision.IsAllowed)
            {
                _metrics.RecordCircuitSkip();
                if (circuitDecision.ShouldLog)
                {
                    // Under a debugger the skip is logged at Debug, otherwise at Warning. The
                    // registry's ShouldLog decides whether to log at all.
                    _logger.Log(Debugger.IsAttached ? LogLevel.Debug : LogLevel.Warning,
                        "运行时任务被熔断跳过：分片[{Shard}] 任务[{JobName}] 编号[{JobId}] 隔离键[{IsolationKey}] 剩余冷却[{Remaining}ms]。",
                        _shardId,
                        jobName,
                        jobId,
                        isolationKey,
                        circuitDecision.RemainingMilliseconds);
                }

                CompleteExecution(isolationKey, isolationLease, jobId);
                return;
            }

            // Stays true unless a deferred continuation takes over releasing the lease and
            // disposing the token source. The finally block reads it.
            var releaseImmediately = true;
            // The control token comes from the scheduled job and the worker's token. Its
            // cancellation stops the wait below, but the job itself only sees executionToken.
            var controlToken = item.ScheduledJob.GetControlToken(cancellationToken);
            CancellationTokenSource? linkedTokenSource = null;
            Task? executeTask = null;
            try
            {
                controlToken.ThrowIfCancellationRequested();
                // This source is not linked to any other token. It is cancelled only through
                // CancelExecutionAsync, on a timeout or a control cancellation.
                linkedTokenSource = new CancellationTokenSource();
                var executionToken = linkedTokenSource.Token;
                // StartNew runs the job on the thread pool, so synchronous work before the job's
                // first await does not hold up this worker. Unwrap gives back the job's own task.
                // The checks inside run again because the start can be delayed.
                executeTask = Task.Factory.StartNew(
                        () =>
                        {
                            controlToken.ThrowIfCancellationRequested();
                            if (item.ScheduledJob.IsCanceled)
                            {
                                throw new OperationCanceledException(executionToken);
                            }
                            return item.Job.ExecuteAsync(executionToken);
                        },
                        executionToken,
                        TaskCreationOptions.PreferFairness | TaskCreationOptions.DenyChildAttach,
                        TaskScheduler.Default)
                   .Unwrap();
                // With a debugger attached the wait has no limit, so stepping through a job does
                // not trip the timeout.
                var waitTimeout = Debugger.IsAttached
                    ? Timeout.InfiniteTimeSpan
                    : TimeSpan.FromMilliseconds(timeoutMilliseconds);
                try
                {
                    // WaitAsync throws TimeoutException when the limit passes, or
                    // OperationCanceledException when controlToken fires. In both cases the job
                    // task itself keeps running.
                    await executeTask.WaitAsync(waitTimeout, controlToken).ConfigureAwait(false);
                }
                catch (TimeoutException waitTimeoutException) when (Debugger.IsAttached &&
                                               !ReferenceEquals(executeTask.Exception?.InnerException,
                                                   waitTimeoutException))
                {
                    // Covers a debugger that was attached after the limit was chosen: the timeout
                    // is dropped and the wait goes on without a limit. The ReferenceEquals filter
                    // leaves out a TimeoutException thrown by the job itself.
                    await executeTask.WaitAsync(controlToken).ConfigureAwait(false);
                }
                // Success is recorded only when the job finished within the wait. The half-open
                // threshold decides how many successes close a half-open circuit.
                _circuitRegistry.RecordSuccess(
                    jobId,
                    _circuitHalfOpenSuccessThreshold,
                    Stopwatch.GetTimestamp());
                _metrics.RecordJobSuccess(
                    _shardId * 5 + item.ScheduledJob.MetricKind,
                    GetElapsedMilliseconds(executeStartTimestamp));
            }
            catch (TimeoutException timeoutException) when (executeTask != null &&
                                           linkedTokenSource != null &&
                                           !ReferenceEquals(executeTask.Exception?.InnerException,
                                               timeoutException))
            {
                // Reached only when the wait timed out. A TimeoutException thrown by the job
                // itself is its task's inner exception, so it falls through to the general catch
                // and counts as an error.
                HandleExecutionTimeout(
                    executeTask,
                    linkedTokenSource,
                    isolationKey,
                    isolationLease,
                    jobId,
                    jobName,
                    item.ScheduledJob.MetricKind,
                    timeoutMilliseconds,
                    GetElapsedMilliseconds(executeStartTimestamp),
                    ref releaseImmediately,
                    ref linkedTokenSource);
            }
            catch (OperationCanceledException) when (executeTask != null && linkedTokenSource != null &&
                                                     controlToken.IsCancellationRequested)
            {
                // The control token fired while the job was running. The job's token is cancelled
                // and release may be deferred, but no circuit failure is recorded.
                HandleExecutionCancellation(
                    executeTask,
                    linkedTokenSource,
                    isolationKey,
                    isolationLease,
                    jobId,
                    jobName,
                    timeoutMilliseconds,
                    ref releaseImmediately,
                    ref linkedTokenSource,
                    false);
            }
            catch (OperationCanceledException) when (controlToken.IsCancellationRequested ||
                                                     item.ScheduledJob.IsCanceled)
            {
                // 生命周期停止或稳健调度取消使用同一主取消标记，直接结束当前分片执行。
            }
            catch (Exception ex)
            {
                // Every other fault, including a job's own TimeoutException, counts as an error
                // and a circuit failure. The log says whether this failure opened the circuit.
                _metrics.RecordExecuteError();
                _metrics.RecordJobError(
                    _shardId * 5 + item.ScheduledJob.MetricKind,
                    GetElapsedMilliseconds(executeStartTimestamp));
                var failure = _circuitRegistry.RecordFailure(
                    jobId,
                    Stopwatch.GetTimestamp(),
                    _circuitFailureThreshold,
                    _circuitOpenDurationTimestamp);
                LogExecuteFailure(ex, jobName, jobId, isolationKey, failure);
            }
            finally
            {
                // When release is deferred, the continuation owns the lease and the token source.
                // HandleExecutionCancellation also sets linkedTokenSource to null, so the ?. here
                // cannot dispose a source still in use.
                if (releaseImmediately)
                {
                    CompleteExecution(isolationKey, isolationLease, jobId);
                    linkedTokenSource?.Dispose();
                }
            }
        }

        private void HandleExecutionTimeout(
            Task executeTask,
            CancellationTokenSource timeoutTokenSource,
            string isolationKey,
            long isolationLease,
            string jobId,
            string jobName,
            int metricKind,
            int timeoutMilliseconds,
            int elapsedMilliseconds,
            ref bool releaseImmediately,
            ref CancellationTokenSource? linkedTokenSource)
        {
            // Records the timeout and a circuit failure and logs them, then follows the same
            // cancel-or-defer path as a control cancellation, with isTimeout set.
            _metrics.RecordTimeout();
            _metrics.RecordJobTimeout(_shardId * 5 + metricKind, elapsedMilliseconds);
            var failure = _circuitRegistry.RecordFailure(
                jobId,
                Stopwatch.GetTimestamp(),
                _circuitFailureThreshold,
                _circuitOpenDurationTimestamp);
            LogTimeoutFailure(jobName, jobId, isolationKey, timeoutMilliseconds, failure);
            HandleExecutionCancellation(
                executeTask,
                timeoutTokenSource,
                isolationKey,
                isolationLease,
                jobId,
                jobName,
                timeoutMilliseconds,
                ref releaseImmediately,
                ref linkedTokenSource,
                true);
        }

        private void HandleExecutionCancellation(
            Task executeTask,
            CancellationTokenSource tokenSource,
            string isolationKey,
            long isolationLease,
            string jobId,
            string jobName,
            int timeoutMilliseconds,
            ref bool releaseImmediately,
            ref CancellationTokenSource? linkedTokenSource,
            bool isTimeout)
        {
            // If the cancel request is still running registered callbacks, the job task and the
            // cancel task are combined, so release waits for both.
            var cancelTask = CancelExecutionAsync(tokenSource, jobName, jobId, isolationKey);
            if (!cancelTask.IsCompleted)
            {
                executeTask = Task.WhenAll(executeTask, cancelTask);
            }

            // The job (and the cancel) already finished, so releaseImmediately stays true and the
            // caller's finally block releases the lease. A fault is only logged.
            if (executeTask.IsCompleted)
            {
                LogCompletedExecutionError(executeTask, jobName, jobId);
                return;
            }

            // From here on the continuation owns the lease and the token source. Clearing the
            // caller's reference keeps the finally block from disposing the source early.
            releaseImmediately = false;
            LogDeferredExecutionWarning(jobName, jobId, isolationKey, isTimeout);
            AttachDeferredCompletion(
                executeTask,
                tokenSource,
                isolationKey,
                isolationLease,
                jobId,
                jobName,
                timeoutMilliseconds,
                isTimeout);
            linkedTokenSource = null;
            if (isTimeout)
            {
                _metrics.RecordTimedOutStillRunning();
            }
        }

        private async Task CancelExecutionAsync(
            CancellationTokenSource tokenSource,
            string jobName,
            string jobId,
            string isolationKey)
        {
            try
            {
                // Exceptions thrown by cancellation callbacks are logged, not rethrown, so the
                // combined task does not fault through this path and the lease is still released
                // later.
                await tokenSource.CancelAsync().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "运行时任务取消通知异常：分片[{Shard}] 任务[{JobName}] 编号[{JobId}] 隔离键[{IsolationKey}]，继续等待任务结束后释放隔离键。",
                    _shardId,
                    jobName,
                    jobId,
                    isolationKey);
            }
        }

        private void LogDeferredExecutionWarning(string jobName, string jobId, string isolationKey, bool isTimeout)
        {
            _logger.Log(Debugger.IsAttached ? LogLevel.Debug : LogLevel.Warning,
                isTimeout
                    ? "运行时超时任务仍在执行：分片[{Shard}] 任务[{JobName}] 编号[{JobId}] 隔离键[{IsolationKey}]，已请求取消，隔离键将在任务结束后释放。请确保任务委托响应 CancellationToken。"
                    : "运行时任务取消后仍在执行：分片[{Shard}] 任务[{JobName}] 编号[{JobId}] 隔离键[{IsolationKey}]，隔离键将在任务结束后释放。请确保任务委托响应 CancellationToken。",
                _shardId,
                jobName,
                jobId,
                isolationKey);
        }

        private void LogCompletedExecutionError(Task executeTask, string jobName, string jobId)
        {
            // Only faulted tasks are logged; cancelled or successful ones pass silently.
            // GetBaseException unwraps the AggregateException, including one built by WhenAll.
            if (!executeTask.IsFaulted || executeTask.Exception == null)
            {
                return;
            }

            _logger.LogError(executeTask.Exception.GetBaseException(),
                "运行时取消任务结束异常：分片[{Shard}] 任务[{JobName}] 编号[{JobId}]。",
                _shardId,
                jobName,
                jobId);
        }

        private void AttachDeferredCompletion(
            Task executeTask,
            CancellationTokenSource tokenSource,
            string isolationKey,
            long isolationLease,
            string jobId,
            string jobName,
            int timeoutMilliseconds,
            bool recordTimeoutError = false)
        {
            // The indexer replaces any earlier entry for the same key. Its lease value is what
            // CompleteExecution later compares against.
            _deferredExecutionByKey[isolationKey] = new DeferredExecutionState(
                Stopwatch.GetTimestamp(),
                isolationLease,
                ResolveDeferredExecutionOverdueMilliseconds(timeoutMilliseconds),
                jobId,
                jobName);
            // The static lambda gets everything through a tuple state, so it captures nothing.
            // ExecuteSynchronously runs it on the thread that completes the task. The finally
            // block always releases the lease and disposes the token source, whether or not the
            // job faulted.
            executeTask.ContinueWith(
                static (task, state) =>
                {
                    var (owner, sourceRef, key, lease, taskJobId, taskJobName, isTimeoutCompletion) =
                        ((RuntimeShard Owner, CancellationTokenSource TokenSource, string IsolationKey, long Lease,
                            string JobId, string JobName, bool RecordTimeoutError))state!;
                    try
                    {
                        if (task.IsFaulted && task.Exception != null)
                        {
                            if (isTimeoutCompletion)
                            {
                                // This metric counts only for runs deferred after a timeout, not
                                // after a control cancellation.
                                owner._metrics.RecordTimedOutCompletionError();
                            }
                            owner._logger.LogError(task.Exception.GetBaseException(),
                                "运行时延期释放任务结束异常：分片[{Shard}] 任务[{JobName}] 编号[{JobId}]。",
                                owner._shardId,
                                taskJobName,
                                taskJobId);
                        }
                    }
                    finally
                    {
                        owner.CompleteExecution(key, lease, taskJobId);
                        sourceRef.Dispose();
                    }
                },
                (this, tokenSource, isolationKey, isolationLease, jobId, jobName, recordTimeoutError),
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
        }

        private void CompleteExecution(string isolationKey, long isolationLease, string jobId)
        {
            // Removing by KeyValuePair succeeds only if the stored value is this same state. A
            // newer entry under the same key with another lease survives, and so does one swapped
            // in between the lookup and the removal.
            if (_deferredExecutionByKey.TryGetValue(isolationKey, out var deferredState) &&
                deferredState.IsolationLease == isolationLease)
            {
                _deferredExecutionByKey.TryRemove(
                    new KeyValuePair<string, DeferredExecutionState>(isolationKey, deferredState));
            }

            // The gate is exited with the exact lease issued by TryEnter, and then the pending
            // entry is cleared.
            _isolationGateManager.Exit(isolationKey, isolationLease);
            CompletePending(jobId);
        }

        private void CompletePending(string jobId)
        {
            // Removing an id that is not present does nothing, so calling this from several exit
            // paths is harmless.
            _pendingJobs.TryRemove(jobId, out _);
        }

        private static int ResolveDeferredExecutionOverdueMilliseconds(int timeoutMilliseconds)
        {
            // Triples the timeout, uses at least 1000 ms and caps the result at the maximum.
            // Examples: 100 ms gives 300, raised to 1000; 2000 ms gives 6000. The long arithmetic
            // keeps int.MaxValue * 3 from overflowing.
            var overdueMilliseconds = Math.Max(1, timeoutMilliseconds) * 3L;
            if (overdueMilliseconds < MaxDeferredExecutionOverdueMilliseconds)
            {
                return Math.Max(1000, (int)overdueMilliseconds);
            }

            return MaxDeferredExecutionOverdueMilliseconds;
        }

        private async Task RecoverWorkerAsync(Exception ex, CancellationToken cancellationToken)
        {
            TryLogWorkerRecover(ex);
            // Shared by the read path and the execute path: log with throttling, then pause
            // briefly.
            await DelayWorkerRecoverAsync(cancellationToken).ConfigureAwait(false);
        }

        private void LogTimeoutFailure(
            string jobName,
            string jobId,
            string isolationKey,
            int timeoutMilliseconds,
            RuntimeCircuitFailure failure)
        {
            // If this failure opened the circuit, the log gives the cooldown. Otherwise it gives
            // the consecutive failure count.
            if (failure.IsOpened)
            {
                _logger.LogWarning(
                    "运行时任务超时并触发熔断：分片[{Shard}] 任务[{JobName}] 编号[{JobId}] 隔离键[{IsolationKey}] 超时[{Timeout}ms]，冷却[{OpenMs}ms]。",
                    _shardId,
                    jobName,
                    jobId,
                    isolationKey,
                    timeoutMilliseconds,
                    failure.OpenMilliseconds);
                return;
            }

            _logger.LogWarning(
                "运行时任务超时：分片[{Shard}] 任务[{JobName}] 编号[{JobId}] 隔离键[{IsolationKey}] 超时[{Timeout}ms]，连续失败[{FailureCount}]次。",
                _shardId,
                jobName,
                jobId,
                isolationKey,
                timeoutMilliseconds,
                failure.ConsecutiveFailures);
        }

        private void LogExecuteFailure(
            Exception ex,
            string jobName,
            string jobId,
            string isolationKey,
            RuntimeCircuitFailure failure)
        {
            // Same split as for timeouts, but at Error level and with the exception attached.
            if (failure.IsOpened)
            {
                _logger.LogError(ex,
                    "运行时任务执行异常并触发熔断：分片[{Shard}] 任务[{JobName}] 编号[{JobId}] 隔离键[{IsolationKey}] 冷却[{OpenMs}ms]。",
                    _shardId,
                    jobName,
                    jobId,
                    isolationKey,
                    failure.OpenMilliseconds);
                return;
            }

            _logger.LogError(ex,
                "运行时任务执行异常：分片[{Shard}] 任务[{JobName}] 编号[{JobId}] 隔离键[{IsolationKey}] 连续失败[{FailureCount}]次。",
                _shardId,
                jobName,
                jobId,
                isolationKey,
                failure.ConsecutiveFailures);
        }

        public async Task StopAsync(CancellationToken cancellationToken)
        {
            CancellationTokenSource? linkedTokenSource;
            Task[] workers;
            // The cancel and the snapshot happen under the lock, so the worker list cannot change
            // between them. A throwing cancel is logged and the stop goes on.
            lock (_workerSyncRoot)
            {
                linkedTokenSource = _linkedTokenSource;
                try
                {
                    linkedTokenSource?.Cancel();
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "运行时分片取消通知异常：分片[{Shard}]，继续等待工作线程收口。", _shardId);
                }

                workers = _workers.ToArray();
            }

            // With no workers there is nothing to wait for. The token source is disposed and the
            // field cleared, but only if it still refers to the instance cancelled here.
            if (workers.Length == 0)
            {
                linkedTokenSource?.Dispose();
                if (ReferenceEquals(_linkedTokenSource, linkedTokenSource))
                {
                    _linkedTokenSource = null;
                }
                ClearPendingQueues();
                return;
            }

            var completion = Task.WhenAll(workers);
            try
            {
                // The caller's token limits only this wait. If it fires, workers still running are
                // kept and shutdown continues.
                await completion.WaitAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    _logger.Log(Debugger.IsAttached ? LogLevel.Debug : LogLevel.Warning,
                        "运行时分片停止等待超时：分片[{Shard}]，剩余工作线程[{WorkerCount}]，继续清理待处理队列并阻止重启。",
                        _shardId,
                        workers.Length);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "运行时分片停止异常：分片[{Shard}]。", _shardId);
            }
            finally
            {
                lock (_workerSyncRoot)
                {
                    // Workers that have not finished go into _retiredWorkers instead of being
                    // dropped. The token source is handed to DisposeTokenSource together with the
                    // combined completion task.
                    _workers.Clear();
                    for (var index = 0; index < workers.Length; index++)
                    {
                        if (!workers[index].IsCompleted)
                        {
                            _retiredWorkers.Add(workers[index]);
                        }
                    }
                    DisposeTokenSource(linkedTokenSource, completion);
                    if (ReferenceEquals(_linkedTokenSource, linkedTokenSource))
                    {
                        _linkedTokenSource = null;
                    }
                }

                // The pending queues are cleared on every exit path, whether the wait finished,
                // timed out or failed.
                ClearPendingQueues();
            }
        }
    }
}
