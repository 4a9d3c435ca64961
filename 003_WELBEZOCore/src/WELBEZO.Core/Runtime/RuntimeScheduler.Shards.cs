/*
 * Supplies the pieces a runtime shard uses to queue and guard jobs: per-job metric counters,
 * isolation gates, circuit breakers and the shard's queues. A RuntimeShard accepts items through
 * Enqueue. Enqueue coalesces duplicates by job id and writes into a bounded critical or normal
 * channel, and a critical item may fall back to the normal channel when its own is full. Start
 * launches the shard's workers on a token linked to the caller's. RuntimeIsolationGateManager lets
 * one job at a time hold each isolation key, using per-partition locks, numbered leases and an
 * ordered list of waiting jobs that takes priority over callers that do not wait.
 * RuntimeCircuitRegistry keeps a Closed, Open or HalfOpen state per key, opened by consecutive
 * failures or by the shard when a deferred execution stays past its threshold, and trims idle
 * states in bounded batches. RuntimeJobMetric accumulates counts and durations under a lock until
 * SnapshotAndReset hands them out and zeros them.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading.Channels;

using Microsoft.Extensions.Logging;

namespace WELBEZO.Core.Runtime;

/// <summary>
/// 提供运行时调度器。
/// </summary>
public sealed partial class RuntimeScheduler : IAsyncDisposable
{
    /// <summary>
    /// 定义运行时任务指标快照。
    /// </summary>
    private readonly partial record struct RuntimeJobMetricSnapshot;

    /// <summary>
    /// 提供运行时任务指标。
    /// </summary>
    private sealed class RuntimeJobMetric
    {
        /// <summary>
        /// 成功数量。
        /// </summary>
        private long _success;
        /// <summary>
        /// 超时数量。
        /// </summary>
        private long _timeout;
        /// <summary>
        /// 错误数量。
        /// </summary>
        private long _error;
        /// <summary>
        /// 队列样本数量。
        /// </summary>
        private long _queueCount;
        /// <summary>
        /// 队列总延迟。
        /// </summary>
        private long _queueTotal;
        /// <summary>
        /// 队列最大延迟。
        /// </summary>
        private long _queueMax;
        /// <summary>
        /// 执行总耗时。
        /// </summary>
        private long _executeTotal;
        /// <summary>
        /// 执行最大耗时。
        /// </summary>
        private long _executeMax;
        /// <summary>
        /// 指标锁。
        /// </summary>
        private readonly Lock _gate = new();

        /// <summary>
        /// 记录队列等待时间。
        /// </summary>
        /// <param name="milliseconds">等待毫秒数。</param>
        public void RecordQueueWait(int milliseconds)
        {
            // One lock guards all eight counters, so a concurrent SnapshotAndReset sees the count,
            // total and maximum of the same samples together. Queue waits are stored as given;
            // only execution times are clamped at zero.
            lock (_gate)
            {
                _queueCount++;
                _queueTotal += milliseconds;
                // The maximum holds the largest wait since the last reset; for example, waits of
                // 4, 12 and 7 ms leave count 3, total 23 and max 12.
                _queueMax = Math.Max(_queueMax, milliseconds);
            }
        }

        /// <summary>
        /// 记录成功执行。
        /// </summary>
        /// <param name="milliseconds">执行毫秒数。</param>
        public void RecordSuccess(int milliseconds)
        {
            // Each outcome bumps its own counter and then shares RecordElapsed, so success plus
            // timeout plus error equals the number of samples in the execution total.
            lock (_gate)
            {
                _success++;
                // RecordElapsed takes no lock of its own and is only called from inside the _gate
                // lock held by the Record methods.
                RecordElapsed(milliseconds);
            }
        }

        /// <summary>
        /// 记录超时执行。
        /// </summary>
        /// <param name="milliseconds">执行毫秒数。</param>
        public void RecordTimeout(int milliseconds)
        {
            lock (_gate)
            {
                _timeout++;
                RecordElapsed(milliseconds);
            }
        }

        /// <summary>
        /// 记录错误执行。
        /// </summary>
        /// <param name="milliseconds">执行毫秒数。</param>
        public void RecordError(int milliseconds)
        {
            lock (_gate)
            {
                _error++;
                RecordElapsed(milliseconds);
            }
        }

        /// <summary>
        /// 记录执行耗时。
        /// </summary>
        /// <param name="milliseconds">执行毫秒数。</param>
        private void RecordElapsed(int milliseconds)
        {
            // A negative duration is counted as 0 ms, so it can neither lower the total nor the
            // maximum.
            milliseconds = Math.Max(0, milliseconds);
            _executeTotal += milliseconds;
            _executeMax = Math.Max(_executeMax, milliseconds);
        }

        /// <summary>
        /// 读取并重置指标。
        /// </summary>
        /// <param name="name">任务名称。</param>
        public RuntimeJobMetricSnapshot SnapshotAndReset(string name)
        {
            lock (_gate)
            {
                // The arguments are positional, and the maxima come before the totals here
                // (queueMax before queueTotal, executeMax before executeTotal), unlike the field
                // order. Keep this call in step with the snapshot's parameter order when editing.
                RuntimeJobMetricSnapshot snapshot = new(
                    name,
                    _success,
                    _timeout,
                    _error,
                    _queueCount,
                    _queueMax,
                    _queueTotal,
                    _executeMax,
                    _executeTotal);
                // The reset happens under the same lock as the read, so no sample recorded in
                // between is lost or counted twice. The next interval starts from zero, including
                // the maxima.
                _success = _timeout = _error = _queueCount = _queueTotal = _queueMax = _executeTotal = _executeMax = 0;
                return snapshot;
            }
        }
    }

    /// <summary>
    /// 提供运行时隔离门管理器。
    /// </summary>
    private sealed class RuntimeIsolationGateManager
    {
        /// <summary>
        /// 隔离门分段。
        /// </summary>
        private readonly RuntimeIsolationGateManager.Partition[] _partitions;

        /// <summary>
        /// 初始化运行时隔离门管理器。
        /// </summary>
        /// <param name="partitions">隔离门分段数量。</param>
        public RuntimeIsolationGateManager(int partitions)
        {
            // Each Partition owns its own dictionary lock and lease counter, so keys in different
            // partitions do not contend. Enumerable.Range throws for a negative count.
            _partitions = Enumerable.Range(0, partitions)
                .Select(static _ => new RuntimeIsolationGateManager.Partition())
                .ToArray();
        }

        /// <summary>
        /// 分段隔离门定义。
        /// </summary>
        private sealed class Partition
        {
            /// <summary>
            /// 租约编号。
            /// </summary>
            internal long NextLease;

            /// <summary>
            /// 隔离门表。
            /// </summary>
            internal readonly Dictionary<string, RuntimeIsolationGateManager.Gate> Gates = new(StringComparer.Ordinal);
        }

        /// <summary>
        /// 隔离门定义。
        /// </summary>
        private struct Gate
        {
            /// <summary>
            /// 租约。
            /// </summary>
            public long Lease;

            /// <summary>
            /// 等待队列。
            /// </summary>
            public LinkedList<ScheduledRuntimeJob>? Waiters;
        }

        /// <summary>
        /// 获取隔离键对应的隔离门分段。
        /// </summary>
        /// <param name="key">隔离键。</param>
        private Partition GetPartition(string key)
        {
            // GetPartition is the only route to a Partition, so TryEnter, CancelWait and Exit for
            // one key meet under the same lock as long as HashToShard maps that key consistently.
            return _partitions[HashToShard(key, _partitions.Length)];
        }

        /// <summary>
        /// 尝试进入隔离门。
        /// </summary>
        /// <param name="key">隔离键。</param>
        public bool TryEnter(string key)
        {
            // In this non-waiting form the caller is never queued. It is refused whenever any job
            // is waiting on the key, even if the gate is free.
            return TryEnter(
                key,
                out _);
        }

        /// <summary>
        /// 尝试进入隔离门。
        /// </summary>
        /// <param name="key">隔离键。</param>
        /// <param name="lease">当前租约。</param>
        public bool TryEnter(
            string key,
            out long lease)
        {
            // A null job also skips the canceled check and all waiter bookkeeping below.
            return TryEnter(
                key,
                null,
                out lease);
        }

        /// <summary>
        /// 尝试进入隔离门。
        /// </summary>
        /// <param name="key">隔离键。</param>
        /// <param name="job">任务对象；为空时使用非等待模式。</param>
        /// <param name="lease">当前租约。</param>
        public bool TryEnter(
            string key,
            ScheduledRuntimeJob? job,
            out long lease)
        {
            if (job is not null)
            {
                // The job is tagged with this manager before the lock is taken, whether or not
                // entry succeeds. The volatile write makes the reference visible to other threads
                // that read IsolationGate.
                Volatile.Write(ref job.IsolationGate, this);
            }
            Partition partition = GetPartition(key);
            // The Gates dictionary itself serves as the partition lock. All reads and writes of
            // Gates, and of a job's IsolationWaiter node, happen under it.
            lock (partition.Gates)
            {
                lease = 0;
                // The cancel flag is checked under the lock, so a job canceled before this point
                // is neither granted the gate nor added to the waiters.
                if (job?.IsCanceled == true)
                {
                    return false;
                }

                // A missing key yields a default Gate, with Lease 0 and no waiters, meaning the
                // gate is free. Gate is a struct, so the local is a copy and every change must be
                // stored back into the dictionary.
                partition.Gates.TryGetValue(key, out Gate gate);
                // Entry needs a free gate (Lease 0) and nobody queued ahead: either the waiter
                // list is empty or this job heads it. A null job never matches a non-empty head,
                // which gives queued jobs priority over non-waiting callers.
                if (gate.Lease == 0
                    && (gate.Waiters?.First is not { Value: var firstWaiter } || ReferenceEquals(firstWaiter, job)))
                {
                    // A job that had queued leaves the list when it enters. Waiters is non-null
                    // here because the node came from this gate's list.
                    LinkedListNode<ScheduledRuntimeJob>? waiter = job?.IsolationWaiter;
                    if (waiter is not null)
                    {
                        gate.Waiters!.Remove(waiter);
                        job!.IsolationWaiter = null;
                    }

                    // The new lease is returned to the caller and must be passed back to Exit. For
                    // example, with the partition counter at 41 the job gets lease 42, and a later
                    // Exit(key, 41) from an older holder is ignored.
                    gate.Lease = lease = NextLease(partition);
                    // The gate is written back because it is a copy; without this the lease would
                    // be lost and the gate would still look free.
                    partition.Gates[key] = gate;
                    return true;
                }

                // A job that is already queued keeps its place, so a repeated failed attempt does
                // not add a second node.
                if (job is not null && job.IsolationWaiter is null)
                {
                    // The list is created on the first wait. The node is kept on the job so that
                    // CancelWait or a later successful TryEnter can remove it directly, without
                    // searching the list.
                    job.IsolationWaiter = (gate.Waiters ??= new()).AddLast(job);
                    // The gate is stored back so that a newly created Waiters list stays in the
                    // dictionary.
                    partition.Gates[key] = gate;
                }

                return false;
            }
        }

        /// <summary>
        /// 取消隔离门等待。
        /// </summary>
        /// <param name="job">任务对象。</param>
        public void CancelWait(ScheduledRuntimeJob job)
        {
            // The key is recomputed from the job: its isolation key, or its id when the isolation
            // key is null, empty or whitespace. A waiting job must therefore have called TryEnter
            // with this same key, or the lookup below reaches the wrong partition or gate.
            string key = string.IsNullOrWhiteSpace(job.Job.IsolationKey)
                ? job.Job.Id
                : job.Job.IsolationKey!;
            Partition partition = GetPartition(key);
            lock (partition.Gates)
            {
                LinkedListNode<ScheduledRuntimeJob>? waiter = job.IsolationWaiter;
                // There is nothing to do for a job that is not queued, including one that already
                // took the gate, since TryEnter cleared its node then.
                if (waiter is null)
                {
                    return;
                }

                // The indexer relies on the entry existing while it has waiters: Exit and this
                // method only remove an entry once its waiter list is empty.
                Gate gate = partition.Gates[key];
                gate.Waiters!.Remove(waiter);
                job.IsolationWaiter = null;
                // The entry is kept while a holder still has the lease or others still wait. No
                // write-back is needed because Waiters is a list reference shared with the stored
                // copy, and Lease is unchanged.
                if (gate.Lease == 0 && gate.Waiters.Count == 0)
                {
                    partition.Gates.Remove(key);
                }
            }
        }

        /// <summary>
        /// 退出隔离门。
        /// </summary>
        /// <param name="key">隔离键。</param>
        public void Exit(string key)
        {
            // A lease of 0 releases the gate no matter who holds it.
            Exit(key, 0);
        }

        /// <summary>
        /// 退出隔离门。
        /// </summary>
        /// <param name="key">隔离键。</param>
        /// <param name="lease">当前租约；为零时表示非等待模式。</param>
        public void Exit(
            string key,
            long lease)
        {
            Partition partition = GetPartition(key);
            lock (partition.Gates)
            {
                // The condition reads as: the entry is missing, or a non-zero lease no longer
                // matches. For example, a holder with lease 5 that exits after the gate was
                // re-leased as 6 returns here without affecting the newer holder.
                if (!partition.Gates.TryGetValue(
                        key, out Gate gate) || lease != 0 && gate.Lease != lease)
                {
                    return;
                }

                // Releasing only clears the lease. Waiting jobs are not woken here and take the
                // gate only through a later TryEnter.
                gate.Lease = 0;
                // This is true when the list is null or empty; the entry is then dropped so idle
                // keys do not pile up.
                if (gate.Waiters?.Count is not > 0)
                {
                    partition.Gates.Remove(key);
                    return;
                }

                // Waiters remain, so the freed gate is stored back with Lease 0 and kept for the
                // head waiter.
                partition.Gates[key] = gate;
            }
        }

        /// <summary>
        /// 负责生成下一个隔离门租约。
        /// </summary>
        /// <param name="partition">隔离门分段。</param>
        private static long NextLease(Partition partition)
        {
            // Leases count up per partition, and 0 is reserved to mean free. In unchecked
            // arithmetic the counter wraps from long.MaxValue to long.MinValue and later passes
            // through 0. For example, from -1 the first increment gives 0, which is skipped, and
            // the lease issued is 1.
            long lease = ++partition.NextLease;
            if (lease != 0)
            {
                return lease;
            }

            return ++partition.NextLease;
        }
    }

    /// <summary>
    /// 提供运行时熔断注册表。
    /// </summary>
    private sealed class RuntimeCircuitRegistry
    {
        /// <summary>
        /// 状态表。
        /// </summary>
        private readonly Dictionary<string, RuntimeCircuitRegistry.RuntimeCircuitState> _states = new(StringComparer.Ordinal);
        /// <summary>
        /// 清理键队列。
        /// </summary>
        private readonly Queue<string> _trimKeys = new();

        /// <summary>
        /// 获取状态数量。
        /// </summary>
        public int Count
        {
            get
            {
                // The count is read under the same lock as every mutation, so it reflects a
                // consistent state.
                lock (_states)
                {
                    return _states.Count;
                }
            }
        }

        /// <summary>
        /// 尝试判断是否允许执行。
        /// </summary>
        /// <param name="key">熔断键。</param>
        /// <param name="nowTimestamp">当前时间戳。</param>
        public RuntimeCircuitDecision TryAllow(
            string key,
            long nowTimestamp)
        {
            lock (_states)
            {
                // An unknown key is allowed without creating an entry, so lookups alone never grow
                // the registry; only RecordFailure and ForceOpen create state, through GetState.
                return _states.TryGetValue(key, out RuntimeCircuitState? state)
                    ? state.TryAllow(nowTimestamp)
                    : new RuntimeCircuitDecision(true, 0, false);
            }
        }

        /// <summary>
        /// 记录失败。
        /// </summary>
        /// <param name="key">熔断键。</param>
        /// <param name="nowTimestamp">当前时间戳。</param>
        /// <param name="failureThreshold">失败阈值。</param>
        /// <param name="openDurationTimestamp">熔断持续时间戳。</param>
        public RuntimeCircuitFailure RecordFailure(
            string key,
            long nowTimestamp,
            int failureThreshold,
            long openDurationTimestamp)
        {
            lock (_states)
            {
                // On the first failure for a key, GetState creates its state and queues the key
                // for trimming.
                return GetState(key).RecordFailure(
                    nowTimestamp,
                    failureThreshold,
                    openDurationTimestamp);
            }
        }

        /// <summary>
        /// 强制进入熔断状态。
        /// </summary>
        /// <param name="key">熔断键。</param>
        /// <param name="nowTimestamp">当前时间戳。</param>
        /// <param name="openDurationTimestamp">熔断持续时间戳。</param>
        public RuntimeCircuitFailure ForceOpen(
            string key,
            long nowTimestamp,
            long openDurationTimestamp)
        {
            lock (_states)
            {
                // Unlike RecordFailure, this opens the circuit whatever its current state or
                // failure count.
                return GetState(key).ForceOpen(
                    nowTimestamp,
                    openDurationTimestamp);
            }
        }

        /// <summary>
        /// 记录成功。
        /// </summary>
        /// <param name="key">熔断键。</param>
        /// <param name="halfOpenSuccessThreshold">半开成功阈值。</param>
        /// <param name="nowTimestamp">当前时间戳。</param>
        public void RecordSuccess(
            string key,
            int halfOpenSuccessThreshold,
            long nowTimestamp)
        {
            lock (_states)
            {
                // Successes for keys with no state are dropped, so a key that never failed gets no
                // entry.
                if (_states.TryGetValue(key, out RuntimeCircuitState? state))
                {
                    state.RecordSuccess(
                        halfOpenSuccessThreshold,
                        nowTimestamp);
                }
            }
        }

        /// <summary>
        /// 清理空闲状态。
        /// </summary>
        /// <param name="nowTimestamp">当前时间戳。</param>
        /// <param name="idleDurationTimestamp">空闲时间戳。</param>
        /// <param name="maxRemove">最大清理数量。</param>
        /// <param name="maxScan">最大扫描数量。</param>
        public int TrimIdle(
            long nowTimestamp,
            long idleDurationTimestamp,
            int maxRemove,
            int maxScan)
        {
            lock (_states)
            {
                int removed = 0;
                // Each call examines at most maxScan keys and removes at most maxRemove, which
                // bounds the time spent under the lock. For example, with 5 keys, maxScan 3 and
                // maxRemove 1, the loop stops after the first removal or after 3 keys, whichever
                // comes first.
                int toScan = Math.Min(maxScan, _trimKeys.Count);
                for (int i = 0; i < toScan && removed < maxRemove; i++)
                {
                    // Keys rotate through the queue. Each examined key is dequeued and, if kept,
                    // re-enqueued at the tail, so successive calls continue where the last one
                    // stopped.
                    string key = _trimKeys.Dequeue();
                    // The indexer assumes every queued key is still in _states. GetState adds to
                    // both together, and this loop is the only place that removes a key, taking it
                    // out of both.
                    if (_states[key].CanTrim(
                            nowTimestamp,
                            idleDurationTimestamp))
                    {
                        _states.Remove(key);
                        removed++;
                        continue;
                    }
                    _trimKeys.Enqueue(key);
                }
                return removed;
            }
        }

        /// <summary>
        /// 获取或创建状态。
        /// </summary>
        /// <param name="key">熔断键。</param>
        private RuntimeCircuitState GetState(string key)
        {
            // A key is enqueued exactly once, when its state is created, which keeps _trimKeys and
            // _states one-to-one.
            if (!_states.TryGetValue(key, out RuntimeCircuitState? state))
            {
                _states.Add(key, state = new());
                _trimKeys.Enqueue(key);
            }
            return state;
        }

        /// <summary>
        /// 定义运行时熔断状态。
        /// </summary>
        private sealed class RuntimeCircuitState
        {
            /// <summary>
            /// 熔断状态。
            /// </summary>
            private RuntimeCircuitStateType _state;
            /// <summary>
            /// 连续失败数量。
            /// </summary>
            private int _consecutiveFailures;
            /// <summary>
            /// 半开成功数量。
            /// </summary>
            private int _halfOpenSuccesses;
            /// <summary>
            /// 熔断到期时间戳。
            /// </summary>
            private long _openUntilTimestamp;
            /// <summary>
            /// 下次跳过日志时间戳。
            /// </summary>
            private long _nextSkipLogTimestamp;
            /// <summary>
            /// 最近使用时间戳。
            /// </summary>
            private long _lastTouchedTimestamp;

            /// <summary>
            /// 尝试判断是否允许执行。
            /// </summary>
            /// <param name="nowTimestamp">当前时间戳。</param>
            public RuntimeCircuitDecision TryAllow(long nowTimestamp)
            {
                // Every call counts as use for idle trimming, including calls that are denied.
                _lastTouchedTimestamp = nowTimestamp;
                if (_state != RuntimeCircuitStateType.Open)
                {
                    return new(true, 0, false);
                }

                if (nowTimestamp < _openUntilTimestamp)
                {
                    int remainingMilliseconds = GetRemainingMilliseconds(
                        _openUntilTimestamp - nowTimestamp);
                    // shouldLogSkip is true at most once per five-second SkipLogWindowTimestamp
                    // for each key. The first denial after opening always logs, because
                    // OpenCircuit sets the next log time to now.
                    bool shouldLogSkip = nowTimestamp >= _nextSkipLogTimestamp;
                    if (shouldLogSkip)
                    {
                        _nextSkipLogTimestamp = AddTicks(
                            nowTimestamp,
                            SkipLogWindowTimestamp);
                    }
                    return new(false, remainingMilliseconds, shouldLogSkip);
                }

                // The first call after expiry moves the circuit to HalfOpen and is allowed. Since
                // only Open denies, every later call is also allowed until a failure reopens the
                // circuit or enough successes close it.
                _state = RuntimeCircuitStateType.HalfOpen;
                _consecutiveFailures = 0;
                _halfOpenSuccesses = 0;
                return new(true, 0, false);
            }

            /// <summary>
            /// 记录失败。
            /// </summary>
            /// <param name="nowTimestamp">当前时间戳。</param>
            /// <param name="failureThreshold">失败阈值。</param>
            /// <param name="openDurationTimestamp">熔断持续时间戳。</param>
            public RuntimeCircuitFailure RecordFailure(
                long nowTimestamp,
                int failureThreshold,
                long openDurationTimestamp)
            {
                _lastTouchedTimestamp = nowTimestamp;
                // In HalfOpen a single failure reopens the circuit whatever the threshold,
                // reported as a failure count of 1.
                if (_state == RuntimeCircuitStateType.HalfOpen)
                {
                    int halfOpenOpenMilliseconds = OpenCircuit(
                        nowTimestamp,
                        openDurationTimestamp);
                    return new(1, halfOpenOpenMilliseconds, true);
                }

                // Failures accumulate both in Closed and in Open. With a threshold of 3, the first
                // two return counts 1 and 2 with no open time. The third opens the circuit,
                // returns 3 with the open time, and resets the counter to 0. A threshold of 1 or
                // less opens on the first failure.
                _consecutiveFailures++;
                if (_consecutiveFailures >= failureThreshold)
                {
                    // The count is copied here because OpenCircuit zeroes the counter.
                    int failureCount = _consecutiveFailures;
                    int openMilliseconds = OpenCircuit(
                        nowTimestamp,
                        openDurationTimestamp);
                    return new(failureCount, openMilliseconds, true);
                }

                return new(_consecutiveFailures, 0, false);
            }

            /// <summary>
            /// 强制进入熔断状态。
            /// </summary>
            /// <param name="nowTimestamp">当前时间戳。</param>
            /// <param name="openDurationTimestamp">熔断持续时间戳。</param>
            public RuntimeCircuitFailure ForceOpen(
                long nowTimestamp,
                long openDurationTimestamp)
            {
                _lastTouchedTimestamp = nowTimestamp;
                int openMilliseconds = OpenCircuit(
                    nowTimestamp,
                    openDurationTimestamp);
                // Reports a failure count of 0, since no failure was counted for this open.
                return new(0, openMilliseconds, true);
            }

            /// <summary>
            /// 记录成功。
            /// </summary>
            /// <param name="halfOpenSuccessThreshold">半开成功阈值。</param>
            /// <param name="nowTimestamp">当前时间戳。</param>
            public void RecordSuccess(
                int halfOpenSuccessThreshold,
                long nowTimestamp)
            {
                _lastTouchedTimestamp = nowTimestamp;
                // Open has no case, so a success reported while the circuit is open changes only
                // the touch time.
                switch (_state)
                {
                    case RuntimeCircuitStateType.Closed:
                        _consecutiveFailures = 0;
                        break;
                    case RuntimeCircuitStateType.HalfOpen:
                        _halfOpenSuccesses++;
                        // With a threshold of 2, two successes after the half-open transition
                        // close the circuit. A failure in between reopens it, and the count starts
                        // over after the next expiry.
                        if (_halfOpenSuccesses >= halfOpenSuccessThreshold)
                        {
                            CloseCircuit();
                        }
                        break;
                }
            }

            /// <summary>
            /// 判断是否可以清理。
            /// </summary>
            /// <param name="nowTimestamp">当前时间戳。</param>
            /// <param name="idleDurationTimestamp">空闲时间戳。</param>
            public bool CanTrim(
                long nowTimestamp,
                long idleDurationTimestamp)
            {
                // An open circuit is not trimmed before its expiry, however long it has been idle,
                // so dropping state cannot end an open period early.
                if (_state == RuntimeCircuitStateType.Open
                    && nowTimestamp < _openUntilTimestamp)
                {
                    return false;
                }

                // The current time must be strictly later than the last touch, so with an idle
                // duration of 0 a state touched at the current timestamp is still kept.
                return nowTimestamp > _lastTouchedTimestamp
                    && nowTimestamp - _lastTouchedTimestamp >= idleDurationTimestamp;
            }

            /// <summary>
            /// 打开熔断状态。
            /// </summary>
            /// <param name="nowTimestamp">当前时间戳。</param>
            /// <param name="openDurationTimestamp">熔断持续时间戳。</param>
            private int OpenCircuit(
                long nowTimestamp,
                long openDurationTimestamp)
            {
                _state = RuntimeCircuitStateType.Open;
                _consecutiveFailures = 0;
                _halfOpenSuccesses = 0;
                // A zero or negative duration is raised to one tick. A TryAllow at the same
                // timestamp is then still denied, and the reported open time is at least 1 ms.
                long effectiveOpenDurationTimestamp = openDurationTimestamp <= 0
                    ? 1
                    : openDurationTimestamp;
                _openUntilTimestamp = AddTicks(
                    nowTimestamp,
                    effectiveOpenDurationTimestamp);
                // Setting the next log time to now makes the first denial after opening log.
                _nextSkipLogTimestamp = nowTimestamp;
                // This reports the full effective duration, since none of it has elapsed yet.
                return GetRemainingMilliseconds(effectiveOpenDurationTimestamp);
            }

            /// <summary>
            /// 关闭熔断状态。
            /// </summary>
            private void CloseCircuit()
            {
                // All counters and timestamps are cleared except _lastTouchedTimestamp, so idle
                // trimming still measures from the last use.
                _state = RuntimeCircuitStateType.Closed;
                _consecutiveFailures = 0;
                _halfOpenSuccesses = 0;
                _openUntilTimestamp = 0;
                _nextSkipLogTimestamp = 0;
            }

            /// <summary>
            /// 获取剩余毫秒。
            /// </summary>
            /// <param name="remainingTimestamp">剩余时间戳。</param>
            private static int GetRemainingMilliseconds(long remainingTimestamp)
            {
                // A zero or negative remaining time reports 0 ms.
                if (remainingTimestamp <= 0)
                {
                    return 0;
                }

                // Ticks are converted using Stopwatch.Frequency and rounded up. For example, at
                // 10,000,000 ticks per second, 25,000 ticks is 2.5 ms and reports 3. Any positive
                // remainder reports at least 1 ms.
                double remainingMilliseconds =
                    Math.Ceiling(remainingTimestamp * 1000.0 / Stopwatch.Frequency);
                // Clamping at int.MaxValue keeps very long durations from overflowing the int
                // cast.
                return (int)Math.Clamp(
                    remainingMilliseconds,
                    1d,
                    int.MaxValue);
            }
            /// <summary>
            /// 保存熔断跳过日志窗口。
            /// </summary>
            private static readonly long SkipLogWindowTimestamp = ToStopwatchTicks(TimeSpan.FromSeconds(5));
        }
        /// <summary>
        /// 定义运行时熔断状态类型。
        /// </summary>
        private enum RuntimeCircuitStateType
        {
            /// <summary>
            /// 关闭状态。
            /// </summary>
            Closed,
            /// <summary>
            /// 打开状态。
            /// </summary>
            Open,
            /// <summary>
            /// 半开状态。
            /// </summary>
            HalfOpen
        }
    }

    /// <summary>
    /// 提供运行时分片。
    /// </summary>
    private sealed partial class RuntimeShard : IDisposable
    {
        /// <summary>
        /// 分片编号。
        /// </summary>
        private readonly int _shardId;
        /// <summary>
        /// 队列信号。
        /// </summary>
        private readonly SemaphoreSlim _queueSignal = new(0);
        /// <summary>
        /// 工作线程数量。
        /// </summary>
        private readonly int _workerCount;
        /// <summary>
        /// 普通队列容量。
        /// </summary>
        private readonly int _normalQueueCapacity;
        /// <summary>
        /// 关键队列容量。
        /// </summary>
        private readonly int _criticalQueueCapacity;
        /// <summary>
        /// 定义运行时调度器日志记录实例。
        /// </summary>
        private readonly ILogger<RuntimeScheduler> _logger;
        /// <summary>
        /// 定义运行时心跳时钟指标实例。
        /// </summary>
        private readonly RuntimeHeartbeatMetrics _metrics;
        /// <summary>
        /// 普通队列。
        /// </summary>
        private readonly Channel<RuntimeShardItem> _normalChannel;
        /// <summary>
        /// 关键队列。
        /// </summary>
        private readonly Channel<RuntimeShardItem> _criticalChannel;
        /// <summary>
        /// 待执行任务键。
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _pendingJobs = new(StringComparer.Ordinal);
        /// <summary>
        /// 隔离门管理器。
        /// </summary>
        private readonly RuntimeIsolationGateManager _isolationGateManager;
        /// <summary>
        /// 队列长度。
        /// </summary>
        private long _queueLength;
        /// <summary>
        /// 队列拒绝日志时间戳。
        /// </summary>
        private long _nextQueueRejectLogTimestamp;
        /// <summary>
        /// 工作线程恢复日志时间戳。
        /// </summary>
        private long _nextWorkerRecoverLogTimestamp;
        /// <summary>
        /// 熔断失败阈值。
        /// </summary>
        private readonly int _circuitFailureThreshold;
        /// <summary>
        /// 隔离重入执行回调。
        /// </summary>
        private readonly Action<RuntimeShardItem> _retryIsolation;
        /// <summary>
        /// 熔断半开成功阈值。
        /// </summary>
        private readonly int _circuitHalfOpenSuccessThreshold;
        /// <summary>
        /// 熔断持续时间戳。
        /// </summary>
        private readonly long _circuitOpenDurationTimestamp;
        /// <summary>
        /// 熔断清理间隔时间戳。
        /// </summary>
        private readonly long _circuitTrimIntervalTimestamp;
        /// <summary>
        /// 熔断空闲时间戳。
        /// </summary>
        private readonly long _circuitIdleDurationTimestamp;
        /// <summary>
        /// 熔断清理批次大小。
        /// </summary>
        private readonly int _circuitTrimBatchSize;
        /// <summary>
        /// 熔断清理扫描上限。
        /// </summary>
        private readonly int _circuitTrimScanLimit;
        /// <summary>
        /// 定义延迟执行超时倍数。
        /// </summary>
        private const int DeferredExecutionOverdueMultiplier = 3;
        /// <summary>
        /// 定义延迟执行最小超时毫秒数。
        /// </summary>
        private const int MinDeferredExecutionOverdueMilliseconds = 1_000;
        /// <summary>
        /// 定义延迟执行最大超时毫秒数。
        /// </summary>
        private const int MaxDeferredExecutionOverdueMilliseconds = 300_000;
        /// <summary>
        /// 关联取消源。
        /// </summary>
        private CancellationTokenSource? _linkedTokenSource;
        /// <summary>
        /// 熔断清理时间戳。
        /// </summary>
        private long _nextCircuitTrimTimestamp;
        /// <summary>
        /// 超龄延期释放熔断计数。
        /// </summary>
        private long _overdueDeferredCircuitOpenCount;
        /// <summary>
        /// 运行时熔断注册表。
        /// </summary>
        private readonly RuntimeCircuitRegistry _circuitRegistry = new();
        /// <summary>
        /// 延迟排队任务。
        /// </summary>
        private readonly ConcurrentDictionary<string, DeferredExecutionState> _deferredExecutionByKey = new(StringComparer.Ordinal);
        /// <summary>
        /// 工作线程列表。
        /// </summary>
        private readonly List<Task> _workers = [];
        /// <summary>
        /// 工作线程集合锁。
        /// </summary>
        private readonly object _workerSyncRoot = new();
        /// <summary>
        /// 停机中的历史工作线程任务。
        /// </summary>
        private readonly List<Task> _retiredWorkers = [];

        /// <summary>
        /// 初始化运行时分片。
        /// </summary>
        /// <param name="shardId">分片编号。</param>
        /// <param name="options">调度器配置项。</param>
        /// <param name="logger">日志客户端对象。</param>
        /// <param name="metrics">运行时心跳时钟指标。</param>
        /// <param name="isolationGate">隔离门。</param>
        /// <param name="retryIsolation">隔离重入执行回调。</param>
        public RuntimeShard(
            int shardId,
            RuntimeSchedulerOptions options,
            ILogger<RuntimeScheduler> logger,
            RuntimeHeartbeatMetrics metrics,
            RuntimeIsolationGateManager isolationGate,
            Action<RuntimeShardItem> retryIsolation)
        {
            // Durations from the options are converted to Stopwatch ticks once here, so later
            // comparisons work directly on Stopwatch.GetTimestamp values.
            _retryIsolation = retryIsolation;
            _shardId = shardId;
            _workerCount = options.WorkerCountPerShard;
            _normalQueueCapacity = options.ShardQueueCapacity;
            _criticalQueueCapacity = options.CriticalShardQueueCapacity;
            _logger = logger;
            _metrics = metrics;
            _isolationGateManager = isolationGate;
            _circuitFailureThreshold = options.CircuitBreakerFailureThreshold;
            _circuitHalfOpenSuccessThreshold = options.CircuitBreakerHalfOpenSuccessThreshold;
            _circuitOpenDurationTimestamp = ToStopwatchTicks(
                TimeSpan.FromMilliseconds(options.CircuitBreakerOpenMilliseconds));
            _circuitTrimIntervalTimestamp = ToStopwatchTicks(
                TimeSpan.FromMilliseconds(options.CircuitStateTrimIntervalMilliseconds));
            _circuitIdleDurationTimestamp = ToStopwatchTicks(
                TimeSpan.FromMilliseconds(options.CircuitStateIdleMilliseconds));
            _circuitTrimBatchSize = options.CircuitStateTrimBatchSize;
            _circuitTrimScanLimit = options.CircuitStateTrimScanLimit;
            // The first circuit trim becomes due one interval after construction.
            _nextCircuitTrimTimestamp = AddTicks(
                Stopwatch.GetTimestamp(),
                _circuitTrimIntervalTimestamp);
            // In Wait mode a full channel does not drop items; a write that cannot wait fails
            // instead. Both channels accept concurrent writers and readers.
            _normalChannel = Channel.CreateBounded<RuntimeShardItem>(
                new BoundedChannelOptions(_normalQueueCapacity)
                {
                    AllowSynchronousContinuations = false,
                    SingleWriter = false,
                    SingleReader = false,
                    FullMode = BoundedChannelFullMode.Wait
                });
            _criticalChannel = Channel.CreateBounded<RuntimeShardItem>(
                new BoundedChannelOptions(_criticalQueueCapacity)
                {
                    AllowSynchronousContinuations = false,
                    SingleWriter = false,
                    SingleReader = false,
                    FullMode = BoundedChannelFullMode.Wait
                });
        }

        /// <summary>
        /// 启动当前对象或服务流程。
        /// </summary>
        /// <param name="outerToken">外部取消令牌。</param>
        public void Start(CancellationToken outerToken)
        {
            // All worker bookkeeping is guarded by _workerSyncRoot. Finished retired workers are
            // pruned first so they do not block a restart.
            lock (_workerSyncRoot)
            {
                TrimRetiredWorkersNoLock();
                // The shard restarts only after every previous worker has finished.
                if (_workers.Count > 0 || _retiredWorkers.Count > 0)
                {
                    throw new InvalidOperationException(
                        $"Runtime shard [{_shardId}] still has active workers.");
                }

                // The linked source is canceled when the outer token is, and it can also be
                // canceled on its own for this run of workers.
                CancellationTokenSource linkedTokenSource = CancellationTokenSource
                    .CreateLinkedTokenSource(outerToken);
                _linkedTokenSource = linkedTokenSource;

                for (int workerIndex = 0; workerIndex < _workerCount; workerIndex++)
                {
                    // The lambda captures the local source, not the field, so each worker keeps
                    // the token of the Start that created it even after _linkedTokenSource is
                    // replaced or cleared. Task.Run with an already canceled token does not start
                    // the worker.
                    _workers.Add(Task.Run(() =>
                        RunWorkerAsync(linkedTokenSource.Token), linkedTokenSource.Token));
                }
            }
        }

        /// <summary>
        /// 判断当前对象是否可以启动。
        /// </summary>
        public bool CanStart()
        {
            // This repeats Start's check and also requires that no deferred execution remains, so
            // a shard still holding deferred work reports that it cannot start.
            lock (_workerSyncRoot)
            {
                TrimRetiredWorkersNoLock();
                return _workers.Count == 0
                    && _retiredWorkers.Count == 0
                    && _deferredExecutionByKey.IsEmpty;
            }
        }

        /// <summary>
        /// 将任务加入当前队列。
        /// </summary>
        /// <param name="item">请求对象或参数集合。</param>
        public bool Enqueue(RuntimeShardItem item)
        {
            // A job id that is already marked pending is coalesced: the duplicate is counted and
            // reported as accepted, without a second queue entry.
            if (!_pendingJobs.TryAdd(
                    item.Job.Id,
                    0))
            {
                _metrics.RecordQueueCoalesced();
                return true;
            }

            // The mark is taken before writing, so two concurrent enqueues of the same id cannot
            // both be queued.
            if (!TryEnqueuePreferred(item))
            {
                // On failure the pending mark is removed, so a later Enqueue for the same job can
                // try again.
                RejectEnqueue(item);
                return false;
            }

            return true;
        }

        /// <summary>
        /// 获取队列长度。
        /// </summary>
        public int GetQueueLength()
        {
            // The counter is read with Volatile.Read and passed through ToNonNegativeInt, so
            // callers get an int even though the counter is a long.
            return ToNonNegativeInt(Volatile.Read(ref _queueLength));
        }

        /// <summary>
        /// 判断请求是否包含待执行任务。
        /// </summary>
        /// <param name="jobIds">待执行任务编号集合。</param>
        public bool HasPendingJob(IReadOnlyList<string> jobIds)
        {
            // The loop returns on the first id found pending; an empty list returns false.
            for (int index = 0; index < jobIds.Count; index++)
            {
                if (_pendingJobs.ContainsKey(jobIds[index]))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 获取熔断状态数量。
        /// </summary>
        public int GetCircuitStateCount()
        {
            return _circuitRegistry.Count;
        }

        /// <summary>
        /// 获取延期释放Metrics。
        /// </summary>
        /// <param name="nowTimestamp">当前Timestamp。</param>
        /// <param name="enforceOverdue">是否强制熔断并记录。</param>
        public RuntimeDeferredExecutionMetrics CollectDeferredExecutionMetrics(
            long nowTimestamp,
            bool enforceOverdue)
        {
            // This fast path applies when nothing is deferred; the overdue force-open count is
            // still reported.
            if (_deferredExecutionByKey.IsEmpty)
            {
                return new(0, 0, 0, OverdueDeferredCircuitOpenCount);
            }

            int overdue = 0;
            long maxElapsed = 0;
            // ConcurrentDictionary enumeration takes no lock and may see entries added or removed
            // meanwhile, so the count reported at the end can differ from the number of entries
            // examined.
            foreach (KeyValuePair<string, DeferredExecutionState> item in _deferredExecutionByKey)
            {
                DeferredExecutionState state = item.Value;
                // For example, a state that started 4,200 ms ago with an overdue threshold of
                // 3,000 ms counts as overdue; one at 2,000 ms only raises maxElapsed.
                int elapsed = GetElapsedMilliseconds(state.StartTimestamp, nowTimestamp);
                maxElapsed = Math.Max(maxElapsed, elapsed);
                if (elapsed < state.OverdueMilliseconds)
                {
                    continue;
                }

                overdue++;
                // Overdue states are counted either way. The force-open and its log happen only
                // when enforcing and only when MarkOverdueHandled returns true.
                if (enforceOverdue && state.MarkOverdueHandled())
                {
                    ForceOpenOverdueDeferredExecution(
                        item.Key,
                        state,
                        elapsed,
                        nowTimestamp);
                }
            }

            return new(
                _deferredExecutionByKey.Count,
                maxElapsed,
                overdue,
                OverdueDeferredCircuitOpenCount);
        }

        /// <summary>
        /// 执行超时处理。
        /// </summary>
        /// <param name="isolationKey">隔离Key。</param>
        /// <param name="state">运行时状态客户端对象。</param>
        /// <param name="elapsedMilliseconds">运行时任务从开始执行到当前统计的耗时。</param>
        /// <param name="nowTimestamp">当前Timestamp。</param>
        private void ForceOpenOverdueDeferredExecution(
            string isolationKey,
            DeferredExecutionState state,
            int elapsedMilliseconds,
            long nowTimestamp)
        {
            // The circuit is keyed by the job id. The isolation key that keys the deferred
            // dictionary is used here only for the log.
            RuntimeCircuitFailure failure = _circuitRegistry.ForceOpen(
                state.JobId,
                nowTimestamp,
                _circuitOpenDurationTimestamp);
            // Incremented with Interlocked so concurrent collectors do not lose counts; the
            // property reads it with Volatile.Read.
            Interlocked.Increment(ref _overdueDeferredCircuitOpenCount);
            // Logged at Error, or at Debug while a debugger is attached, together with the open
            // time returned by ForceOpen.
            _logger.Log(
                Debugger.IsAttached ? LogLevel.Debug : LogLevel.Error,
                "运行时延期释放任务超龄：分片[{Shard}] 任务[{JobName}] 编号[{JobId}] "
                    + "隔离键[{IsolationKey}] 滞留[{Elapsed}ms] 阈值[{Threshold}ms]，"
                    + "已升级熔断[{OpenMs}ms]，需要检查任务委托是否响应 CancellationToken。",
                _shardId,
                state.JobName,
                state.JobId,
                isolationKey,
                elapsedMilliseconds,
                state.OverdueMilliseconds,
                failure.OpenMilliseconds);
        }

        /// <summary>
        /// 获取超龄延期释放熔断计数。
        /// </summary>
        public long OverdueDeferredCircuitOpenCount
        {
            get { return Volatile.Read(ref _overdueDeferredCircuitOpenCount); }
        }

        /// <summary>
        /// 释放当前分片占用的资源。
        /// </summary>
        public void Dispose()
        {
            // The writers are completed before draining, so nothing can be written after the
            // channels are emptied; the critical channel is completed first.
            _criticalChannel.Writer.TryComplete();
            _normalChannel.Writer.TryComplete();
            // Draining clears the pending marks of queued jobs, resets the queue length and takes
            // back leftover signals.
            ClearPendingQueues();
            lock (_workerSyncRoot)
            {
                // The source and the retired list are changed under the worker lock, as in Start.
                // Running workers are not awaited here, and retired workers are forgotten.
                _linkedTokenSource?.Dispose();
                _linkedTokenSource = null;
                _retiredWorkers.Clear();
            }
            // The semaphore is disposed last, after its count has been drained.
            _queueSignal.Dispose();
        }

        /// <summary>
        /// 负责移除已完成的退休工作线程。
        /// </summary>
        private void TrimRetiredWorkersNoLock()
        {
            // The loop runs backwards so RemoveAt does not shift entries not yet visited. Callers
            // must hold _workerSyncRoot.
            for (int index = _retiredWorkers.Count - 1; index >= 0; index--)
            {
                if (_retiredWorkers[index].IsCompleted)
                {
                    _retiredWorkers.RemoveAt(index);
                }
            }
        }

        /// <summary>
        /// 负责清理待处理队列。
        /// </summary>
        private void ClearPendingQueues()
        {
            DrainChannel(_criticalChannel.Reader);
            DrainChannel(_normalChannel.Reader);
            // The queue length is set to 0 once both channels are empty, rather than decremented
            // per drained item.
            Interlocked.Exchange(ref _queueLength, 0);
            // Leftover semaphore counts would stand for items that no longer exist.
            DrainQueueSignal();
        }

        /// <summary>
        /// 清空通道。
        /// </summary>
        /// <param name="reader">输入读取器对象。</param>
        private void DrainChannel(ChannelReader<RuntimeShardItem> reader)
        {
            while (reader.TryRead(out RuntimeShardItem item))
            {
                CompletePending(item.Job.Id);
            }
        }

        /// <summary>
        /// 释放队列信号。
        /// </summary>
        private void DrainQueueSignal()
        {
            // Permits are taken one at a time with a zero timeout until none are left. Wait(0)
            // returns false instead of blocking if another thread took the last one.
            do
            {
            } while (_queueSignal.CurrentCount > 0 && _queueSignal.Wait(0));
        }

        /// <summary>
        /// 尝试将队列任务加入优先队列。
        /// </summary>
        /// <param name="item">请求对象或参数集合。</param>
        private bool TryEnqueuePreferred(RuntimeShardItem item)
        {
            // Critical jobs try the critical channel first. Normal jobs have only the normal
            // channel and are rejected when it is full.
            ChannelWriter<RuntimeShardItem> preferred = item.Job.IsCritical
                ? _criticalChannel.Writer
                : _normalChannel.Writer;
            if (TryWriteQueue(
                    preferred,
                    item))
            {
                return true;
            }

            // The fallback is tried only for critical jobs.
            return item.Job.IsCritical && TryFallbackCriticalToNormal(item);
        }

        /// <summary>
        /// 拒绝任务进入队列。
        /// </summary>
        /// <param name="item">请求对象或参数集合。</param>
        private void RejectEnqueue(RuntimeShardItem item)
        {
            // Removing the pending mark undoes the TryAdd in Enqueue.
            _pendingJobs.TryRemove(
                item.Job.Id,
                out _);
            // The rejection is counted before the rate-limited log, so every rejection shows in
            // the metrics.
            _metrics.RecordQueueEnqueueReject(item.Job.IsCritical);
            TryLogQueueReject(
                item.Job.Id,
                item.Job.Name,
                item.Job.IsCritical);
        }

        /// <summary>
        /// 将新条目回退到普通队列。
        /// </summary>
        /// <param name="item">任务对象。</param>
        private bool TryFallbackCriticalToNormal(RuntimeShardItem item)
        {
            // Tries the normal channel, then the critical channel once more in case a slot has
            // freed meanwhile. The fallback metric counts a success through either write.
            if (!TryWriteQueue(
                    _normalChannel.Writer,
                    item)
                && !TryWriteQueue(
                    _criticalChannel.Writer,
                    item))
            {
                return false;
            }

            _metrics.RecordCriticalQueueFallbackSuccess();
            return true;
        }

        /// <summary>
        /// 尝试记录队列拒绝日志。
        /// </summary>
        /// <param name="jobId">运行时任务标识。</param>
        /// <param name="jobName">任务Name。</param>
        /// <param name="isCritical">是否关键任务。</param>
        private void TryLogQueueReject(
            string jobId,
            string jobName,
            bool isCritical)
        {
            // TryEnterWindow on _nextQueueRejectLogTimestamp limits this warning to one per
            // OverloadLogWindowTimestamp across all jobs of the shard.
            if (!TryEnterWindow(
                    ref _nextQueueRejectLogTimestamp,
                    OverloadLogWindowTimestamp))
            {
                return;
            }

            // The capacity shown follows the job's criticality, so a critical job rejected after
            // the normal-channel fallback reports the critical capacity.
            _logger.Log(
                Debugger.IsAttached ? LogLevel.Debug : LogLevel.Warning,
                "运行时任务入队被拒绝：分片[{Shard}] 任务[{JobName}] 编号[{JobId}] "
                + "关键任务[{IsCritical}]，队列容量[{QueueCapacity}]已满，任务将回退重排。",
                _shardId,
                jobName,
                jobId,
                isCritical,
                isCritical ? _criticalQueueCapacity : _normalQueueCapacity);
        }
    }
}
