/*
 * Builds the core service from a service provider and wraps a LockManager with read and write
 * scopes that the other members use. Async entry points first refuse to run while the core lock is
 * held. A task-constraint scope stores a per-async-flow override, and disposal closes
 * resource-state changes behind a one-slot gate before disposing the lock manager.
 */
using Common.Service.Models;
using WELBEZO.Core.Extensions;
using WELBEZO.Core.Helpers;
using WELBEZO.Core.Locks;
using WELBEZO.Core.Services.Cars;
using WELBEZO.Core.Services.Data;
using WELBEZO.Core.Services.Flows;
using WELBEZO.Core.Services.Occupies;
using WELBEZO.Core.Services.Routes;
using WELBEZO.Core.Services.Traffics;
using WELBEZO.Core.Utility;
using WELBEZO.Data.Dtos.Flow;
using WELBEZO.Data.Dtos.Record;
using WELBEZO.Data.Dtos.Setting;
using WELBEZO.Data.Models.Base;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Flow;
using WELBEZO.Data.Models.Instant;
using WELBEZO.Data.Models.Record;
using WELBEZO.Data.Models.RuntimeStore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Runtime;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace WELBEZO.Core.Services;

/// <summary>
/// 核心服务类。
/// </summary>
public partial class CoreService : ICoreService, IAsyncDisposable
{
    /// <summary>
    /// Set to true under _resourceStateGate during disposal.
    /// </summary>
    bool _resourceStateClosed;
    private readonly LockManager _lockManager;
    private readonly SemaphoreSlim _resourceStateGate = new(1, 1);
    /// <summary>
    /// AsyncLocal gives each async flow its own override, which stays null until a scope sets it in
    /// that flow.
    /// </summary>
    private readonly AsyncLocal<bool?> _taskConstraintEnabledScope = new();
    private readonly AsyncLocal<RuntimeStateBatch?> _runtimeStateBatchScope = new();
    private readonly ConcurrentDictionary<string, ExecutionDecisions> _pendingExecutionCars = new(StringComparer.Ordinal);
    private readonly EventInvoker.CallbackCounter _rejectedLifecyclePatches = new();
    /// <summary>
    /// Slot count is twice the processor count, clamped to 4..64: 1 or 2 cores give 4, 8 cores give
    /// 16, 40 cores give 64.
    /// </summary>
    private readonly SemaphoreSlim _executionSlots = new(Math.Clamp(System.Environment.ProcessorCount * 2, 4, 64));
    /// <summary>
    /// ConditionalWeakTable does not keep a Car alive; its entry goes away once the car is
    /// collected.
    /// </summary>
    private readonly ConditionalWeakTable<Car, object> _executionVersions = new();
    ExecutionDecisions? _executionDecisions;

    /// <summary>
    /// 初始化 CoreService 的新实例
    /// </summary>
    /// <param name="serviceProvider"></param>
    public CoreService(IServiceProvider serviceProvider)
    {
        ServiceProvider = serviceProvider;
        Logger = ServiceProvider.GetRequiredService<ILogger<CoreService>>();
        _lockManager = new LockManager(Logger);
    }

    internal virtual void Initialize() => InitializeService();

    /// <summary>
    /// 异步初始化核心资源但不配置复杂业务；取消发生在修改状态前。
    /// </summary>
    public virtual Task InitializeAsync(
        CancellationToken cancellationToken = default)
    {
        // The lock check and the cancellation check both happen before Initialize, so a cancelled
        // call leaves state unchanged.
        EnsureAsyncOperationAllowed();
        cancellationToken.ThrowIfCancellationRequested();
        Initialize();
        return Task.CompletedTask;
    }

    /// <summary>
    /// 创建读锁范围。
    /// </summary>
    /// <param name="action">锁内执行的操作。</param>
    public void ReadLock(Action action) => _lockManager.Read(action);

    /// <summary>
    /// 创建读锁范围并返回结果。
    /// </summary>
    /// <typeparam name="T">结果类型。</typeparam>
    /// <param name="func">锁内执行的函数。</param>
    public T ReadLock<T>(Func<T> func) => _lockManager.Read(func);

    /// <summary>
    /// Passing state lets callers use static lambdas that capture nothing.
    /// </summary>
    internal T ReadLock<TState, T>(TState state, Func<TState, T> func) => _lockManager.Read(state, func);

    /// <summary>
    /// 创建写锁范围。
    /// </summary>
    /// <param name="action">锁内执行的操作。</param>
	public void WriteLock(Action action) => _lockManager.Write(action);

    /// <summary>
    /// 创建写锁范围并返回结果。
    /// </summary>
    /// <typeparam name="T">结果类型。</typeparam>
    /// <param name="func">锁内执行的函数。</param>
	public T WriteLock<T>(Func<T> func) => _lockManager.Write(func);

    protected void EnsureAsyncOperationAllowed()
    {
        if (IsCoreLockHeld)
            throw new InvalidOperationException(
                "核心锁内不能调用异步管理操作；请在释放锁后调用。");
    }

    public IDisposable BeginTaskConstraintScope(bool enabled)
    {
        // The prior value goes to the returned scope along with this service; the new value is
        // seen only by this async flow and flows started from it.
        bool? previous = _taskConstraintEnabledScope.Value;
        _taskConstraintEnabledScope.Value = enabled;
        return new TaskConstraintScope(this, previous);
    }

    /// <summary>
    /// 验证公共异步前置条件后释放可析构资源。
    /// </summary>
    public virtual async ValueTask DisposeAsync()
    {
        // The gate close runs before the lock manager is disposed, and the lock-held check keeps
        // this from running inside a core lock.
        EnsureAsyncOperationAllowed();
        await CloseResourceStateAsync().ConfigureAwait(false);
        _lockManager.Dispose();
    }

    protected async Task CloseResourceStateAsync()
    {
        await _resourceStateGate.WaitAsync().ConfigureAwait(false);
        try
        {
            _resourceStateClosed = true;
        }
        finally
        {
            _resourceStateGate.Release();
        }
    }

}
