/*
 * Runs the dispatch side of a hashed timing wheel. Each tick drains control commands and isolation
 * retries, takes the jobs stored in the slot the tick maps to, hands the due ones to per-shard
 * queues and puts every surviving job back into the wheel at its next tick. Commands are coalesced
 * per job id in a pending map, and their keys travel through a bounded channel backed by a capped
 * overflow queue, read with a fairness rule so the overflow is not starved. _jobMap holds the live
 * instance for each id, and paths that put a job back into the wheel check that the instance is
 * still that one. Under overload, jobs are deferred with a backoff rather than dropped, and
 * rate-limited logs and heartbeat counters report each deferral cause.
 */
using System.Diagnostics;
using System.Numerics;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace WELBEZO.Core.Runtime;

/// <summary>
/// 进程内固定刻度运行时调度器。
/// </summary>
public sealed partial class RuntimeScheduler : IAsyncDisposable
{
    /// <summary>
    /// Five seconds in Stopwatch ticks, used as the minimum gap between two overload log lines.
    /// </summary>
    private static readonly long OverloadLogWindowTimestamp = ToStopwatchTicks(TimeSpan.FromSeconds(5));

    /// <summary>
    /// Reports whether any command is still waiting or in flight. That covers a coalesced pending
    /// command, a queued or overflowed key, a leftover overflow queue entry, or a command counted
    /// as being applied. Volatile reads keep counters changed by other threads from being served
    /// stale.
    /// </summary>
    private bool HasPendingCommands()
    {
        return !_pendingCommands.IsEmpty
            || !_queuedCommandKeys.IsEmpty
            || !_overflowCommandSet.IsEmpty
            || Volatile.Read(in _overflowCommandNodeCount) > 0
            || Volatile.Read(in _commandsApplying) > 0;
    }

    /// <summary>
    /// Performs one wheel step for the given tick. Due jobs go to shard queues, while jobs of later
    /// rounds, deferred jobs and dispatched jobs go into _requeueBuffer. They are only written back
    /// to the wheel after the slot has been emptied.
    /// </summary>
    private void ExecuteDispatchTick(long tick)
    {
        var startTimestamp = Stopwatch.GetTimestamp();
        // Draining happens before the slot is read, so any retry placed in this tick's slot is
        // dispatched in this same tick.
        DrainCommands(tick);
        DrainIsolationRetries(tick);
        // The tick is masked into a slot index. A slot therefore also holds jobs whose NextTick
        // lies in a later round of the wheel, and ProcessDueJob sends those back untouched.
        var slot = _wheelSlots[(int)(tick & _wheelMask)];
        var dueCount = slot.Count;
        _heartbeatMetrics.RecordDue(dueCount);
        // On an idle tick, both buffers are still trimmed with a used count of zero. A burst
        // therefore does not pin its large capacity forever.
        if (dueCount == 0)
        {
            TrimIdleBuffer(_requeueBuffer, 0);
            TrimIdleBuffer(_normalDueBuffer, 0);
            RecordTickElapsed(startTimestamp);
            TryLogHeartbeat(tick);
            return;
        }

        var dispatchState = new DispatchTickState(tick, startTimestamp);
        // The requeue buffer is reused across ticks and is emptied by RequeueBatch. Clearing it
        // here guards against leftovers if a previous tick threw before requeueing.
        _requeueBuffer.Clear();
        _requeueBuffer.EnsureCapacity(dueCount);
        _normalDueBuffer.EnsureCapacity(dueCount);
        try
        {
            // The first pass only collects non-critical jobs. The second pass can then run
            // critical jobs in slot order while pulling normal jobs from this list by index.
            for (var index = 0; index < dueCount; index++)
            {
                var job = slot[index];
                if (!job.Job.IsCritical)
                {
                    _normalDueBuffer.Add(job);
                }
            }

            // Critical jobs go first, but after every 16 critical jobs one normal job is
            // processed, so normal jobs are not starved. Example: with 40 critical and 5 normal
            // jobs, normal 0 runs after critical 16, normal 1 after critical 32, and normals 2 to
            // 4 run in the tail loop.
            var normalIndex = 0;
            var criticalSinceNormal = 0;
            for (var index = 0; index < dueCount; index++)
            {
                var job = slot[index];
                if (!job.Job.IsCritical)
                {
                    continue;
                }

                ProcessDueJob(job, ref dispatchState, _requeueBuffer);
                if (++criticalSinceNormal == 16)
                {
                    criticalSinceNormal = 0;
                    if (normalIndex < _normalDueBuffer.Count)
                    {
                        ProcessDueJob(_normalDueBuffer[normalIndex++], ref dispatchState, _requeueBuffer);
                    }
                }
            }

            // Dispatches whatever normal jobs the interleaving did not reach, starting at the
            // first unused index.
            for (; normalIndex < _normalDueBuffer.Count; normalIndex++)
            {
                ProcessDueJob(_normalDueBuffer[normalIndex], ref dispatchState, _requeueBuffer);
            }
        }
        finally
        {
            // Runs even if processing throws. The slot is always emptied, and the normal buffer is
            // shrunk according to how many jobs this tick actually handled.
            _normalDueBuffer.Clear();
            TrimIdleBuffer(_normalDueBuffer, dispatchState.DispatchedCount + dispatchState.DeferredCount);
            // The slot must be cleared before RequeueBatch. A requeued job can map back to this
            // same slot, for example one from a later round, and clearing afterwards would erase
            // it from the wheel.
            slot.Clear();
        }

        RequeueBatch(_requeueBuffer);
        TrimIdleBuffer(_requeueBuffer, dispatchState.DispatchedCount + dispatchState.DeferredCount);
        RecordTickElapsed(startTimestamp);
        CompleteDispatchTick(tick, dueCount, dispatchState);
    }

    /// <summary>
    /// Queues a dispatched item for an early re-run on the dispatch thread. Canceled jobs and a
    /// stopped scheduler are skipped. The flag exchange lets at most one retry per job sit in
    /// _isolationRetries at a time.
    /// </summary>
    private void RetryIsolation(RuntimeShardItem item)
    {
        var job = item.ScheduledJob;
        if (
            !job.IsCanceled
            && Volatile.Read(in _isStarted) != 0
            && Interlocked.Exchange(ref job.IsolationRetryQueued, 1) == 0
        )
        {
            _isolationRetries.Enqueue(item);
        }
    }

    /// <summary>
    /// Handles at most MaxDispatchPerTick retries per tick, leaving the rest for later ticks. Each
    /// dequeued entry counts toward that limit, whether or not it is rescheduled.
    /// </summary>
    private void DrainIsolationRetries(long tick)
    {
        var drained = 0;
        while (drained < _options.MaxDispatchPerTick && _isolationRetries.TryDequeue(out var retryJob))
        {
            var retryDue = retryJob.ScheduledJob;
            // The flag is reset before the checks, so the job can be queued for retry again even
            // when this entry is discarded.
            Volatile.Write(ref retryDue.IsolationRetryQueued, 0);

            // A retry applies only to the live instance whose next run is still in the future. The
            // job's DueTick must also be exactly one interval past the item's DueTick, which
            // proves no later dispatch has happened since the item was created.
            if (
                !retryDue.IsCanceled
                && _jobMap.TryGetValue(retryDue.Job.Id, out var currentJob)
                && ReferenceEquals(currentJob, retryDue)
                && retryDue.NextTick > tick
                && retryDue.DueTick == retryJob.DueTick + retryDue.IntervalTick
            )
            {
                // Removal must use the old NextTick, because RemoveScheduledJobNoLock searches
                // only the slot that NextTick maps to.
                RemoveScheduledJobNoLock(retryDue);
                // DueTick is rolled back one period so lag and the next phase are computed from
                // the original due point. Example: interval 10, item due at 100, job now due at
                // 110, retry at tick 103. DueTick becomes 100 and NextTick becomes 103, dispatch
                // reports 3 ticks of lag, and the next DueTick works out to 110 again.
                if (retryDue.DueTick > tick)
                {
                    retryDue.DueTick -= retryDue.IntervalTick;
                }
                retryDue.NextTick = tick;
                // The job goes into the current slot, which ExecuteDispatchTick reads right after
                // this drain.
                _wheelSlots[(int)(tick & _wheelMask)].Add(retryDue);
            }

            drained++;
        }
    }

    /// <summary>
    /// Accepts a control command under the lifecycle lock. Nothing is queued once the scheduler is
    /// disposed, in lifecycle state 2 or 3, or after the key channel has completed. Such rejections
    /// are counted.
    /// </summary>
    private bool SubmitCommand(RuntimeControlCommand command)
    {
        lock (_lifecycleSyncRoot)
        {
            if (
                _isDisposed == 1
                || _lifecycleState is 2 or 3
                || _commandKeysChannel.Reader.Completion.IsCompleted
            )
            {
                _heartbeatMetrics.RecordCommandEnqueueReject();
                return false;
            }

            // Commands coalesce per job id. The older command is replaced and its Applied
            // completion resolves to false, so whoever awaits it learns it was superseded.
            if (_pendingCommands.TryGetValue(command.JobId, out var previousCommand))
            {
                previousCommand.Applied?.TrySetResult(false);
                _heartbeatMetrics.RecordCommandCoalesced();
            }

            // The pending map holds the command body and the queue only carries the job id.
            // Whichever command is in the map when the key is read is the one that counts.
            _pendingCommands[command.JobId] = command;
            if (TryQueueCommandKey(command.JobId))
            {
                return true;
            }

            // If the key could not be queued, the command just stored is withdrawn. That way no
            // pending command exists without a key that would ever bring it to the dispatch
            // thread.
            _pendingCommands.TryRemove(command.JobId, out _);
            return false;
        }
    }

    /// <summary>
    /// Reads the next command key from the primary channel or the overflow queue. After 16 primary
    /// reads, the overflow queue gets the next turn. The counter is reset whenever an overflow key
    /// is taken, or when the overflow turn finds nothing usable.
    /// </summary>
    private bool TryReadCommandKey(out string jobId)
    {
        if (Volatile.Read(in _primaryCommandReadsSinceOverflow) >= 16)
        {
            // Empty keys dequeued here are skipped. They have still been counted off the overflow
            // node count inside TryAcceptCommandKey.
            while (_overflowCommandKeys.TryDequeue(out var overflowKey))
            {
                if (!TryAcceptCommandKey(overflowKey, true, out jobId))
                {
                    continue;
                }

                Interlocked.Exchange(ref _primaryCommandReadsSinceOverflow, 0);
                return true;
            }

            Interlocked.Exchange(ref _primaryCommandReadsSinceOverflow, 0);
        }

        // A primary read advances the fairness counter. When the channel is empty, overflow keys
        // are used as a fallback.
        if (_commandKeysChannel.Reader.TryRead(out var primaryKey))
        {
            Interlocked.Increment(ref _primaryCommandReadsSinceOverflow);
            return TryAcceptCommandKey(primaryKey, false, out jobId);
        }

        while (_overflowCommandKeys.TryDequeue(out var fallbackKey))
        {
            if (!TryAcceptCommandKey(fallbackKey, true, out jobId))
            {
                continue;
            }

            Interlocked.Exchange(ref _primaryCommandReadsSinceOverflow, 0);
            return true;
        }

        // Returns false with an empty id when both sources are exhausted.
        jobId = string.Empty;
        return false;
    }

    /// <summary>
    /// Finalizes a dequeued key. Overflow queue entries decrement the node count even when the key
    /// is then rejected as empty. The overflow set entry is cleared whichever source the key came
    /// from, and the distinct-key count drops only when such an entry existed.
    /// </summary>
    private bool TryAcceptCommandKey(string jobId, bool decrementOverflowNodeCount, out string resolvedJobId)
    {
        if (decrementOverflowNodeCount)
        {
            TryDecrement(ref _overflowCommandNodeCount);
        }
        if (string.IsNullOrEmpty(jobId))
        {
            resolvedJobId = string.Empty;
            return false;
        }

        if (_overflowCommandSet.TryRemove(jobId, out _))
        {
            TryDecrement(ref _overflowCommandCount);
        }

        resolvedJobId = jobId;
        return true;
    }
    /// <summary>
    /// Makes sure a job id is queued exactly once. An id already in _queuedCommandKeys or
    /// _overflowCommandSet reports success without adding a second entry, because the pending map
    /// already holds the newest command for it.
    /// </summary>
    private bool TryQueueCommandKey(string jobId)
    {
        if (!_queuedCommandKeys.TryAdd(jobId, 0))
        {
            return true;
        }

        // The bounded channel is tried first. Only when its write fails does the key spill into
        // the overflow structures.
        if (_commandKeysChannel.Writer.TryWrite(jobId))
        {
            return true;
        }

        if (!_overflowCommandSet.TryAdd(jobId, 0))
        {
            return true;
        }

        // Two counters are checked against the same capacity. _overflowCommandCount tracks
        // distinct ids in the overflow set, while _overflowCommandNodeCount tracks entries in the
        // overflow queue.
        var totalQueueLength = Interlocked.Increment(ref _overflowCommandCount);
        var overflowNodeCount = Interlocked.Increment(ref _overflowCommandNodeCount);
        if (
            totalQueueLength > _options.CommandOverflowQueueCapacity
            || overflowNodeCount > _options.CommandOverflowQueueCapacity
        )
        {
            // Over capacity, every increment and registration made above is undone. The id can
            // then be queued again later, and the caller withdraws the pending command.
            if (_overflowCommandSet.TryRemove(jobId, out _))
            {
                TryDecrement(ref _overflowCommandCount);
            }

            TryDecrement(ref _overflowCommandNodeCount);
            _queuedCommandKeys.TryRemove(jobId, out _);
            _heartbeatMetrics.RecordCommandEnqueueReject();
            return false;
        }

        _overflowCommandKeys.Enqueue(jobId);
        _heartbeatMetrics.RecordCommandOverflow();
        return true;
    }

    /// <summary>
    /// Applies one command on the dispatch thread. An upsert replaces any existing instance by
    /// canceling it and removing it from the wheel before the new instance is built. The active
    /// count therefore grows only for ids that were not present.
    /// </summary>
    private void ApplyCommand(RuntimeControlCommand command, long tick)
    {
        switch (command.Type)
        {
            case RuntimeCommandType.Upsert:
                // An upsert without a job body does nothing.
                if (command.Job == null)
                {
                    return;
                }
                if (_jobMap.TryGetValue(command.Job.Id, out var existing))
                {
                    existing.CancelWithLogging(_logger);
                    RemoveScheduledJobNoLock(existing);
                }
                else
                {
                    Interlocked.Increment(ref _activeJobCount);
                }

                // The new instance derives its own NextTick from the current tick, the tick length
                // and the shard count. It is then placed in the slot of that NextTick.
                var scheduledJob = new ScheduledRuntimeJob(
                    command.Job,
                    _options.TickMilliseconds,
                    tick,
                    _shards.Length
                );
                _jobMap[command.Job.Id] = scheduledJob;
                _wheelSlots[(int)(scheduledJob.NextTick & _wheelMask)].Add(scheduledJob);
                break;
            case RuntimeCommandType.Remove:
                RemoveJobNoLock(command.JobId);
                break;
        }
    }

    /// <summary>
    /// Pulls forward every live job whose NextTick is at or before targetTick. DueTick is kept, and
    /// NextTick is set to the next point in phase with it, capped at the restart delay in ticks (at
    /// least 1). Canceled and future jobs stay in their slots.
    /// </summary>
    private void RebaseOverdueJobs(long targetTick)
    {
        List<ScheduledRuntimeJob>? dueBuffer = null;
        for (var slotIndex = 0; slotIndex < _wheelSlots.Length; slotIndex++)
        {
            var slot = _wheelSlots[slotIndex];
            var deferred = 0;
            for (var index = 0; index < slot.Count; index++)
            {
                var scheduledJob = slot[index];
                if (!scheduledJob.IsCanceled && scheduledJob.NextTick <= targetTick)
                {
                    // Example: interval 10, DueTick 100, targetTick 123. The overdue count is 23,
                    // and 23 % 10 = 3, so phaseRemainder = (10 - 3) % 10 = 7 and the job lands on
                    // 130 unless the cap is smaller. An already aligned job has a remainder of 0
                    // and lands on targetTick itself.
                    var overdueTicks = (ulong)(targetTick - scheduledJob.DueTick);
                    var phaseRemainder = (
                        scheduledJob.IntervalTick - (long)(overdueTicks % (ulong)(long)scheduledJob.IntervalTick)
                    ) % scheduledJob.IntervalTick;
                    scheduledJob.NextTick = AddTicks(
                        targetTick,
                        Math.Min(phaseRemainder, (long)Math.Max(1, WheelRestartDelayMilliseconds / _options.TickMilliseconds))
                    );
                    (dueBuffer ??= []).Add(scheduledJob);
                    continue;
                }

                // Kept jobs are compacted to the front of the slot in place, and the tail is cut
                // off afterwards. This avoids a removal per element.
                slot[deferred++] = scheduledJob;
            }

            slot.RemoveRange(deferred, slot.Count - deferred);
        }

        if (dueBuffer == null)
        {
            return;
        }

        // Moved jobs are reinserted only after all slots have been scanned. A job moved into a
        // slot not yet visited is therefore not examined twice.
        foreach (var dueScheduledJob in dueBuffer)
        {
            _wheelSlots[(int)(dueScheduledJob.NextTick & _wheelMask)].Add(dueScheduledJob);
        }
    }

    /// <summary>
    /// Blank ids are ignored, and unknown ids change nothing. A known job is canceled, taken off
    /// the wheel and subtracted from the active count, which never goes below zero.
    /// </summary>
    private void RemoveJobNoLock(string jobId)
    {
        if (string.IsNullOrWhiteSpace(jobId))
        {
            return;
        }

        if (_jobMap.Remove(jobId, out var job))
        {
            job.CancelWithLogging(_logger);
            RemoveScheduledJobNoLock(job);
            TryDecrement(ref _activeJobCount);
        }
    }

    /// <summary>
    /// Looks only in the slot that job.NextTick maps to. Callers must therefore remove a job before
    /// changing its NextTick. Only the first match from the end is removed.
    /// </summary>
    private void RemoveScheduledJobNoLock(ScheduledRuntimeJob job)
    {
        var slot = _wheelSlots[(int)(job.NextTick & _wheelMask)];
        for (var index = slot.Count - 1; index >= 0; index--)
        {
            if (!ReferenceEquals(slot[index], job))
            {
                continue;
            }

            slot.RemoveAt(index);
            return;
        }
    }

    /// <summary>
    /// True as soon as any shard reports one of the given ids as pending. The remaining shards are
    /// not asked.
    /// </summary>
    private bool HasPendingJobs(IReadOnlyList<string> jobIds)
    {
        for (var index = 0; index < _shards.Length; index++)
        {
            if (_shards[index].HasPendingJob(jobIds))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Stores the latest tick duration and raises the maximum through a compare-and-swap loop. The
    /// metrics are given the larger of the tick length and the dispatch budget as their reference.
    /// </summary>
    private void RecordTickElapsed(long startTimestamp)
    {
        var elapsed = GetElapsedMilliseconds(startTimestamp);
        Interlocked.Exchange(ref _lastTickElapsedMilliseconds, elapsed);
        UpdateMax(ref _maxTickElapsedMilliseconds, elapsed);
        _heartbeatMetrics.RecordTickElapsed(elapsed, Math.Max(_options.TickMilliseconds, _options.DispatchBudgetMillisecondsPerTick));
    }

    /// <summary>
    /// A tick counts as overloaded when at least one job was deferred for any reason. In that case
    /// a rate-limited log line may be written.
    /// </summary>
    private void CompleteDispatchTick(long tick, int dueCount, DispatchTickState dispatchState)
    {
        _heartbeatMetrics.RecordDeferred(dispatchState.DeferredByCountLimit, dispatchState.DeferredByBudget);
        if (dispatchState.DeferredCount > 0)
        {
            _heartbeatMetrics.RecordOverloadTick();
            TryLogOverload(
                tick,
                dueCount,
                dispatchState.DispatchedCount,
                dispatchState.DeferredByCountLimit,
                dispatchState.DeferredByBudget,
                dispatchState.DeferredByQueueReject,
                dispatchState.ElapsedMilliseconds
            );
        }

        TryLogHeartbeat(tick);
    }

    /// <summary>
    /// Checks run in a fixed order. Canceled jobs are dropped from the wheel, later-round jobs are
    /// requeued unchanged, and then the count limit, the time budget and the shard queue can each
    /// defer the job. Only a job that passes all of these is enqueued and rescheduled.
    /// </summary>
    private void ProcessDueJob(ScheduledRuntimeJob job, ref DispatchTickState dispatchState, List<ScheduledRuntimeJob> requeueJobs)
    {
        try
        {
            if (job.IsCanceled)
            {
                return;
            }

            if (job.NextTick > dispatchState.Tick)
            {
                requeueJobs.Add(job);
                return;
            }

            if (dispatchState.DispatchedCount >= _options.MaxDispatchPerTick)
            {
                dispatchState.MarkDeferredByCountLimit();
                DeferJob(job, dispatchState.Tick, requeueJobs);
                return;
            }

            // The time budget applies only after MinDispatchBeforeBudget jobs have gone out in
            // this tick, so a slow start still makes progress. It is ignored while a debugger is
            // attached, so that paused time does not cause deferrals.
            if (
                !Debugger.IsAttached
                && dispatchState.DispatchedCount >= MinDispatchBeforeBudget
                && dispatchState.ElapsedMilliseconds >= _options.DispatchBudgetMillisecondsPerTick
            )
            {
                dispatchState.MarkDeferredByBudget();
                DeferJob(job, dispatchState.Tick, requeueJobs);
                return;
            }

            var dispatchLagMilliseconds = 0;
            // Lag is reported in milliseconds and saturates instead of overflowing. Example: 3
            // ticks late with 10 ms ticks gives 30 ms. Any lag of at least int.MaxValue /
            // TickMilliseconds ticks reports int.MaxValue.
            if (dispatchState.Tick > job.DueTick)
            {
                var lagTicks = (ulong)(dispatchState.Tick - job.DueTick);
                dispatchLagMilliseconds = lagTicks >= (ulong)(int.MaxValue / _options.TickMilliseconds)
                    ? int.MaxValue
                    : (int)lagTicks * _options.TickMilliseconds;
            }

            var enqueuedAt = Stopwatch.GetTimestamp();
            if (!_shards[job.ShardIndex].Enqueue(new RuntimeShardItem(job, enqueuedAt)))
            {
                dispatchState.MarkDeferredByQueueReject();
                DeferJob(job, dispatchState.Tick, requeueJobs);
                return;
            }

            _heartbeatMetrics.RecordDispatched(dispatchLagMilliseconds);
            dispatchState.MarkDispatched();

            // A job canceled while it was being enqueued counts as dispatched but is not put back
            // into the wheel.
            if (job.IsCanceled)
            {
                return;
            }

            // The next due point stays in phase with the old one. Example: DueTick 100, interval
            // 10, tick 103 gives 103 + 10 - 3 = 110. A job dispatched on time moves ahead by
            // exactly one interval.
            var overdueTicks = (ulong)(dispatchState.Tick - job.DueTick);
            job.DueTick = job.NextTick = dispatchState.Tick + job.IntervalTick - (long)(overdueTicks % (ulong)(long)job.IntervalTick);
            requeueJobs.Add(job);
        }
        catch (Exception ex)
        {
            _heartbeatMetrics.RecordDispatchError();
            _logger.LogError(
                ex,
                "运行时任务派发异常：刻度[{Tick}] 任务[{JobName}] 编号[{JobId}]。",
                dispatchState.Tick,
                job.Job.Name,
                job.Job.Id
            );
            DeferJob(job, dispatchState.Tick, requeueJobs);
        }
    }

    /// <summary>
    /// Pushes only NextTick forward, one tick for critical jobs and OverloadBackoffTicks for
    /// others. DueTick is left alone, so the lag keeps growing and the phase is preserved for the
    /// next dispatch.
    /// </summary>
    private void DeferJob(ScheduledRuntimeJob job, long tick, List<ScheduledRuntimeJob> requeueJobs)
    {
        if (job.IsCanceled)
        {
            return;
        }

        var backoff = job.Job.IsCritical ? 1 : _options.OverloadBackoffTicks;
        job.NextTick = tick + backoff;
        requeueJobs.Add(job);
    }

    /// <summary>
    /// Lets only one caller through per window. The caller that finds the deadline passed and wins
    /// the compare-and-swap moves the deadline to now plus the window, with saturation. Concurrent
    /// callers see the changed value and return false.
    /// </summary>
    private static bool TryEnterWindow(ref long nextTimestamp, long windowTimestamp)
    {
        var now = Stopwatch.GetTimestamp();
        var expected = Volatile.Read(in nextTimestamp);
        return now >= expected
            && Interlocked.CompareExchange(ref nextTimestamp, AddTicks(now, windowTimestamp), expected) == expected;
    }

    /// <summary>
    /// Only ever lowers a buffer's capacity, and only when it exceeds the computed retain size.
    /// </summary>
    private void TrimIdleBuffer(List<ScheduledRuntimeJob> buffer, int usedCount)
    {
        var targetCapacity = ResolveIdleBufferRetainCapacity(buffer.Count, _options.MaxDispatchPerTick, usedCount);
        if (buffer.Capacity > targetCapacity)
        {
            buffer.Capacity = targetCapacity;
        }
    }

    /// <summary>
    /// The retained size is the largest of the current count, MaxDispatchPerTick plus the trim
    /// slack, and four times the used count. Example: with 600 jobs handled, at least 2400 is kept.
    /// The multiplication saturates at int.MaxValue.
    /// </summary>
    private static int ResolveIdleBufferRetainCapacity(int currentCount, int maxDispatchPerTick, int usedCount)
    {
        var baseCapacity = Math.Max(currentCount, maxDispatchPerTick + DispatchBufferTrimSlack);
        if (usedCount <= 0)
        {
            return baseCapacity;
        }

        var burstCapacity = usedCount >= int.MaxValue / 4
            ? int.MaxValue
            : usedCount * 4;
        return Math.Max(baseCapacity, burstCapacity);
    }

    private void TryLogOverload(
        long tick,
        int dueCount,
        int dispatchedCount,
        int deferredByCountLimit,
        int deferredByBudget,
        int deferredByQueueReject,
        long elapsedMilliseconds)
    {
        if (!TryEnterWindow(ref _nextOverloadLogTimestamp, OverloadLogWindowTimestamp))
        {
            return;
        }

        // Deferrals caused only by the time budget log at Debug under a debugger, and at
        // Information when they are mild. Any count-limit or queue-reject deferral, or a severe
        // case, logs at Warning. A case is severe with 16 or more budget deferrals, or when
        // elapsed time reaches twice the budget.
        var normalLimit = deferredByCountLimit == 0 && deferredByQueueReject == 0;
        var severeOverload = deferredByBudget >= 16 ||
            elapsedMilliseconds >= _options.DispatchBudgetMillisecondsPerTick * 2;
        var logLevel = Debugger.IsAttached && normalLimit
                ? LogLevel.Debug
                : normalLimit && !severeOverload ? LogLevel.Information : LogLevel.Warning;
        _logger.Log(
            logLevel,
            "运行时调度派发延期：刻度[{Tick}] 到期任务[{Due}] 已派发[{Dispatched}] 延期[上限:{DeferredByCount},预算:{DeferredByBudget},队列:{DeferredByQueue}] 本刻度耗时[{Elapsed}ms] 预算[{Budget}ms] 回退[{BackoffTick}]。",
            tick,
            dueCount,
            dispatchedCount,
            deferredByCountLimit,
            deferredByBudget,
            deferredByQueueReject,
            elapsedMilliseconds,
            _options.DispatchBudgetMillisecondsPerTick,
            _options.OverloadBackoffTicks
        );
    }

    /// <summary>
    /// Runs at most once per heartbeat interval. The metrics snapshot is taken and reset even when
    /// nothing is logged, so each logged line covers only the time since the previous window.
    /// </summary>
    private void TryLogHeartbeat(long tick)
    {
        if (!TryEnterWindow(ref _nextHeartbeatLogTimestamp, _heartbeatIntervalTimestamp))
        {
            return;
        }

        var activeJobs = ToNonNegativeInt(Volatile.Read(ref _activeJobCount));
        var shardRuntimeMetrics = CollectShardRuntimeMetrics(true);
        var pendingCommandCount = _pendingCommands.Count;
        var shouldLog = ShouldLogHeartbeat(
            pendingCommandCount,
            shardRuntimeMetrics.TotalQueueLength,
            shardRuntimeMetrics.DeferredExecutionCount,
            shardRuntimeMetrics.OverdueDeferredExecutionCount
        );
        var heartbeatSnapshot = _heartbeatMetrics.SnapshotAndReset();
        // The logger level is checked after the reset, so counters do not pile up while
        // Information logging is off.
        if (!shouldLog || !_logger.IsEnabled(LogLevel.Information))
        {
            return;
        }

        _logger.LogInformation(
            "调度心跳：刻度[{Tick}] 任务[{JobCount}] 到期[{Due}] 派发[{Dispatched}] 成功[{Success}] 延期[上限:{DeferredByCount},预算:{DeferredByBudget}] 过载刻度[{OverloadTicks}] 慢刻度[窗口:{SlowTickWindow},总:{SlowTickTotal},最近:{LastTickElapsed}ms,最大:{MaxTickElapsed}ms] 命令[待处理:{CommandPending},已应用:{CommandApplied},合并:{CommandCoalesced},溢出:{CommandOverflow},拒绝:{CommandReject}] 队列[总:{QueueTotal},峰:{QueueMax},常规容量:{QueueCapacity},关键容量:{CriticalQueueCapacity}] 入队拒绝[{QueueReject}] 队列去重[{QueueCoalesced}] 关键拒绝[{CriticalQueueReject}] 关键回退成功[{CriticalFallbackSuccess}] 隔离忙跳过[{IsolationBusy}] 熔断跳过[{CircuitSkip}] 熔断状态[总:{CircuitStateTotal},清理:{CircuitTrim}] 超时[总:{Timeout},滞留:{TimeoutStillRunning},结束异常:{TimeoutCompletionError}] 派发异常[{DispatchError}] 执行异常[{Error}] 排队耗时ms[均值:{QueueWaitAvg},最大:{QueueWaitMax}] 调度延迟ms[p50:{LagP50},p95:{LagP95},p99:{LagP99},max:{LagMax},均值:{LagAvg}] 热点[{HotJobs}]。",
            tick,
            activeJobs,
            heartbeatSnapshot.DueCount,
            heartbeatSnapshot.DispatchedCount,
            heartbeatSnapshot.ExecuteSuccessCount,
            heartbeatSnapshot.DeferredByCountLimitCount,
            heartbeatSnapshot.DeferredByBudgetCount,
            heartbeatSnapshot.OverloadTickCount,
            heartbeatSnapshot.SlowTickWindowCount,
            heartbeatSnapshot.SlowTickTotalCount,
            Volatile.Read(ref _lastTickElapsedMilliseconds),
            Volatile.Read(ref _maxTickElapsedMilliseconds),
            pendingCommandCount,
            heartbeatSnapshot.CommandAppliedCount,
            heartbeatSnapshot.CommandCoalescedCount,
            heartbeatSnapshot.CommandOverflowCount,
            heartbeatSnapshot.CommandEnqueueRejectCount,
            shardRuntimeMetrics.TotalQueueLength,
            shardRuntimeMetrics.MaxQueueLength,
            _options.ShardQueueCapacity,
            _options.CriticalShardQueueCapacity,
            heartbeatSnapshot.QueueEnqueueRejectCount,
            heartbeatSnapshot.QueueCoalescedCount,
            heartbeatSnapshot.CriticalQueueEnqueueRejectCount,
            heartbeatSnapshot.CriticalQueueFallbackSuccessCount,
            heartbeatSnapshot.IsolationBusySkipCount,
            heartbeatSnapshot.CircuitSkipCount,
            shardRuntimeMetrics.TotalCircuitStateCount,
            heartbeatSnapshot.CircuitStateTrimCount,
            heartbeatSnapshot.TimeoutCount,
            heartbeatSnapshot.TimedOutStillRunningCount,
            heartbeatSnapshot.TimedOutCompletionErrorCount,
            heartbeatSnapshot.DispatchErrorCount,
            heartbeatSnapshot.ExecuteErrorCount,
            heartbeatSnapshot.QueueWaitAverageMilliseconds.ToString("0.##"),
            heartbeatSnapshot.QueueWaitMaxMilliseconds,
            heartbeatSnapshot.DispatchLagP50Milliseconds,
            heartbeatSnapshot.DispatchLagP95Milliseconds,
            heartbeatSnapshot.DispatchLagP99Milliseconds,
            heartbeatSnapshot.DispatchLagMaxMilliseconds,
            heartbeatSnapshot.DispatchLagAverageMilliseconds.ToString("0.##"),
            string.IsNullOrWhiteSpace(heartbeatSnapshot.HotJobs) ? "无" : heartbeatSnapshot.HotJobs
        );
    }

    /// <summary>
    /// Every heartbeat is logged while there is backlog, deferred execution or a risk reported by
    /// the metrics. Quiet heartbeats are sampled: with HeartbeatNormalSampleCount 5, only every
    /// fifth quiet one is logged, and a value of 1 or less logs all of them.
    /// </summary>
    private bool ShouldLogHeartbeat(
        int pendingCommandCount,
        int totalQueueLength,
        int deferredExecutionCount,
        int overdueDeferredExecutionCount
    )
    {
        if (
            pendingCommandCount > 0
            || totalQueueLength > 0
            || deferredExecutionCount > 0
            || overdueDeferredExecutionCount > 0
            || _heartbeatMetrics.HasRisk()
        )
        {
            return true;
        }

        var sampleCount = _options.HeartbeatNormalSampleCount;
        return sampleCount <= 1
            || Interlocked.Increment(ref _heartbeatNormalSampleIndex) % sampleCount == 0;
    }

    /// <summary>
    /// Sums queue lengths and circuit states across shards and keeps the largest single queue and
    /// the oldest deferred age. A single sample timestamp is used for every shard, so the ages are
    /// comparable.
    /// </summary>
    private RuntimeShardMetrics CollectShardRuntimeMetrics(bool enforceOverdue)
    {
        var totalQueueLength = 0;
        var maxQueueLength = 0;
        var totalCircuitStateCount = 0;
        var deferredExecutionCount = 0;
        long maxDeferredExecutionAgeMilliseconds = 0;
        var overdueDeferredExecutionCount = 0;
        long overdueCircuitOpenCount = 0;
        var sampledAt = Stopwatch.GetTimestamp();
        foreach (var shard in _shards)
        {
            var queueLength = shard.GetQueueLength();
            totalQueueLength += queueLength;
            totalCircuitStateCount += shard.GetCircuitStateCount();
            if (queueLength > maxQueueLength)
            {
                maxQueueLength = queueLength;
            }

            var deferredMetrics = shard.CollectDeferredExecutionMetrics(sampledAt, enforceOverdue);
            deferredExecutionCount += deferredMetrics.Count;
            maxDeferredExecutionAgeMilliseconds = Math.Max(
                maxDeferredExecutionAgeMilliseconds,
                deferredMetrics.MaxAgeMs
            );
            overdueDeferredExecutionCount += deferredMetrics.OverdueCount;
            overdueCircuitOpenCount += deferredMetrics.OverdueCircuitOpenCount;
        }

        return new RuntimeShardMetrics(
            totalQueueLength,
            maxQueueLength,
            totalCircuitStateCount,
            deferredExecutionCount,
            maxDeferredExecutionAgeMilliseconds,
            overdueDeferredExecutionCount,
            overdueCircuitOpenCount
        );
    }

    /// <summary>
    /// Writes collected jobs back into the slots of their NextTick. Canceled jobs and instances
    /// replaced in _jobMap by a later upsert are skipped, so a stale instance never returns to the
    /// wheel. The list is cleared for reuse.
    /// </summary>
    private void RequeueBatch(List<ScheduledRuntimeJob> scheduledJobs)
    {
        if (scheduledJobs.Count == 0)
        {
            return;
        }

        foreach (var scheduledJob in scheduledJobs)
        {
            if (scheduledJob.IsCanceled || !_jobMap.TryGetValue(scheduledJob.Job.Id, out var currentJob) || !ReferenceEquals(currentJob, scheduledJob))
            {
                continue;
            }

            _wheelSlots[(int)(scheduledJob.NextTick & _wheelMask)].Add(scheduledJob);
        }

        scheduledJobs.Clear();
    }

    /// <summary>
    /// Converts a span to Stopwatch ticks. The result is never below 1 and saturates at
    /// long.MaxValue.
    /// </summary>
    private static long ToStopwatchTicks(TimeSpan window)
    {
        var ticks = window.TotalSeconds * Stopwatch.Frequency;
        if (ticks <= 0)
        {
            return 1;
        }

        return ticks >= long.MaxValue
            ? long.MaxValue
            : (long)ticks;
    }

    /// <summary>
    /// Saturating addition. A non-positive duration returns the timestamp unchanged, and a sum past
    /// long.MaxValue is clamped to it.
    /// </summary>
    private static long AddTicks(long timestamp, long durationTicks)
    {
        if (durationTicks <= 0)
        {
            return timestamp;
        }

        var remaining = long.MaxValue - timestamp;
        return durationTicks >= remaining ? long.MaxValue : timestamp + durationTicks;
    }

    /// <summary>
    /// Lowers a counter by one with a compare-and-swap loop, stopping at zero. Unmatched decrements
    /// therefore cannot drive it negative.
    /// </summary>
    private static void TryDecrement(ref long value)
    {
        for (;;)
        {
            var current = Volatile.Read(ref value);
            if (current <= 0)
            {
                return;
            }

            if (Interlocked.CompareExchange(ref value, current - 1, current) == current)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Raises the target to the value only when the value is larger, retrying if another thread
    /// changed the target in between.
    /// </summary>
    private static void UpdateMax(ref long target, long value)
    {
        for (;;)
        {
            var current = Volatile.Read(ref target);
            if (value <= current)
            {
                return;
            }

            if (Interlocked.CompareExchange(ref target, value, current) == current)
            {
                return;
            }
        }
    }

    private static int ToNonNegativeInt(long value)
    {
        if (value <= 0)
        {
            return 0;
        }

        return value >= int.MaxValue ? int.MaxValue : (int)value;
    }

    /// <summary>
    /// Milliseconds since the start timestamp. A start of zero or below, or a clock that has not
    /// advanced, yields 0, and large results saturate at int.MaxValue.
    /// </summary>
    private static int GetElapsedMilliseconds(long startTimestamp)
    {
        return GetElapsedMilliseconds(startTimestamp, Stopwatch.GetTimestamp());
    }

    private static int GetElapsedMilliseconds(long startTimestamp, long nowTimestamp)
    {
        var elapsedTicks = startTimestamp <= 0 ? 0 : nowTimestamp - startTimestamp;
        if (elapsedTicks <= 0)
        {
            return 0;
        }

        var elapsedMilliseconds = elapsedTicks * 1000.0 / Stopwatch.Frequency;
        return elapsedMilliseconds >= int.MaxValue
            ? int.MaxValue
            : (int)elapsedMilliseconds;
    }

    /// <summary>
    /// A string hash that, unlike string.GetHashCode, is not randomized per process, so a key
    /// always maps to the same shard. int.MinValue is replaced because Math.Abs would throw on it.
    /// Example: "ab" with 4 shards gives 23*31+97 = 810, then 810*31+98 = 25208, and 25208 % 4 = 0.
    /// </summary>
    private static int HashToShard(string shardKey, int shardCount)
    {
        unchecked
        {
            var hash = 23;
            for (var index = 0; index < shardKey.Length; index++)
            {
                hash = hash * 31 + shardKey[index];
            }

            if (hash == int.MinValue)
            {
                hash = int.MaxValue;
            }

            return Math.Abs(hash) % shardCount;
        }
    }

    /// <summary>
    /// Validates a job and returns a new normalized instance. Blank ids or names, a missing
    /// delegate or an undefined kind throw. A non-positive due time becomes 1 ms, a non-positive
    /// timeout falls back to the due time, and a negative offset becomes 0. Blank shard and
    /// isolation keys default to the id.
    /// </summary>
    private static RuntimePeriodicJob NormalizeJob(RuntimePeriodicJob job)
    {
        ArgumentNullException.ThrowIfNull(job);
        if (string.IsNullOrWhiteSpace(job.Id))
        {
            throw new ArgumentException("运行时任务编号不能为空。", nameof(job));
        }

        if (string.IsNullOrWhiteSpace(job.Name))
        {
            throw new ArgumentException("运行时任务名称不能为空。", nameof(job));
        }

        ArgumentNullException.ThrowIfNull(job.ExecuteAsync);
        if (!Enum.IsDefined(job.Kind))
        {
            throw new ArgumentOutOfRangeException(nameof(job.Kind));
        }

        var dueMilliseconds = job.DueMilliseconds <= 0 ? 1 : job.DueMilliseconds;
        var timeoutMilliseconds = job.TimeoutMilliseconds <= 0 ? dueMilliseconds : job.TimeoutMilliseconds;
        var firstRunOffset = Math.Max(0, job.FirstRunOffsetMilliseconds);

        return new RuntimePeriodicJob
        {
            Id = job.Id,
            Name = job.Name,
            Kind = job.Kind,
            ExecuteAsync = job.ExecuteAsync,
            ShardKey = string.IsNullOrWhiteSpace(job.ShardKey) ? job.Id : job.ShardKey,
            IsolationKey = string.IsNullOrWhiteSpace(job.IsolationKey) ? job.Id : job.IsolationKey,
            IsCritical = job.IsCritical,
            DueMilliseconds = dueMilliseconds,
            FirstRunOffsetMilliseconds = firstRunOffset,
            TimeoutMilliseconds = timeoutMilliseconds
        };
    }

    /// <summary>
    /// Clamps every option into range. Wheel size and shard count are rounded up to powers of two
    /// so they can be indexed by masking.
    /// </summary>
    private static RuntimeSchedulerOptions NormalizeOptions(RuntimeSchedulerOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        var tickMilliseconds = Math.Clamp(options.TickMilliseconds, 1, WheelRestartMaxDelayMilliseconds);
        var wheelSize = NextPowerOfTwo(Math.Clamp(options.WheelSize, DispatchBufferTrimSlack, 1048576));
        // The dispatch budget is capped at twice the tick length, but never below 4 ms. Example: a
        // 10 ms tick allows at most 20 ms, and a 1 ms tick still allows 4 ms.
        var maxBudget = Math.Max(4, tickMilliseconds * 2);
        var dispatchBudgetMilliseconds = Math.Clamp(options.DispatchBudgetMillisecondsPerTick, 1, maxBudget);
        var shardQueueCapacity = Math.Clamp(options.ShardQueueCapacity, 256, 262144);

        return new RuntimeSchedulerOptions
        {
            TickMilliseconds = tickMilliseconds,
            WheelSize = wheelSize,
            ShardCount = NextPowerOfTwo(Math.Clamp(options.ShardCount, 1, 128)),
            WorkerCountPerShard = Math.Clamp(options.WorkerCountPerShard, 1, 16),
            ShardQueueCapacity = shardQueueCapacity,
            MaxDispatchPerTick = Math.Clamp(options.MaxDispatchPerTick, DispatchBufferTrimSlack, 100000),
            DispatchBudgetMillisecondsPerTick = dispatchBudgetMilliseconds,
            OverloadBackoffTicks = Math.Clamp(options.OverloadBackoffTicks, 1, DispatchBufferTrimSlack),
            CircuitBreakerFailureThreshold = Math.Clamp(options.CircuitBreakerFailureThreshold, 1, 20),
            CircuitBreakerOpenMilliseconds = Math.Clamp(options.CircuitBreakerOpenMilliseconds, WheelRestartDelayMilliseconds, 60000),
            CircuitBreakerHalfOpenSuccessThreshold = Math.Clamp(options.CircuitBreakerHalfOpenSuccessThreshold, 1, 20),
            CommandDrainPerTick = Math.Clamp(options.CommandDrainPerTick, 128, 50000),
            CommandQueueCapacity = Math.Clamp(options.CommandQueueCapacity, 1024, 262144),
            CommandOverflowQueueCapacity = Math.Clamp(options.CommandOverflowQueueCapacity, Math.Clamp(options.CommandQueueCapacity, 1024, 262144), 1048576),
            CriticalShardQueueCapacity = Math.Clamp(options.CriticalShardQueueCapacity, 128, shardQueueCapacity),
            CircuitStateTrimIntervalMilliseconds = Math.Clamp(options.CircuitStateTrimIntervalMilliseconds, WheelRestartMaxDelayMilliseconds, 300000),
            CircuitStateIdleMilliseconds = Math.Clamp(options.CircuitStateIdleMilliseconds, 10000, 3600000),
            CircuitStateTrimBatchSize = Math.Clamp(options.CircuitStateTrimBatchSize, 16, 4096),
            CircuitStateTrimScanLimit = Math.Clamp(options.CircuitStateTrimScanLimit, Math.Clamp(options.CircuitStateTrimBatchSize, 16, 4096), 65536),
            HeartbeatIntervalMilliseconds = Math.Clamp(options.HeartbeatIntervalMilliseconds, 200, 60000),
            HeartbeatNormalSampleCount = Math.Clamp(options.HeartbeatNormalSampleCount, 1, WheelRestartMaxDelayMilliseconds),
            StopTimeoutMilliseconds = Math.Clamp(options.StopTimeoutMilliseconds, WheelRestartMaxDelayMilliseconds, 60000),
            DispatchLagHistogramMaxMilliseconds = Math.Clamp(options.DispatchLagHistogramMaxMilliseconds, WheelRestartDelayMilliseconds, 10000)
        };
    }

    /// <summary>
    /// Rounds up to a power of two, leaving values that already are one unchanged. For example,
    /// 1000 becomes 1024. Callers clamp the input to at most 1048576 first, so the result fits in
    /// an int.
    /// </summary>
    private static int NextPowerOfTwo(int value)
    {
        return (int)BitOperations.RoundUpToPowerOf2((uint)value);
    }
}
