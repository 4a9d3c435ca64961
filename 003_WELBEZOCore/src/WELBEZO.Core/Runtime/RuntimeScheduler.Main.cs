/*
 * Runs periodic jobs on a timing wheel. A background loop turns a PeriodicTimer and the stopwatch
 * into a tick counter, dispatches every tick it has fallen behind on one at a time, and rebases
 * when it is more than a whole wheel behind. Callers never touch the job map directly: Upsert and
 * RemoveAsync submit commands keyed by job id, and DrainCommands applies them on the wheel thread,
 * or inline while no wheel task exists. Start, StopAsync and DisposeAsync change the lifecycle
 * state under one lock. Execution goes to shards built in the constructor, which share one metrics
 * object and one isolation gate.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace WELBEZO.Core.Runtime;

/// <summary>
/// 运行时调度器主体：字段、构造、启动/停止、作业增删、健康快照与时间轮循环。
/// Runtime scheduler main part: fields, construction, start/stop, job upsert/remove, health snapshot and the wheel loop.
/// </summary>
public sealed partial class RuntimeScheduler : IAsyncDisposable
{
    #region 常量 / Constants

    /// <summary>每刻度在时间预算生效前的最少派发数 / minimum dispatches per tick before the time budget applies.</summary>
    private const int MinDispatchBeforeBudget = 16;

    /// <summary>缓冲区裁剪余量 / buffer trim slack.</summary>
    private const int DispatchBufferTrimSlack = 64;

    /// <summary>时间轮异常重启的初始延迟毫秒数 / first restart delay of the wheel loop.</summary>
    private const int WheelRestartDelayMilliseconds = 100;

    /// <summary>时间轮异常重启的最大延迟毫秒数 / maximal restart delay of the wheel loop.</summary>
    private const int WheelRestartMaxDelayMilliseconds = 1000;

    #endregion

    #region 字段 / Fields

    private readonly ILogger<RuntimeScheduler> _logger;
    private readonly RuntimeSchedulerOptions _options;
    private readonly RuntimeShard[] _shards;
    private readonly RuntimeHeartbeatMetrics _heartbeatMetrics;
    /// <summary>
    /// One job list per wheel slot, WheelSize lists in all, each created empty by the constructor.
    /// </summary>
    private readonly List<ScheduledRuntimeJob>[] _wheelSlots;
    /// <summary>
    /// Holds WheelSize − 1; ANDing a tick with it gives the tick modulo WheelSize when WheelSize is
    /// a power of two, e.g. size 512 gives mask 511, and tick 1025 &amp; 511 = 1.
    /// </summary>
    private readonly long _wheelMask;

    /// <summary>作业表，仅时间轮线程访问 / job map, wheel thread only.</summary>
    private readonly Dictionary<string, ScheduledRuntimeJob> _jobMap = new(StringComparer.Ordinal);

    /// <summary>
    /// The pending command per job id; DrainCommands removes the entry when it reads that id's key,
    /// so a key read with no entry is skipped.
    /// </summary>
    private readonly ConcurrentDictionary<string, RuntimeControlCommand> _pendingCommands = new(StringComparer.Ordinal);
    /// <summary>
    /// Job ids whose key sits in a queue; DrainCommands removes the id before taking its command,
    /// so a command submitted after that point queues its key again.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _queuedCommandKeys = new(StringComparer.Ordinal);
    /// <summary>
    /// Together with the queue below, holds command keys kept outside the bounded channel; the two
    /// overflow counters reported by GetHealthSnapshot describe them.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _overflowCommandSet = new(StringComparer.Ordinal);
    private readonly ConcurrentQueue<string> _overflowCommandKeys = new();
    /// <summary>
    /// Single-reader channel of job-id keys; many threads may write to it, and its capacity is
    /// CommandQueueCapacity.
    /// </summary>
    private readonly Channel<string> _commandKeysChannel;
    /// <summary>
    /// Shard items handed back through the RetryIsolation callback that every shard receives in the
    /// constructor.
    /// </summary>
    private readonly ConcurrentQueue<RuntimeShardItem> _isolationRetries = new();
    private readonly List<ScheduledRuntimeJob> _requeueBuffer = [];
    private readonly List<ScheduledRuntimeJob> _normalDueBuffer = [];
    /// <summary>
    /// Serializes Start, StopAsync and the disposed-state change, and guards RemoveAsync's inline
    /// drain against a concurrent Start.
    /// </summary>
    private readonly object _lifecycleSyncRoot = new();
    /// <summary>
    /// The heartbeat interval converted to Stopwatch ticks, so it can be added directly to
    /// Stopwatch.GetTimestamp values.
    /// </summary>
    private readonly long _heartbeatIntervalTimestamp;

    private long _overflowCommandNodeCount;
    private long _overflowCommandCount;
    private long _activeJobCount;
    private long _lastTickElapsedMilliseconds;
    private long _maxTickElapsedMilliseconds;
    private long _nextOverloadLogTimestamp;
    private long _nextHeartbeatLogTimestamp;
    private long _heartbeatNormalSampleIndex;
    /// <summary>
    /// The last tick published by the wheel loop; it is written with Volatile.Write before that
    /// tick is dispatched, and the snapshot and RemoveAsync read it.
    /// </summary>
    private long _currentTick;

    /// <summary>
    /// Incremented on entry to DrainCommands and decremented in its finally block, so it is
    /// non-zero only while commands are being applied.
    /// </summary>
    private int _commandsApplying;
    private int _primaryCommandReadsSinceOverflow;
    private int _isStarted;
    private int _isDisposed;
    /// <summary>
    /// Holds a LifecycleState as an int so that Volatile.Read and Volatile.Write can be used on it.
    /// </summary>
    private int _lifecycleState;

    /// <summary>
    /// The token source of the current run; StopAsync detaches it so that the next Start creates a
    /// fresh one.
    /// </summary>
    private CancellationTokenSource? _tokenSource;
    private Task? _wheelTask;
    /// <summary>
    /// Once set, every later StopAsync call returns this same task instead of starting another
    /// stop.
    /// </summary>
    private Task? _stopTask;

    #endregion

    #region 构造 / Construction

    /// <summary>
    /// 初始化运行时调度器 / creates the runtime scheduler.
    /// </summary>
    /// <param name="logger">日志 / logger.</param>
    /// <param name="options">配置，空时使用默认值 / options, defaults when null.</param>
    public RuntimeScheduler(ILogger<RuntimeScheduler> logger, RuntimeSchedulerOptions? options = null)
    {
        // A null logger throws; null options fall back to defaults, and the result is then passed
        // through NormalizeOptions.
        ArgumentNullException.ThrowIfNull(logger);
        _logger = logger;
        _options = NormalizeOptions(options ?? new RuntimeSchedulerOptions());
        _heartbeatMetrics = new RuntimeHeartbeatMetrics(_options.DispatchLagHistogramMaxMilliseconds, _options.ShardCount);
        // The first heartbeat log falls due one heartbeat interval after construction.
        _heartbeatIntervalTimestamp = ToStopwatchTicks(TimeSpan.FromMilliseconds(_options.HeartbeatIntervalMilliseconds));
        _nextHeartbeatLogTimestamp = AddTicks(Stopwatch.GetTimestamp(), _heartbeatIntervalTimestamp);

        _wheelSlots = new List<ScheduledRuntimeJob>[_options.WheelSize];
        for (var index = 0; index < _wheelSlots.Length; index++)
        {
            _wheelSlots[index] = [];
        }

        _wheelMask = _options.WheelSize - 1;
        // In Wait mode a full channel makes TryWrite return false instead of dropping an item, and
        // disabling synchronous continuations keeps a writer from running the reader's
        // continuation inline.
        _commandKeysChannel = Channel.CreateBounded<string>(new BoundedChannelOptions(_options.CommandQueueCapacity)
        {
            SingleReader = true,
            SingleWriter = false,
            AllowSynchronousContinuations = false,
            FullMode = BoundedChannelFullMode.Wait
        });

        // 隔离门跨分片共享：同一隔离键在全部分片内互斥 / the isolation gate is shared by all shards.
        var isolationGate = new RuntimeIsolationGateManager(_options.ShardCount);
        _shards = new RuntimeShard[_options.ShardCount];
        for (var index = 0; index < _shards.Length; index++)
        {
            // Each shard gets its index, the shared options, logger and metrics, the common
            // isolation gate, and RetryIsolation as its retry callback.
            _shards[index] = new RuntimeShard(index, _options, _logger, _heartbeatMetrics, isolationGate, RetryIsolation);
        }
    }

    #endregion

    #region 生命周期 / Lifecycle

    /// <summary>
    /// 启动分片工作线程与时间轮 / starts the shard workers and the wheel loop.
    /// </summary>
    public void Start()
    {
        lock (_lifecycleSyncRoot)
        {
            ObjectDisposedException.ThrowIf(_isDisposed == 1, this);
            if (_lifecycleState == (int)LifecycleState.Running)
            {
                return;
            }

            // Refuses to start while a stop is in progress, after disposal, or while a wheel task
            // from an earlier run is still running.
            if (_lifecycleState != (int)LifecycleState.Stopped || _wheelTask is { IsCompleted: false })
            {
                throw new InvalidOperationException("运行时调度器仍在停止中，不能启动。");
            }

            // Every shard is checked before any of them starts, so a refusal never leaves some
            // shards running.
            foreach (var shard in _shards)
            {
                if (!shard.CanStart())
                {
                    throw new InvalidOperationException("运行时调度分片仍有未结束的工作线程，不能启动。");
                }
            }

            // A new token source for this run; the shards and the wheel loop all observe its
            // token.
            var tokenSource = new CancellationTokenSource();
            _tokenSource = tokenSource;
            foreach (var shard in _shards)
            {
                shard.Start(tokenSource.Token);
            }

            Volatile.Write(ref _isStarted, 1);
            Volatile.Write(ref _lifecycleState, (int)LifecycleState.Running);
            // CancellationToken.None ensures the task itself always starts; cancellation reaches
            // the loop only through the token passed to RunWheelAsync.
            _wheelTask = Task.Run(() => RunWheelAsync(tokenSource.Token), CancellationToken.None);
            _logger.LogInformation("运行时调度器已启动：刻度[{Tick}ms] 时间轮[{WheelSize}] 分片[{ShardCount}] 每分片线程[{WorkerCount}]。",
                _options.TickMilliseconds, _options.WheelSize, _options.ShardCount, _options.WorkerCountPerShard);
        }
    }

    /// <summary>
    /// 停止时间轮与分片；重复调用返回同一停止任务 / stops the wheel and the shards; repeated calls share one stop.
    /// </summary>
    public Task StopAsync()
    {
        lock (_lifecycleSyncRoot)
        {
            if (_stopTask != null)
            {
                return _stopTask;
            }

            // A scheduler that is not running has nothing to stop, and the call completes at once.
            if (_lifecycleState != (int)LifecycleState.Running)
            {
                return Task.CompletedTask;
            }

            // Moving to Stopping first makes a concurrent Start throw rather than start a second
            // run.
            Volatile.Write(ref _lifecycleState, (int)LifecycleState.Stopping);
            Volatile.Write(ref _isStarted, 0);
            // Continuations run asynchronously, so callers awaiting the stop do not run inline on
            // the thread that completes it.
            var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var tokenSource = _tokenSource;
            _tokenSource = null;
            _stopTask = completion.Task;
            // Not awaited; StopCoreAsync completes the task returned here.
            _ = StopCoreAsync(tokenSource, _wheelTask, completion);
            return completion.Task;
        }
    }

    /// <summary>
    /// 停止并释放调度器，未应用的命令以 false 结束 / stops and releases the scheduler; unapplied commands end with false.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // Only the first call runs the body; a later call returns at once, even while the first is
        // still running.
        if (Interlocked.Exchange(ref _isDisposed, 1) != 0)
        {
            return;
        }

        await StopAsync().ConfigureAwait(false);
        lock (_lifecycleSyncRoot)
        {
            Volatile.Write(ref _lifecycleState, (int)LifecycleState.Disposed);
            // After this, writes to the command channel fail, so new command keys cannot be
            // queued.
            _commandKeysChannel.Writer.TryComplete();
        }

        foreach (var command in _pendingCommands.Values)
        {
            // Pending commands end with false, so RemoveAsync callers waiting on them see a failed
            // remove instead of hanging.
            command.Applied?.TrySetResult(false);
        }

        _pendingCommands.Clear();
        foreach (var job in _jobMap.Values)
        {
            // Cancels every job still held in the job map.
            job.Cancel();
        }

        foreach (var shard in _shards)
        {
            shard.Dispose();
        }
    }

    #endregion

    #region 作业 / Jobs

    /// <summary>
    /// 新增或替换周期作业（下一刻度生效）/ adds or replaces a periodic job (applied on the next tick).
    /// </summary>
    /// <param name="job">作业 / job.</param>
    /// <returns>命令是否被接受 / whether the command was accepted.</returns>
    public bool Upsert(RuntimePeriodicJob job)
    {
        // The job goes through NormalizeJob first; the result is only whether SubmitCommand
        // accepted the command, not whether it has been applied.
        return SubmitCommand(RuntimeControlCommand.CreateUpsert(NormalizeJob(job)));
    }

    /// <summary>
    /// 移除周期作业，并等待其正在排队或执行的一次结束 / removes a periodic job and waits until its queued or running pass has ended.
    /// </summary>
    /// <param name="jobId">作业编号 / job id.</param>
    /// <param name="cancellationToken">取消令牌 / cancellation token.</param>
    /// <returns>移除命令是否被应用 / whether the remove was applied.</returns>
    public async Task<bool> RemoveAsync(string jobId, CancellationToken cancellationToken = default)
    {
        // A null, empty or whitespace id throws before any command is submitted.
        ArgumentException.ThrowIfNullOrWhiteSpace(jobId);
        // DrainCommands completes this with true or false once the command is applied, and
        // DisposeAsync completes it with false.
        var applied = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!SubmitCommand(RuntimeControlCommand.CreateRemove(jobId, applied)))
        {
            return false;
        }

        lock (_lifecycleSyncRoot)
        {
            // 未运行时没有时间轮线程，直接在此应用命令 / no wheel thread while stopped: apply here.
            if (_lifecycleState == (int)LifecycleState.Stopped && _wheelTask == null)
            {
                DrainCommands(Volatile.Read(ref _currentTick));
            }
        }

        // Cancelling the token throws OperationCanceledException here; a false result means the
        // command failed or the scheduler was disposed.
        if (!await applied.Task.WaitAsync(cancellationToken).ConfigureAwait(false))
        {
            return false;
        }

        string[] jobIds = [jobId];
        // Polls once per tick interval until HasPendingJobs reports nothing left for this id.
        while (HasPendingJobs(jobIds))
        {
            await Task.Delay(_options.TickMilliseconds, cancellationToken).ConfigureAwait(false);
        }

        return true;
    }

    /// <summary>
    /// 获取调度器健康快照 / returns the scheduler health snapshot.
    /// </summary>
    public RuntimeSchedulerHealthSnapshot GetHealthSnapshot()
    {
        // Per-shard queue, circuit and deferred-execution figures folded into totals and maxima.
        var shardMetrics = CollectShardRuntimeMetrics(false);
        // Null until the first heartbeat report, in which case the window fields are 0 and HotJobs
        // is an empty string.
        var report = _heartbeatMetrics.LastReport;
        return new RuntimeSchedulerHealthSnapshot(
            Volatile.Read(ref _isStarted) != 0,
            Volatile.Read(ref _currentTick),
            ToNonNegativeInt(Volatile.Read(ref _activeJobCount)),
            _pendingCommands.Count,
            _queuedCommandKeys.Count,
            ToNonNegativeInt(Volatile.Read(ref _overflowCommandCount)),
            ToNonNegativeInt(Volatile.Read(ref _overflowCommandNodeCount)),
            shardMetrics.TotalQueueLength,
            shardMetrics.MaxQueueLength,
            shardMetrics.TotalCircuitStateCount,
            shardMetrics.DeferredExecutionCount,
            shardMetrics.MaxDeferredExecutionAgeMs,
            shardMetrics.OverdueDeferredExecutionCount,
            shardMetrics.OverdueDeferredCircuitOpenCount,
            Volatile.Read(ref _lastTickElapsedMilliseconds),
            Volatile.Read(ref _maxTickElapsedMilliseconds),
            _heartbeatMetrics.SlowTickCount,
            _heartbeatMetrics.WindowSlowTickCount,
            _heartbeatMetrics.WindowOverloadTickCount,
            _heartbeatMetrics.WindowQueueEnqueueRejectCount,
            _heartbeatMetrics.WindowCommandEnqueueRejectCount,
            _heartbeatMetrics.WindowIsolationBusySkipCount,
            _heartbeatMetrics.WindowCircuitSkipCount,
            _heartbeatMetrics.WindowTimeoutCount,
            _heartbeatMetrics.WindowDispatchErrorCount,
            _heartbeatMetrics.WindowExecuteErrorCount,
            report?.Snapshot.HotJobs ?? string.Empty)
        {
            WindowAtUnixMs = report?.AtUnixMs ?? 0,
            WindowMilliseconds = report?.Milliseconds ?? 0
        };
    }

    #endregion

    #region 时间轮 / Wheel

    /// <summary>
    /// 应用待处理的控制命令（时间轮线程）/ applies pending control commands (wheel thread).
    /// </summary>
    /// <param name="tick">当前刻度 / current tick.</param>
    private void DrainCommands(long tick)
    {
        var applied = 0;
        // The decrement in finally also runs when the loop throws, so the counter never stays
        // raised.
        Interlocked.Increment(ref _commandsApplying);
        try
        {
            // Applies at most CommandDrainPerTick commands per call; keys with no pending command
            // do not count, so more keys than that may be read. With a limit of 4 and 10 live
            // keys, 4 are applied and the other 6 wait for the next call.
            while (applied < _options.CommandDrainPerTick && TryReadCommandKey(out var jobId))
            {
                // 先释放排队键再取命令：之后提交的同键命令会重新排队 / free the key first so later commands queue again.
                _queuedCommandKeys.TryRemove(jobId, out _);
                if (!_pendingCommands.TryRemove(jobId, out var command))
                {
                    continue;
                }

                try
                {
                    // A failing command completes with false and is logged, and the loop goes on
                    // to the next key.
                    ApplyCommand(command, tick);
                    command.Applied?.TrySetResult(true);
                }
                catch (Exception exception)
                {
                    command.Applied?.TrySetResult(false);
                    _logger.LogError(exception, "运行时调度命令应用异常：类型[{Type}] 任务编号[{JobId}]。", command.Type, command.JobId);
                }

                applied++;
            }
        }
        finally
        {
            // Metrics are recorded only when at least one command was applied.
            if (applied > 0)
            {
                _heartbeatMetrics.RecordCommandApplied(applied);
            }

            Interlocked.Decrement(ref _commandsApplying);
        }
    }

    /// <summary>
    /// 时间轮循环：每个刻度推进一次；落后超过一圈时重排到期作业；异常后退避重启。
    /// Wheel loop: one dispatch per tick; rebases overdue jobs when more than one turn behind; restarts with back-off after a fault.
    /// </summary>
    private async Task RunWheelAsync(CancellationToken cancellationToken)
    {
        // Retry back-off, reset after each tick handled without a fault.
        var restartDelay = WheelRestartDelayMilliseconds;
        var tickTimestamp = ToStopwatchTicks(TimeSpan.FromMilliseconds(_options.TickMilliseconds));
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // Each start or restart anchors a base tick and timestamp; the timer is created
                // for each attempt and disposed when the attempt ends.
                var baseTick = Volatile.Read(ref _currentTick);
                var baseTimestamp = Stopwatch.GetTimestamp();
                using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(_options.TickMilliseconds));
                while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
                {
                    // The target comes from elapsed time, not from the timer count, so late
                    // wake-ups lose no ticks: with 50 ms ticks, base tick 100 and 260 ms elapsed,
                    // the target is 105.
                    var targetTick = baseTick + (Stopwatch.GetTimestamp() - baseTimestamp) / tickTimestamp;
                    var tick = Volatile.Read(ref _currentTick);
                    // More than one full turn behind: the overdue jobs are rebased and only the
                    // target tick is dispatched. With 512 slots, tick 100 and target 700, the gap
                    // 600 exceeds 512, so tick becomes 699 and only 700 runs.
                    if (targetTick - tick > _wheelSlots.Length)
                    {
                        RebaseOverdueJobs(targetTick);
                        tick = targetTick - 1;
                    }

                    // Catches up one tick at a time, publishing each tick before dispatching it.
                    while (tick < targetTick && !cancellationToken.IsCancellationRequested)
                    {
                        tick++;
                        Volatile.Write(ref _currentTick, tick);
                        ExecuteDispatchTick(tick);
                    }

                    restartDelay = WheelRestartDelayMilliseconds;
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            catch (Exception exception)
            {
                // The delay doubles after each fault, 100, 200, 400, 800 and then 1000 ms at most;
                // the outer loop then re-anchors from the last published tick.
                _logger.LogError(exception, "运行时调度时间轮异常，[{Delay}ms]后重启。", restartDelay);
                try
                {
                    await Task.Delay(restartDelay, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    return;
                }

                restartDelay = Math.Min(restartDelay * 2, WheelRestartMaxDelayMilliseconds);
            }
        }
    }

    /// <summary>
    /// 在停机超时内停止一个分片 / stops one shard within the stop timeout.
    /// </summary>
    private async Task StopShardAsync(RuntimeShard shard)
    {
        // Each shard gets its own StopTimeoutMilliseconds budget; failures and timeouts are logged
        // and not rethrown.
        using var timeoutSource = new CancellationTokenSource(TimeSpan.FromMilliseconds(_options.StopTimeoutMilliseconds));
        try
        {
            await shard.StopAsync(timeoutSource.Token).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "运行时调度分片停止异常。");
        }
    }

    /// <summary>
    /// 释放取消源；关联任务未结束时在其结束后释放 / disposes the token source, after the task ends if it still runs.
    /// </summary>
    private static void DisposeTokenSource(CancellationTokenSource? tokenSource, Task? task)
    {
        if (tokenSource == null)
        {
            return;
        }

        // With no task, or a finished one, the source is disposed at once.
        if (task == null || task.IsCompleted)
        {
            tokenSource.Dispose();
            return;
        }

        // Otherwise it is disposed by a continuation once the task ends; the static lambda gets
        // the source through state, so it captures nothing.
        task.ContinueWith(
            static (_, state) => ((CancellationTokenSource)state!).Dispose(),
            tokenSource,
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    #endregion
}
