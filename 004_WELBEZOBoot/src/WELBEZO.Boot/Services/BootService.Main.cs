/*
 * Builds and runs the runtime. StartAsync, under a single-slot semaphore, initializes the core,
 * loads configuration and resource data, sizes the command service by car count, completes the
 * initialization task, starts a RuntimeScheduler and the four loop services, registers their
 * periodic jobs, and then starts services for enabled cars. Any failure tears down through the
 * same StopCoreAsync that StopAsync uses. Car services are indexed by id, code and serial number
 * under one lock, and each contributes a request job and a response job to the scheduler. Data
 * reloads are coalesced and run with all jobs removed, and per-car gates leased to the current
 * async flow serialize work on each car.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using WELBEZO.Boot.Runtime;
using HealthSnapshot = WELBEZO.Data.Models.Runtime.Health;
using WELBEZO.Boot.Services.Archives;
using WELBEZO.Boot.Services.Cars;
using WELBEZO.Boot.Services.Commands;
using WELBEZO.Boot.Services.Data.Stores;
using WELBEZO.Boot.Services.Flows;
using WELBEZO.Boot.Services.Traffics;
using WELBEZO.Boot.Services.Updates;
using WELBEZO.Core.Extensions;
using WELBEZO.Core.Runtime;
using WELBEZO.Core.Services;
using WELBEZO.Data.Consts.Data;
using WELBEZO.Data.Dtos.Data;
using WELBEZO.Data.Dtos.Setting;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Flow;
using WELBEZO.Data.Services.Data.Interfaces;
using WELBEZO.Data.Services.Setting.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace WELBEZO.Boot.Services;

/// <summary>
/// 启动服务：持有运行时调度器、命令服务、归档/交通/流程/更新循环与每车客户端服务 /
/// Boot service: owns the runtime scheduler, the command service, the archive/traffic/flow/update loops and the per-car services.
/// </summary>
public partial class BootService : CoreService, IBootService
{
    #region 字段

    /// <summary> 车辆服务启停最大并行度 / Max parallel car-service starts/stops </summary>
    private const int MaxCarServiceLifecycleConcurrency = 8;

    /// <summary> 当前执行流持有的车辆门 / Car gates leased by the current flow </summary>
    private static readonly AsyncLocal<HashSet<CarGate>?> HeldCarGates = new();

    private readonly HashSet<(string CarId, string Type, string BusinessId)> _pendingTasks = [];
    /// <summary>
    /// Guards the three lookup dictionaries and the reverse key map below.
    /// </summary>
    private readonly object _carServiceSyncRoot = new();
    /// <summary>
    /// Ordinal, case-sensitive lookups; the id, code and serial number entries of one car point to
    /// the same CarService instance.
    /// </summary>
    private readonly Dictionary<string, CarService> _carServiceById = new(StringComparer.Ordinal);
    private readonly Dictionary<string, CarService> _carServiceByCode = new(StringComparer.Ordinal);
    private readonly Dictionary<string, CarService> _carServiceBySerialNumber = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by reference, not by Equals, it stores the id, code and serial number recorded for
    /// each service instance.
    /// </summary>
    private readonly Dictionary<CarService, (string Id, string Code, string SerialNumber)> _carServiceKeys = new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// A weak table: its entries do not keep a Car object alive.
    /// </summary>
    private readonly ConditionalWeakTable<Car, CarService> _inactiveCarServices = new();
    /// <summary>
    /// One gate per car id, locked on the dictionary itself; a gate is created on first lease and
    /// removed when its last user releases it.
    /// </summary>
    private readonly Dictionary<string, CarGate> _carGates = new(StringComparer.Ordinal);
    private DictLookup _dictLookup = new(new Dictionary<(string, string), RuntimeDictItem>(), new Dictionary<(string, int), RuntimeDictItem>());

    /// <summary>
    /// One slot, so StartAsync, StopAsync and DisposeAsync never overlap.
    /// </summary>
    private readonly SemaphoreSlim _lifecycleGate = new(1, 1);
    /// <summary>
    /// Volatile, so IsStarted can read it without taking the lifecycle gate.
    /// </summary>
    private volatile LifecycleState _state = LifecycleState.Stopped;
    /// <summary>
    /// Replaced at each restart and read through Volatile.Read, so waiters always see the current
    /// run's task.
    /// </summary>
    private TaskCompletionSource _initialization = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Null whenever no scheduler has been built or after StopCoreAsync has disposed it.
    /// </summary>
    private RuntimeScheduler? _scheduler;

    private readonly ArchiveService _archiveService;
    private readonly TrafficService _trafficService;
    private readonly FlowService _flowService;
    private readonly UpdateService _updateService;

    private long _carServiceStartFailures;
    private long _carServiceStopFailures;

    private readonly object _reloadSyncRoot = new();
    /// <summary>
    /// A reload that has been requested but whose body has not begun; requests arriving meanwhile
    /// share its task.
    /// </summary>
    private TaskCompletionSource<int>? _pendingReload;
    private int _reloadRunning;
    private long _reloadRequestCount;
    private long _reloadExecutionCount;
    private long _reloadMergedCount;
    private long _lastReloadAtUnixMs;
    private long _lastReloadDurationMs;
    private bool _lastReloadSucceeded;
    private string _lastReloadReason = string.Empty;
    private string _lastReloadError = string.Empty;

    #endregion

    #region 属性

    /// <inheritdoc />
    public RuntimeAutoTunePlan RuntimeTunePlan { get; private set; }

    /// <inheritdoc />
    public int ArchiveDueTime { get; set; } = 3_600_000;

    /// <inheritdoc />
    public int TrafficDueTime { get; set; } = 500;

    /// <inheritdoc />
    public int FlowDueTime { get; set; } = 500;

    /// <inheritdoc />
    public int UpdateDueTime { get; set; } = 1000;

    /// <inheritdoc />
    public int CarRequestDueTime { get; set; } = 200;

    /// <inheritdoc />
    public int CarResponseDueTime { get; set; } = 100;

    /// <inheritdoc />
    public int CarOfflineTime { get; set; } = 10;

    /// <inheritdoc />
    public int HeartbeatIntervalMilliseconds { get; set; } = 1000;

    /// <inheritdoc />
    public int HeartbeatNormalSampleCount { get; set; } = 1;

    /// <inheritdoc />
    public int RuntimeStopTimeoutMilliseconds { get; set; } = 5000;

    /// <inheritdoc />
    public int DataStoreStopDrainTimeoutMilliseconds { get; set; } = 5000;

    /// <inheritdoc />
    public int UpdateShutdownStepTimeoutMilliseconds { get; set; } = 5000;

    /// <inheritdoc />
    public bool IsInitialized => Volatile.Read(ref _initialization).Task.IsCompletedSuccessfully;

    /// <inheritdoc />
    public bool IsStarted => _state == LifecycleState.Started;

    /// <inheritdoc />
    public IReadOnlyList<CarService> CarServices
    {
        get
        {
            lock (_carServiceSyncRoot)
            {
                // Copied under the lock, so callers can iterate the list without the lock, and
                // later registrations do not change it.
                return [.. _carServiceById.Values];
            }
        }
    }

    /// <summary> 命令服务；未启动时为空，命令直接执行 / Command service; null when not started (commands run inline) </summary>
    internal ActorCommandService? CommandService { get; private set; }

    #endregion

    /// <summary>
    /// 启动服务实例 / Boot service instance.
    /// </summary>
    /// <param name="serviceProvider">服务提供者</param>
    public BootService(IServiceProvider serviceProvider) : base(serviceProvider)
    {
        // With zero cars the plan takes the minimums, 256 and 64, until StartAsync rebuilds it
        // from the real count.
        RuntimeTunePlan = BuildRuntimeTunePlan(0);
        // Each loop service gets this instance and reaches the runtime through it.
        _archiveService = new ArchiveService(this);
        _trafficService = new TrafficService(this);
        _flowService = new FlowService(this);
        _updateService = new UpdateService(this);
    }

    #region 事件

    public event TaskInstanceAddCompletedHandler? TaskInstanceAddCompleted;

    public event BootServiceStartingHandler? BootServiceStarting;
    public event BootServiceStartedHandler? BootServiceStarted;
    public event BootServiceStoppingHandler? BootServiceStopping;
    public event BootServiceStoppedHandler? BootServiceStopped;

    public event ArchiveServiceStartingHandler? ArchiveServiceStarting;
    public event ArchiveServiceStartedHandler? ArchiveServiceStarted;
    public event ArchiveServiceElapsingHandler? ArchiveServiceElapsing;
    public event ArchiveServiceElapsedHandler? ArchiveServiceElapsed;
    public event ArchiveServiceStoppingHandler? ArchiveServiceStopping;
    public event ArchiveServiceStoppedHandler? ArchiveServiceStopped;

    public event TrafficServiceStartingHandler? TrafficServiceStarting;
    public event TrafficServiceStartedHandler? TrafficServiceStarted;
    public event TrafficServiceElapsingHandler? TrafficServiceElapsing;
    public event TrafficServiceElapsedHandler? TrafficServiceElapsed;
    public event TrafficServiceStoppingHandler? TrafficServiceStopping;
    public event TrafficServiceStoppedHandler? TrafficServiceStopped;

    public event FlowServiceStartingHandler? FlowServiceStarting;
    public event FlowServiceStartedHandler? FlowServiceStarted;
    public event FlowServiceElapsingHandler? FlowServiceElapsing;
    public event FlowServiceElapsedHandler? FlowServiceElapsed;
    public event FlowServiceStoppingHandler? FlowServiceStopping;
    public event FlowServiceStoppedHandler? FlowServiceStopped;

    public event UpdateServiceStartingHandler? UpdateServiceStarting;
    public event UpdateServiceStartedHandler? UpdateServiceStarted;
    public event UpdateServiceElapsingHandler? UpdateServiceElapsing;
    public event UpdateServiceElapsedHandler? UpdateServiceElapsed;
    public event UpdateServiceStoppingHandler? UpdateServiceStopping;
    public event UpdateServiceStoppedHandler? UpdateServiceStopped;

    public event CarServiceRequestStartingHandler? CarServiceRequestStarting;
    public event CarServiceRequestStartedHandler? CarServiceRequestStarted;
    public event CarServiceRequestElapsingHandler? CarServiceRequestElapsing;
    public event CarServiceRequestElapsedHandler? CarServiceRequestElapsed;
    public event CarServiceRequestStoppingHandler? CarServiceRequestStopping;
    public event CarServiceRequestStoppedHandler? CarServiceRequestStopped;
    public event CarServiceRequestEndingHandler? CarServiceRequestEnding;
    public event CarServiceRequestEndedHandler? CarServiceRequestEnded;

    public event CarServiceResponseStartingHandler? CarServiceResponseStarting;
    public event CarServiceResponseStartedHandler? CarServiceResponseStarted;
    public event CarServiceResponseElapsingHandler? CarServiceResponseElapsing;
    public event CarServiceResponseElapsedHandler? CarServiceResponseElapsed;
    public event CarServiceResponseStoppingHandler? CarServiceResponseStopping;
    public event CarServiceResponseStoppedHandler? CarServiceResponseStopped;
    public event CarServiceResponseEndingHandler? CarServiceResponseEnding;
    public event CarServiceResponseEndedHandler? CarServiceResponseEnded;

    #endregion

    #region 生命周期 Lifecycle

    /// <summary>
    /// 按车辆数推导运行时调优计划 / Builds the runtime tune plan for a fleet size.
    /// </summary>
    internal RuntimeAutoTunePlan BuildRuntimeTunePlan(int carCount)
    {
        // A negative count is treated as 0.
        carCount = Math.Max(0, carCount);
        // The capacities scale with the car count within clamps: 0 cars gives 256 and 64; 20 cars
        // give 640 and 64; 100 cars give 3200 and 200; 3000 cars hit the caps of 65536 and 1024.
        return new RuntimeAutoTunePlan
        {
            CarCount = carCount,
            CommandQueueCapacity = Math.Clamp(carCount * 32, 256, 65536),
            ActorMailboxCapacity = Math.Clamp(carCount * 2, 64, 1024),
        };
    }

    /// <summary>
    /// 等待初始化完成 / Waits until the runtime data is loaded.
    /// </summary>
    public Task WaitForInitializationAsync(CancellationToken cancellationToken) =>
        Volatile.Read(ref _initialization).Task.WaitAsync(cancellationToken);

    /// <inheritdoc />
    public async Task StartAsync(CancellationToken cancellationToken = default)
    {
        // Cancellation before the gate is entered throws without touching any state.
        await _lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_state == LifecycleState.Started) return;
            // A disposing or disposed service cannot restart.
            ObjectDisposedException.ThrowIf(_state is LifecycleState.Disposing or LifecycleState.Disposed, this);

            _state = LifecycleState.Starting;
            // A finished task from an earlier run is replaced, so waiters block until this run's
            // data is loaded, not an earlier run's.
            if (_initialization.Task.IsCompleted)
            {
                Volatile.Write(ref _initialization, new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously));
            }

            OnBootServiceStarting(this);
            try
            {
                // 初始化核心、装载配置与运行时数据
                await InitializeAsync(cancellationToken).ConfigureAwait(false);
                await ReloadConfigAsync("启动", cancellationToken).ConfigureAwait(false);
                await LoadResourceDataAsync(cancellationToken).ConfigureAwait(false);

                // Sized from every car, enabled or not.
                RuntimeTunePlan = BuildRuntimeTunePlan(CarAllList.Count);
                // Assigned before the initialization task completes, so code resumed by
                // WaitForInitializationAsync already sees the command service.
                CommandService = new ActorCommandService(Logger, RuntimeTunePlan.CommandQueueCapacity, RuntimeTunePlan.ActorMailboxCapacity, RuntimeStopTimeoutMilliseconds);
                _initialization.TrySetResult();

                // 调度器与四个循环
                _scheduler = new RuntimeScheduler(ServiceProvider.GetRequiredService<ILogger<RuntimeScheduler>>(), new RuntimeSchedulerOptions
                {
                    HeartbeatIntervalMilliseconds = HeartbeatIntervalMilliseconds,
                    HeartbeatNormalSampleCount = HeartbeatNormalSampleCount,
                    StopTimeoutMilliseconds = RuntimeStopTimeoutMilliseconds,
                });
                // The scheduler is running before the loop services start, and their jobs are
                // registered only after all four have started.
                _scheduler.Start();
                await _archiveService.StartAsync(cancellationToken).ConfigureAwait(false);
                await _trafficService.StartAsync(cancellationToken).ConfigureAwait(false);
                await _flowService.StartAsync(cancellationToken).ConfigureAwait(false);
                await _updateService.StartAsync(cancellationToken).ConfigureAwait(false);
                UpsertLoopJobs(_scheduler);

                // 已启用车辆的客户端服务
                var carIds = CarAllList.Where(car => car.IsEnable).Select(car => car.Id).ToList();
                // Only cars enabled at load time get a client service here.
                await CarServiceStartAsync(carIds, cancellationToken).ConfigureAwait(false);

                // Started is set only after every step succeeds.
                _state = LifecycleState.Started;
            }
            catch
            {
                // Any failure undoes the partial start with CancellationToken.None, so the
                // caller's token cannot cut the cleanup short; the exception is then rethrown and
                // BootServiceStarted is not raised.
                await StopCoreAsync(CancellationToken.None).ConfigureAwait(false);
                _state = LifecycleState.Stopped;
                throw;
            }

            Logger.LogInformation("启动服务已启动：车辆[{CarCount}]，客户端服务[{ServiceCount}]。", CarAllList.Count, CarServices.Count);
            // Raised while the lifecycle gate is still held.
            OnBootServiceStarted(this);
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    /// <inheritdoc />
    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        await _lifecycleGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Only a started service is stopped; in every other state the call does nothing.
            if (_state != LifecycleState.Started) return;

            _state = LifecycleState.Stopping;
            OnBootServiceStopping(this);
            try
            {
                await StopCoreAsync(cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                // Set in finally, so the state returns to Stopped and the stopped event fires even
                // if teardown throws.
                _state = LifecycleState.Stopped;
                Logger.LogInformation("启动服务已停止。");
                OnBootServiceStopped(this);
            }
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    /// <summary>
    /// 停止顺序：车辆服务 → 循环作业与调度器 → 循环服务（更新服务做最后一次写入）→ 命令服务
    /// </summary>
    private async Task StopCoreAsync(CancellationToken cancellationToken)
    {
        var carIds = CarServices.Select(service => service.Car.Id).ToList();
        if (carIds.Count > 0)
        {
            // The car services stop first, while the scheduler and the loop services are still
            // there.
            await StopCarServicesSerializedAsync(carIds, cancellationToken).ConfigureAwait(false);
        }

        var scheduler = _scheduler;
        if (scheduler != null)
        {
            // RemoveAsync waits for any running pass of each loop, so the scheduler is disposed
            // only after those passes end.
            await RemoveLoopJobsAsync(scheduler).ConfigureAwait(false);
            await scheduler.DisposeAsync().ConfigureAwait(false);
            _scheduler = null;
        }

        // The loop services stop only after their jobs are gone, so no further pass starts against
        // a stopped service.
        await _archiveService.StopAsync(cancellationToken).ConfigureAwait(false);
        await _trafficService.StopAsync(cancellationToken).ConfigureAwait(false);
        await _flowService.StopAsync(cancellationToken).ConfigureAwait(false);
        await _updateService.StopAsync(cancellationToken).ConfigureAwait(false);

        var commandService = CommandService;
        // Cleared before disposal, so code reading the property from here on does not get the
        // instance being disposed.
        CommandService = null;
        if (commandService != null)
        {
            await commandService.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <inheritdoc />
    public override async ValueTask DisposeAsync()
    {
        // Takes the lifecycle gate on its own; the gate is taken again below to dispose.
        await StopAsync().ConfigureAwait(false);
        await _lifecycleGate.WaitAsync().ConfigureAwait(false);
        try
        {
            // A second dispose does nothing.
            if (_state is LifecycleState.Disposing or LifecycleState.Disposed) return;
            _state = LifecycleState.Disposing;
            await _archiveService.DisposeAsync().ConfigureAwait(false);
            await _trafficService.DisposeAsync().ConfigureAwait(false);
            await _flowService.DisposeAsync().ConfigureAwait(false);
            await _updateService.DisposeAsync().ConfigureAwait(false);
            await base.DisposeAsync().ConfigureAwait(false);
            _state = LifecycleState.Disposed;
        }
        finally
        {
            _lifecycleGate.Release();
        }
    }

    /// <summary> 加入或更新四个循环作业 / Upserts the four loop jobs </summary>
    private void UpsertLoopJobs(RuntimeScheduler scheduler)
    {
        // These ids match the ones RemoveLoopJobsAsync removes, and Upsert replaces any job with
        // the same id, so calling this again only updates the jobs.
        scheduler.Upsert(CreateLoopJob("boot:archive", "归档", RuntimeJobKind.Other, ArchiveDueTime, _archiveService.ExecuteAsync));
        scheduler.Upsert(CreateLoopJob("boot:traffic", "交通", RuntimeJobKind.Traffic, TrafficDueTime, _trafficService.ExecuteAsync));
        scheduler.Upsert(CreateLoopJob("boot:flow", "流程", RuntimeJobKind.Flow, FlowDueTime, _flowService.ExecuteAsync));
        scheduler.Upsert(CreateLoopJob("boot:update", "更新", RuntimeJobKind.Other, UpdateDueTime, _updateService.ExecuteAsync));
    }

    /// <summary> 加入或更新四个循环作业与各车辆服务的作业 / Upserts the four loop jobs and every car service's jobs </summary>
    private void UpsertRuntimeJobs(RuntimeScheduler scheduler)
    {
        // Also used after a reload and when runtime changes are accepted, so it re-registers the
        // loop jobs and the jobs of every current car service.
        UpsertLoopJobs(scheduler);
        foreach (var service in CarServices)
        {
            scheduler.Upsert(service.CreateRequestJob());
            scheduler.Upsert(service.CreateResponseJob());
        }
    }

    /// <summary>
    /// Removes the loops one after another, each waiting for its running pass; the results of
    /// RemoveAsync are ignored.
    /// </summary>
    private static async Task RemoveLoopJobsAsync(RuntimeScheduler scheduler)
    {
        foreach (var id in new[] { "boot:archive", "boot:traffic", "boot:flow", "boot:update" })
        {
            await scheduler.RemoveAsync(id).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The shard and isolation keys equal the id, so each loop is isolated only from itself. The
    /// timeout is at least 30 s: archive at 3,600,000 ms keeps 3,600,000, and traffic at 500 gets
    /// 30,000.
    /// </summary>
    private static RuntimePeriodicJob CreateLoopJob(string id, string name, RuntimeJobKind kind, int dueMilliseconds, Func<CancellationToken, Task> execute) => new()
    {
        Id = id,
        Name = name,
        Kind = kind,
        ShardKey = id,
        IsolationKey = id,
        DueMilliseconds = dueMilliseconds,
        TimeoutMilliseconds = Math.Max(dueMilliseconds, 30_000),
        ExecuteAsync = execute,
    };

    #endregion

    #region 重载与持久化 Reload and persist

    /// <inheritdoc />
    public Task<int> ReloadDataAsync(string reason = null, CancellationToken cancellationToken = default)
    {
        TaskCompletionSource<int> completion;
        lock (_reloadSyncRoot)
        {
            // Counts every request, merged or not.
            _reloadRequestCount++;
            // A request arriving before the pending reload's body has begun shares its task: if A
            // is queued and B arrives, B gets A's task. A request arriving after the body has
            // begun creates a new reload.
            if (_pendingReload is { } pending)
            {
                // 尚未开始的重载合并本次请求
                _reloadMergedCount++;
                return pending.Task;
            }

            completion = _pendingReload = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        // Started without being awaited; a null reason becomes an empty string.
        _ = RunReloadAsync(completion, reason ?? string.Empty, cancellationToken);
        return completion.Task;
    }

    private async Task RunReloadAsync(TaskCompletionSource<int> completion, string reason, CancellationToken cancellationToken)
    {
        try
        {
            var result = await ExecuteCommandAsyncCore(nameof(ReloadDataAsync), token =>
            {
                lock (_reloadSyncRoot)
                {
                    // Clearing the pending slot when the body begins lets requests arriving during
                    // the reload queue a fresh one.
                    if (ReferenceEquals(_pendingReload, completion)) _pendingReload = null;
                }

                return ReloadDataCoreAsync(reason, token);
            }, () => null, cancellationToken).ConfigureAwait(false);
            completion.TrySetResult(result);
        }
        catch (OperationCanceledException ex)
        {
            // Cancellation ends the shared task as canceled, and other failures end it with their
            // exception, so every merged caller sees the same outcome.
            completion.TrySetCanceled(ex.CancellationToken);
        }
        catch (Exception ex)
        {
            completion.TrySetException(ex);
        }
        finally
        {
            lock (_reloadSyncRoot)
            {
                // Also clears the slot when the body never ran, so a failed start does not block
                // later reloads.
                if (ReferenceEquals(_pendingReload, completion)) _pendingReload = null;
            }
        }
    }

    /// <summary>
    /// 重载：先排空未写入的运行时增量，再从数据库装载运行时数据，最后按前后状态启停车辆服务；
    /// 排空前停下循环与车辆作业，运行时到装载完成都不再变化，之后重新加入作业
    /// </summary>
    private async Task<int> ReloadDataCoreAsync(string reason, CancellationToken cancellationToken)
    {
        // The running flag, the counters, the start time and the reason feed
        // GetRuntimeHealthSnapshot.
        Interlocked.Exchange(ref _reloadRunning, 1);
        Interlocked.Increment(ref _reloadExecutionCount);
        var startedAt = Stopwatch.GetTimestamp();
        Interlocked.Exchange(ref _lastReloadAtUnixMs, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _lastReloadReason = reason;
        try
        {
            if (_scheduler is { } scheduler)
            {
                // With the loop jobs and the car jobs removed, no job changes runtime state until
                // the reload finishes; the car removal uses CancellationToken.None so that it is
                // not cut short.
                await RemoveLoopJobsAsync(scheduler).ConfigureAwait(false);
                await StopCarRuntimesAsync(CarServices, CancellationToken.None).ConfigureAwait(false);
            }

            using (var drain = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                // The persist gets DataStoreStopDrainTimeoutMilliseconds, 5000 by default; running
                // out of that time is only logged and the reload goes on, while cancellation by
                // the caller propagates.
                drain.CancelAfter(DataStoreStopDrainTimeoutMilliseconds);
                try
                {
                    await _updateService.PersistAsync(drain.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    Logger.LogWarning("重载前排空运行时增量超时[{Timeout}ms]。", DataStoreStopDrainTimeoutMilliseconds);
                }
            }

            // The car states are captured before the load, so reconciliation can start or stop
            // services by comparing them with the reloaded cars.
            var before = CaptureAllCarRuntimeSyncStates();
            await LoadResourceDataAsync(cancellationToken).ConfigureAwait(false);
            await ReconcileReloadedCarRuntimeAsync(before, CancellationToken.None).ConfigureAwait(false);

            _lastReloadSucceeded = true;
            _lastReloadError = string.Empty;
            Logger.LogInformation("运行时数据已重载：原因[{Reason}]，车辆[{CarCount}]。", reason, CarAllList.Count);
            // Returns the number of cars in the runtime after the reload, not just the changed
            // ones.
            return CarAllList.Count;
        }
        catch (Exception ex)
        {
            _lastReloadSucceeded = false;
            // Stored as type name and message for the health snapshot, then rethrown to the
            // caller.
            _lastReloadError = $"{ex.GetType().Name}: {ex.Message}";
            Logger.LogError(ex, "运行时数据重载失败：原因[{Reason}]。", reason);
            throw;
        }
        finally
        {
            // Runs in finally, so the jobs come back even after a failed reload, built from the
            // car services as they stand after reconciliation.
            if (_scheduler is { } scheduler) UpsertRuntimeJobs(scheduler);
            Interlocked.Exchange(ref _lastReloadDurationMs, (long)Stopwatch.GetElapsedTime(startedAt).TotalMilliseconds);
            Interlocked.Exchange(ref _reloadRunning, 0);
        }
    }

    /// <inheritdoc />
    public async Task<int> ReloadConfigAsync(string reason = null, CancellationToken cancellationToken = default)
    {
        ConfigDataDto config;
        await using (var scope = ServiceProvider.CreateAsyncScope())
        {
            // The scope, and the service resolved from it, are disposed before the new
            // configuration is applied.
            config = await scope.ServiceProvider.GetRequiredService<IConfigDataService>().GetAsync(cancellationToken).ConfigureAwait(false);
        }

        var previous = ConfigData;
        ConfigData = config;
        var current = ConfigData;
        // Counts the public properties of ConfigDataDto whose old and new values differ by Equals;
        // two distinct objects of a type without an Equals override count as changed even when
        // their content matches.
        var changed = typeof(ConfigDataDto).GetProperties()
            .Count(property => !Equals(property.GetValue(previous), property.GetValue(current)));
        Logger.LogInformation("配置已重载：原因[{Reason}]，变更[{Changed}]。", reason, changed);
        return changed;
    }

    /// <inheritdoc />
    public async Task AcceptRuntimeChangesAsync(CancellationToken cancellationToken = default)
    {
        // Waits for the first load, so the jobs are rebuilt only from loaded data.
        await WaitForInitializationAsync(cancellationToken).ConfigureAwait(false);
        await ReloadConfigAsync(nameof(AcceptRuntimeChangesAsync), cancellationToken).ConfigureAwait(false);

        // 按当前间隔重新登记循环与车辆作业
        if (_scheduler is { } scheduler) UpsertRuntimeJobs(scheduler);
    }

    /// <inheritdoc />
    public async Task UpdateDataAsync(CancellationToken cancellationToken = default)
    {
        await WaitForInitializationAsync(cancellationToken).ConfigureAwait(false);
        // Persists the pending runtime changes at once, without waiting for the update loop.
        await _updateService.PersistAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// 唤醒更新服务尽快捕获并写入运行时增量 / Wakes the update service to capture and persist soon.
    /// </summary>
    internal void RequestRuntimeCapture() => _updateService.RequestCapture();

    /// <summary> 使全部更新捕获失效，下次写入重新输出 / Invalidates every update capture </summary>
    internal void InvalidateAllRuntimeCapture() => InvalidateAllUpdateCapture();

    #endregion

    #region 诊断 Diagnostics

    /// <inheritdoc />
    public HealthSnapshot GetRuntimeHealthSnapshot()
    {
        // A default snapshot stands in when no scheduler is running.
        var scheduler = _scheduler?.GetHealthSnapshot() ?? default;
        // Before initialization the car list is treated as empty, so the car counts are 0.
        IReadOnlyList<Car> cars = IsInitialized ? CarAllList : [];
        var snapshot = new HealthSnapshot
        {
            SchedulerWindowAtUnixMs = scheduler.WindowAtUnixMs,
            SchedulerWindowMilliseconds = scheduler.WindowMilliseconds,
            SchedulerStarted = scheduler.IsStarted,
            SchedulerTick = scheduler.CurrentTick,
            SchedulerJobs = scheduler.ActiveJobCount,
            SchedulerPendingCommands = scheduler.PendingCommandCount,
            SchedulerQueuedCommandKeys = scheduler.QueuedCommandKeyCount,
            SchedulerOverflowCommands = scheduler.OverflowCommandCount,
            SchedulerOverflowCommandNodes = scheduler.OverflowCommandNodeCount,
            SchedulerQueueLength = scheduler.TotalQueueLength,
            SchedulerMaxQueueLength = scheduler.MaxQueueLength,
            SchedulerCircuitStates = scheduler.CircuitStateCount,
            SchedulerLastTickElapsedMs = scheduler.LastTickElapsedMs,
            SchedulerMaxTickElapsedMs = scheduler.MaxTickElapsedMs,
            SchedulerSlowTicks = scheduler.SlowTickCount,
            SchedulerWindowSlowTicks = scheduler.WindowSlowTickCount,
            SchedulerWindowOverloadTicks = scheduler.WindowOverloadTickCount,
            SchedulerWindowQueueRejects = scheduler.WindowQueueEnqueueRejectCount,
            SchedulerWindowCommandRejects = scheduler.WindowCommandEnqueueRejectCount,
            SchedulerWindowIsolationBusySkips = scheduler.WindowIsolationBusySkipCount,
            SchedulerWindowCircuitSkips = scheduler.WindowCircuitSkipCount,
            SchedulerWindowTimeouts = scheduler.WindowTimeoutCount,
            SchedulerWindowDispatchErrors = scheduler.WindowDispatchErrorCount,
            SchedulerWindowExecuteErrors = scheduler.WindowExecuteErrorCount,
            SchedulerHotJobs = scheduler.HotJobs ?? string.Empty,
            SchedulerDeferredExecutions = scheduler.DeferredExecutionCount,
            SchedulerMaxDeferredExecutionAgeMs = scheduler.MaxDeferredExecutionAgeMs,
            SchedulerOverdueDeferredExecutions = scheduler.OverdueDeferredExecutionCount,
            SchedulerOverdueDeferredCircuitOpens = scheduler.OverdueDeferredCircuitOpenCount,
            CarTotalCount = cars.Count,
            CarEnabledCount = cars.Count(car => car.IsEnable),
            RuntimeTunedCarCount = RuntimeTunePlan.CarCount,
            CarServiceStartFailures = Interlocked.Read(ref _carServiceStartFailures),
            CarServiceStopFailures = Interlocked.Read(ref _carServiceStopFailures),
            ReloadRunning = Volatile.Read(ref _reloadRunning) == 1,
            ReloadPending = Volatile.Read(ref _pendingReload) != null,
            ReloadRequestCount = Interlocked.Read(ref _reloadRequestCount),
            ReloadExecutionCount = Interlocked.Read(ref _reloadExecutionCount),
            ReloadMergedCount = Interlocked.Read(ref _reloadMergedCount),
            LastReloadAtUnixMs = Interlocked.Read(ref _lastReloadAtUnixMs),
            LastReloadDurationMs = Interlocked.Read(ref _lastReloadDurationMs),
            LastReloadSucceeded = _lastReloadSucceeded,
            LastReloadReason = _lastReloadReason,
            LastReloadError = _lastReloadError,
        };
        // Before initialization only the scheduler, car and reload fields are filled; the task,
        // route, traffic, lock and occupancy fields keep their defaults.
        if (!IsInitialized) return snapshot;

        var tasks = GetTaskLifecycleHealthSnapshot();
        var route = GetRoutePlanHealthSnapshot();
        var traffic = GetTrafficPredictHealthSnapshot();
        var coreLock = GetCoreLockHealthSnapshot();
        var occupy = GetOccupyTrafficHealthSnapshot();
        // The with expression copies the first snapshot and adds the runtime sections.
        return snapshot with
        {
            TaskTotalCount = tasks.TotalCount,
            TaskReleasedCount = tasks.ReleasedCount,
            TaskExecutingCount = tasks.ExecutingCount,
            TaskPausedCount = tasks.PausedCount,
            TaskResumingCount = tasks.ResumingCount,
            TaskStoppingCount = tasks.StoppingCount,
            TaskCompletedCount = tasks.CompletedCount,
            TaskCanceledCount = tasks.CanceledCount,
            TaskFaultedCount = tasks.FaultedCount,
            TaskAppendCount = tasks.AppendCount,
            TaskBreakCount = tasks.BreakCount,
            TaskPreemptCount = tasks.PreemptCount,
            TaskInterruptedCount = tasks.InterruptedCount,
            RouteSlowPlans = route.SlowPlanCount,
            RouteSlowReadLocks = route.SlowReadLockCount,
            RouteBudgetExceeded = route.BudgetExceededCount,
            RouteBudgetAborts = route.BudgetAbortCount,
            RouteNoPaths = route.NoPathCount,
            RouteOverrideRejects = route.OverrideRejectCount,
            RouteMaxPlanMs = route.MaxPlanMilliseconds,
            RouteMaxReadLockMs = route.MaxReadLockMilliseconds,
            RouteWindowSlowPlans = route.WindowSlowPlanCount,
            RouteWindowSlowReadLocks = route.WindowSlowReadLockCount,
            RouteWindowBudgetExceeded = route.WindowBudgetExceededCount,
            TrafficPredictConflicts = traffic.ConflictCount,
            TrafficPredictAvoidTasks = traffic.AvoidTaskCount,
            TrafficPredictSkippedConflicts = traffic.SkippedConflictCount,
            TrafficPredictResourceScanSkipped = traffic.ResourceScanSkippedCount,
            TrafficPredictWindowConflicts = traffic.WindowConflictCount,
            TrafficPredictWindowAvoidTasks = traffic.WindowAvoidTaskCount,
            TrafficPredictWindowSkippedConflicts = traffic.WindowSkippedConflictCount,
            TrafficAvoidDuplicateDecisions = traffic.DuplicateDecisionSkippedCount,
            CoreLockWindowAtUnixMs = coreLock.AtUnixMs,
            CoreLockWindowAgeMs = coreLock.AgeMilliseconds,
            CoreReadLockCount = coreLock.ReadCount,
            CoreReadLockAvgWaitUs = coreLock.ReadAvgWaitUs,
            CoreReadLockP95WaitMs = coreLock.ReadP95WaitMs,
            CoreReadLockP99WaitMs = coreLock.ReadP99WaitMs,
            CoreReadLockMaxWaitMs = coreLock.ReadMaxWaitMs,
            CoreWriteLockCount = coreLock.WriteCount,
            CoreWriteLockAvgWaitUs = coreLock.WriteAvgWaitUs,
            CoreWriteLockP95WaitMs = coreLock.WriteP95WaitMs,
            CoreWriteLockP99WaitMs = coreLock.WriteP99WaitMs,
            CoreWriteLockMaxWaitMs = coreLock.WriteMaxWaitMs,
            OccupyTrafficVersion = occupy.Version,
            OccupyTrafficPendingRefresh = occupy.HasPendingRefresh,
            OccupyTrafficDirtyCars = occupy.DirtyCarCount,
            OccupyTrafficOccupiedNodes = occupy.OccupiedNodeCount,
            OccupyTrafficOccupiedEdges = occupy.OccupiedEdgeCount,
            OccupyTrafficActiveTraffics = occupy.ActiveTrafficCount,
            OccupyTrafficInvalidReferences = occupy.InvalidOccupyReferenceCount,
            OccupyTrafficMultiResourceCars = occupy.MultiResourceCarCount,
        };
    }

    /// <inheritdoc />
    /// <remarks>未构建预写日志存储，没有被隔离的记录 / No write-ahead store is built, so nothing is quarantined.</remarks>
    public IReadOnlyList<DataStoreQuarantineSnapshot> GetRuntimeDataQuarantines(int limit = 20) => [];

    internal void ReportCarServiceStopFailure() => Interlocked.Increment(ref _carServiceStopFailures);

    #endregion

    #region 车辆主数据 Car master data

    /// <summary>
    /// The keys come from the DTO now, while the action runs later inside
    /// ExecuteCarRuntimeSyncAsync.
    /// </summary>
    public Task<int> CarAddAsync(CarDto dto, CancellationToken cancellationToken = default) =>
        ExecuteCarRuntimeSyncAsync(nameof(CarAdd), () => CarAdd(dto), GetCarRuntimeKeys(dto), cancellationToken);

    public Task<int> CarAddAsync(List<CarDto> dtos, CancellationToken cancellationToken = default)
    {
        // Copies the list, so a caller changing it after the call cannot alter what the deferred
        // action sees.
        dtos = [.. dtos];
        return ExecuteCarRuntimeSyncAsync(nameof(CarAdd), () => CarAdd(dtos), GetCarRuntimeKeys(dtos), cancellationToken);
    }

    public Task<int> CarUpdateAsync(CarDto dto, CancellationToken cancellationToken = default) =>
        ExecuteCarRuntimeSyncAsync(nameof(CarUpdate), () => CarUpdate(dto), GetCarRuntimeKeys(dto), cancellationToken);

    public Task<int> CarUpdateAsync(List<CarDto> dtos, CancellationToken cancellationToken = default)
    {
        dtos = [.. dtos];
        return ExecuteCarRuntimeSyncAsync(nameof(CarUpdate), () => CarUpdate(dtos), GetCarRuntimeKeys(dtos), cancellationToken);
    }

    public Task<int> CarAddOrUpdateAsync(CarDto dto, CancellationToken cancellationToken = default) =>
        ExecuteCarRuntimeSyncAsync(nameof(CarAddOrUpdate), () => CarAddOrUpdate(dto), GetCarRuntimeKeys(dto), cancellationToken);

    public Task<int> CarAddOrUpdateAsync(List<CarDto> dtos, CancellationToken cancellationToken = default)
    {
        dtos = [.. dtos];
        return ExecuteCarRuntimeSyncAsync(nameof(CarAddOrUpdate), () => CarAddOrUpdate(dtos), GetCarRuntimeKeys(dtos), cancellationToken);
    }

    /// <summary>
    /// 在当前命令内设置车辆启用状态并启停其客户端服务（不再提交命令） /
    /// Sets the cars' enable state inside the current command and starts or stops their services.
    /// </summary>
    private Task<int> SetCarEnableStateAsync(List<string> ids, bool value, CancellationToken cancellationToken) =>
        ExecuteCarRuntimeSyncCoreAsync(() => value ? CarEnable(ids) : CarDisable(ids), ids, cancellationToken);

    /// <summary>
    /// 从数据库读取单个车辆并重载到运行时，再启停其客户端服务 / Reads one car from the database, reloads it, then reconciles its service.
    /// </summary>
    private async Task<int> ReloadCarCoreAsync(string key, ICarService carService, CancellationToken cancellationToken)
    {
        // The key may be an id, a code or a serial number.
        var before = CaptureCarRuntimeSyncState(key);
        // Loads every car whose id, code or serial number equals the key.
        var cars = await carService.LoadRuntimeAsync(car => car.Id == key || car.Code == key || car.SerialNumber == key, cancellationToken).ConfigureAwait(false);
        var count = 0;
        foreach (var car in cars)
        {
            count += CarReload(car);
        }

        // Reconciles the id known before the reload, or else the loaded car's id, or else the key
        // itself, so a car that is new and a car that was deleted are both covered;
        // CancellationToken.None keeps reconciliation from stopping halfway.
        await ReconcileCarRuntimeAsync(before.Id ?? cars.FirstOrDefault()?.Id ?? key, before, CancellationToken.None).ConfigureAwait(false);
        return count;
    }

    /// <summary>
    /// 从数据库读取多个车辆并重载到运行时，再启停其客户端服务 / Reads several cars from the database, reloads them, then reconciles their services.
    /// </summary>
    private async Task<int> ReloadCarsCoreAsync(List<string> keys, ICarService carService, CancellationToken cancellationToken)
    {
        var before = new Dictionary<string, CarRuntimeSyncState>(StringComparer.Ordinal);
        foreach (var key in keys)
        {
            var state = CaptureCarRuntimeSyncState(key);
            // Only cars that already exist are captured, keyed by their id.
            if (state.Exists) before[state.Id] = state;
        }

        // keys is a List, so each Contains call scans the whole list for every car checked.
        var cars = await carService.LoadRuntimeAsync(car => keys.Contains(car.Id) || keys.Contains(car.Code) || keys.Contains(car.SerialNumber), cancellationToken).ConfigureAwait(false);
        var count = 0;
        // The union of previously present ids and loaded ids, so cars that disappeared and cars
        // that are new are both reconciled.
        var carIds = new HashSet<string>(before.Keys, StringComparer.Ordinal);
        foreach (var car in cars)
        {
            count += CarReload(car);
            carIds.Add(car.Id);
        }

        await ReconcileCarRuntimeAsync(carIds, before, CancellationToken.None).ConfigureAwait(false);
        return count;
    }

    #endregion

    #region 客户端服务 Car services

    /// <inheritdoc />
    public CarService? FindCarService(string carId)
    {
        // A null or blank id returns null without taking the lock.
        if (string.IsNullOrWhiteSpace(carId)) return null;
        lock (_carServiceSyncRoot)
        {
            return _carServiceById.GetValueOrDefault(carId);
        }
    }

    /// <inheritdoc />
    public CarService? FindCarServiceByKey(string keyValue)
    {
        if (string.IsNullOrWhiteSpace(keyValue)) return null;
        lock (_carServiceSyncRoot)
        {
            // Tries id, then code, then serial number; the first match wins.
            if (_carServiceById.TryGetValue(keyValue, out var service)
                || _carServiceByCode.TryGetValue(keyValue, out service)
                || _carServiceBySerialNumber.TryGetValue(keyValue, out service))
            {
                return service;
            }
        }

        // A key none of the indexes holds is resolved to a runtime car, and the service is then
        // looked up by that car's id.
        return FindCarByKey(keyValue) is { } car ? FindCarService(car.Id) : null;
    }

    /// <summary>
    /// 登记已启动的客户端服务并加入其请求与响应作业 / Indexes a started car service and schedules its jobs.
    /// </summary>
    internal void RegisterCarService(CarService service)
    {
        lock (_carServiceSyncRoot)
        {
            // Indexed under the lock, while the scheduler calls below run outside it.
            IndexCarServiceNoLock(service);
        }

        // Without a scheduler the service is only indexed; UpsertRuntimeJobs adds its jobs later
        // from CarServices.
        if (_scheduler is { } scheduler)
        {
            scheduler.Upsert(service.CreateRequestJob());
            scheduler.Upsert(service.CreateResponseJob());
        }
    }

    /// <summary>
    /// 移除客户端服务的作业并撤销索引 / Removes a car service's jobs and unindexes it.
    /// </summary>
    internal async Task UnregisterCarServiceAsync(CarService service, CancellationToken cancellationToken)
    {
        // The jobs are removed first, and each removal waits for its running pass, so the service
        // stays findable until no pass of it is running.
        await RemoveCarJobsAsync(service).ConfigureAwait(false);
        lock (_carServiceSyncRoot)
        {
            UnindexCarServiceNoLock(service);
        }
    }

    private async Task RemoveCarJobsAsync(CarService service)
    {
        // With no scheduler there are no jobs to remove.
        if (_scheduler is not { } scheduler) return;
        await scheduler.RemoveAsync(service.RequestJobId).ConfigureAwait(false);
        await scheduler.RemoveAsync(service.ResponseJobId).ConfigureAwait(false);
    }

    /// <summary>
    /// 停止车辆运行时：移除各车的请求与响应作业；返回作业是否已全部移除 /
    /// Stops the cars' runtimes by removing their jobs; returns whether every job is gone.
    /// </summary>
    private async Task<bool> StopCarRuntimesAsync(IEnumerable<CarService> services, CancellationToken cancellationToken)
    {
        try
        {
            foreach (var service in services)
            {
                // Checked between cars; after a cancellation the remaining cars keep their jobs
                // and false is returned.
                cancellationToken.ThrowIfCancellationRequested();
                await RemoveCarJobsAsync(service).ConfigureAwait(false);
            }

            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// 启动一批车辆服务：按 ID 升序逐个取得车辆门，先停已替换车辆对象的旧实例，再受控并行启动 /
    /// Starts car services: takes each car's gate in ascending id order, stops instances bound to a replaced car, then starts in bounded parallel.
    /// </summary>
    private async Task<int> StartCarServicesSerializedAsync(IReadOnlyList<string> carIds, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Lazily resolves the keys to cars, drops unknown keys and duplicates, and sorts by id, so
        // overlapping batches take gates in the same order: batches {c2, c1} and {c1, c3} both
        // wait on c1 first.
        var requestedCarIds = carIds
            .Select(FindCarByKey)
            .Where(car => car != null)
            .Select(car => car!.Id)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(id => id, StringComparer.Ordinal);

        var startingCars = new List<(string Id, CarGate Gate, Car Car, CarService? Previous)>();
        try
        {
            foreach (var carId in requestedCarIds)
            {
                // The gate is leased before waiting on it; if the wait fails, the lease is
                // returned without releasing the semaphore, which was never acquired.
                var gate = GetCarRuntimeGate(carId);
                try
                {
                    await gate.Semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
                }
                catch
                {
                    ReleaseCarGate(carId, gate, false);
                    throw;
                }

                var car = CarDict.GetValueOrDefault(carId);
                var previous = FindCarService(carId);
                // Skips cars that are gone or disabled, and cars whose current service is already
                // bound to this same Car object; the gate is released at once.
                if (car == null || !car.IsEnable || (previous != null && ReferenceEquals(previous.Car, car)))
                {
                    ReleaseCarGate(carId, gate, true);
                    continue;
                }

                startingCars.Add((carId, gate, car, previous));
            }

            if (startingCars.Count == 0)
            {
                return 0;
            }

            var previousServices = startingCars.Where(item => item.Previous != null).Select(item => item.Previous!).ToList();
            if (previousServices.Count > 0)
            {
                // Old services bound to a replaced Car object lose their jobs first; if every job
                // was removed, each old service stops with CancellationToken.None, otherwise with
                // the caller's token.
                var stopped = await StopCarRuntimesAsync(previousServices, cancellationToken).ConfigureAwait(false);
                foreach (var service in previousServices)
                {
                    await service.StopAsync(stopped ? CancellationToken.None : cancellationToken).ConfigureAwait(false);
                }
            }

            var success = 0;
            // At most 8 starts run at once; the caller's token also cancels the loop, and
            // Parallel.ForEachAsync then throws.
            var options = new ParallelOptions
            {
                MaxDegreeOfParallelism = MaxCarServiceLifecycleConcurrency,
                CancellationToken = cancellationToken
            };
            await Parallel.ForEachAsync(startingCars, options, async (item, ct) =>
            {
                var (id, gate, car, _) = item;
                try
                {
                    await new CarService(this, car).StartAsync(ct).ConfigureAwait(false);
                    Interlocked.Increment(ref success);
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    Interlocked.Increment(ref _carServiceStartFailures);
                    Logger.LogError(ex, "车辆服务启动失败：车辆[{CarCode}]。", car.Code);
                }
                finally
                {
                    // The car's gate is freed as soon as its own start ends.
                    ReleaseCarGate(id, gate, true);
                }
            }).ConfigureAwait(false);

            Logger.LogInformation("车辆服务批量启动：请求[{Requested}]，完成[{Completed}]。", startingCars.Count, success);
            return success;
        }
        finally
        {
            // Releases every gate still held, which covers exceptions thrown before or during the
            // parallel loop; gates already released are ignored because each lease is returned
            // only once.
            foreach (var (id, gate, _, _) in startingCars)
            {
                ReleaseCarGate(id, gate, true);
            }
        }
    }

    /// <summary>
    /// 取得车辆门并登记为当前执行流的租约 / Gets a car's gate and leases it to the current flow.
    /// </summary>
    private CarGate GetCarRuntimeGate(string carId)
    {
        CarGate gate;
        lock (_carGates)
        {
            // Created on first use; Users counts outstanding leases across every flow.
            if (!_carGates.TryGetValue(carId, out gate!))
            {
                gate = new CarGate();
                _carGates[carId] = gate;
            }

            gate.Users++;
        }

        // Lazily creates this flow's lease set; the parallel start bodies see the same set, hence
        // the lock below.
        var leases = HeldCarGates.Value ??= [];
        lock (leases)
        {
            leases.Add(gate);
        }

        return gate;
    }

    /// <summary>
    /// 归还车辆门的租约（幂等：同一租约只归还一次） / Returns a car gate lease (idempotent: a lease is returned once).
    /// </summary>
    /// <param name="carId">车辆主键</param>
    /// <param name="gate">车辆门</param>
    /// <param name="releaseSemaphore">是否释放已获取的互斥量</param>
    private void ReleaseCarGate(string carId, CarGate gate, bool releaseSemaphore)
    {
        var leases = HeldCarGates.Value;
        if (leases == null) return;
        lock (leases)
        {
            // Nothing happens if this flow holds no lease on the gate, so a second release of the
            // same lease is ignored.
            if (!leases.Remove(gate)) return;
        }

        if (releaseSemaphore)
        {
            // The semaphore is released only when the caller had acquired it.
            gate.Semaphore.Release();
        }

        lock (_carGates)
        {
            // The last user removes the gate, but only if the dictionary still maps the id to this
            // same gate instance.
            if (--gate.Users == 0 && _carGates.TryGetValue(carId, out var current) && ReferenceEquals(current, gate))
            {
                _carGates.Remove(carId);
            }
        }
    }

    private static void ReplaceServiceLookupEntryNoLock(Dictionary<string, CarService> lookup, CarService service, string? oldKey, string? newKey)
    {
        // The old key is dropped only when it differs from the new one; changing a code from "A1"
        // to "A2" removes "A1" if it still points to this service, then sets "A2".
        if (!string.IsNullOrWhiteSpace(oldKey) && !string.Equals(oldKey, newKey, StringComparison.Ordinal))
        {
            RemoveServiceLookupEntryNoLock(lookup, service, oldKey);
        }

        if (!string.IsNullOrWhiteSpace(newKey))
        {
            // Overwrites whatever service the new key pointed to before.
            lookup[newKey] = service;
        }
    }

    private static void RemoveServiceLookupEntryNoLock(Dictionary<string, CarService> lookup, CarService service, string? key)
    {
        // Removes the entry only when it still refers to this instance, so a key already taken
        // over by another service is kept.
        if (!string.IsNullOrWhiteSpace(key) && lookup.TryGetValue(key, out var current) && ReferenceEquals(current, service))
        {
            lookup.Remove(key);
        }
    }

    #endregion

    #region 重启恢复 Restart recovery

    /// <summary>
    /// 车辆恢复：恢复状态非 Runnable 的车辆再次上报位置后，有未完成任务时重建或对齐到当前子任务目标的路线并恢复，否则回到可运行 /
    /// Car recovery: once a car whose recovery state is not Runnable reports a position again, its unfinished task has the route
    /// rebuilt or aligned to the current process's target and resumes; without one the car becomes runnable.
    /// </summary>
    internal void RecoverCar(CarService carService)
    {
        var car = carService.Car;
        // Nothing to do for a car that is already runnable, is offline, or has no current node.
        if (car.IsRecoveryRunnable() || !car.IsOnline || car.CurrNode is null) return;

        var context = new RecoveryExecutionContext(carService, car, GetCarOccupyState(car));
        // Kept to detect at the end whether the recovery state changed.
        var before = car.RecoveryState;
        var taskInstance = car.CurrTaskInstance;
        // Without a current process, one is resolved from the task instance.
        var taskInstanceProcess = car.CurrTaskInstanceProcess ?? taskInstance?.ResolveRecoveryProcess(true);
        if (taskInstance is null || taskInstanceProcess is null)
        {
            // Without an unfinished task the car becomes runnable directly.
            car.RecoveryState = CarConst.RecoveryState.Runnable;
        }
        else if (ResolveRecoveryTargetNodeForProcess(context, taskInstance, taskInstanceProcess) is { } targetNode
                 && !TryCompleteRecoveryAtCurrentTargetNode(context, taskInstance, taskInstanceProcess, targetNode)
                 && TryRecoverTaskRoute(context, taskInstanceProcess, targetNode))
        {
            // Reached only when a target node was resolved, recovery had not already finished at
            // it, and the route was recovered; otherwise the state stays as those calls left it.
            CompleteRecoveredTaskResume(context, taskInstance);
        }

        var update = new RecoveryStateUpdate(car.RecoveryState != before, car.IsRecoveryRunnable());
        // Marks the car only when its recovery state changed, and passes whether the car is now
        // runnable.
        if (update.Changed) MarkCarRuntimeStateChanged(car.Id, update.RefreshDispatchableIndex);
    }

    /// <summary>
    /// 收敛恢复路线：路线收敛到当前位置，置恢复状态并记录日志 / Collapses the route to the current position, sets the recovery state and logs.
    /// </summary>
    private void ConvergeRecoveredRoute(RecoveryExecutionContext context, string recoveryState, LogLevel logLevel, string message, params object[] args)
    {
        ResetRecoveredCurrentRoute(context);
        context.Car.RecoveryState = recoveryState;
        // The message is a logging template filled from args at the given level.
        Logger.Log(logLevel, message, args);
    }

    /// <summary>
    /// 清空当前路线并按当前位置刷新占用 / Clears the current route and refreshes occupancy at the current position.
    /// </summary>
    private void ResetRecoveredCurrentRoute(RecoveryExecutionContext context)
    {
        // The route is collapsed before the occupancy refresh, so the refresh sees only the
        // current position.
        context.Car.CollapseRouteToCurrent();
        RefreshCarOccupy(context.Car, context.Occupy);
    }

    /// <summary>
    /// 任务恢复完成：车辆回到可运行状态 / Task resume completed: the car becomes runnable again.
    /// </summary>
    private void CompleteRecoveredTaskResume(RecoveryExecutionContext context, TaskInstance taskInstance)
    {
        context.Car.RecoveryState = CarConst.RecoveryState.Runnable;
        Logger.LogInformation("车辆[{CarCode}] 任务实例[{TaskCode}] 恢复完成。", context.Car.Code, taskInstance.Code);
    }

    /// <summary>
    /// 车辆停在站点上：清空当前边 / The car stands on a node: clears its current edge.
    /// </summary>
    private static void ResetRecoveredCurrentEdge(Car car)
    {
        // The edge object and its id are cleared together, so they stay consistent.
        car.CurrEdge = null;
        car.CurrEdgeId = null;
    }

    #endregion
}
