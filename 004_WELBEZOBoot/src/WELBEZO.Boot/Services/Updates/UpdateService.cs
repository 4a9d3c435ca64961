using Common.NETCore.Timing;
using WELBEZO.Boot.Services.Data.Models;
using WELBEZO.Data.Services.Runtime.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace WELBEZO.Boot.Services.Updates;

/// <summary>
/// 更新服务：把运行时增量写入数据库.Update service: persists the runtime delta to the database.
/// </summary>
public class UpdateService : IAsyncDisposable
{
    private int _isRunning;
    /// <summary> 是否有待处理的捕获请求 / Whether a capture request is pending </summary>
    private int _captureRequested;
    /// <summary> 单次更新互斥 / One update pass at a time </summary>
    private readonly SemaphoreSlim _passGate = new(1, 1);

    /// <summary>
    /// 获取启动服务.Get boot service.
    /// </summary>
    internal BootService BootService { get; }

    /// <summary>
    /// 更新服务实例.Update service instance.
    /// </summary>
    /// <param name="bootService"></param>
    internal UpdateService(BootService bootService)
    {
        BootService = bootService;
    }

    /// <summary>
    /// 服务启动事件
    /// </summary>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    internal Task StartAsync(CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested) return Task.FromCanceled(cancellationToken);
        if (Interlocked.Exchange(ref _isRunning, 1) == 1) return Task.CompletedTask;

        try
        {
            BootService.OnUpdateServiceStarting(this);
            BootService.OnUpdateServiceStarted(this);
            return Task.CompletedTask;
        }
        catch
        {
            // Reset so that a later start can retry.
            Interlocked.Exchange(ref _isRunning, 0);
            throw;
        }
    }

    /// <summary>
    /// 服务停止事件：停止前做最后一次写入，截止时间为 UpdateShutdownStepTimeoutMilliseconds
    /// </summary>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    internal async Task StopAsync(CancellationToken cancellationToken)
    {
        if (Volatile.Read(ref _isRunning) == 0) return;

        BootService.OnUpdateServiceStopping(this);
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The deadline also covers waiting on the gate behind a pass already running.
            timeout.CancelAfter(BootService.UpdateShutdownStepTimeoutMilliseconds);
            await PersistAsync(timeout.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Swallowed so that stopping always completes and the stopped event still fires.
            BootService.Logger.LogWarning(ex, "更新服务停止前的最后一次写入未完成。");
        }
        finally
        {
            Interlocked.Exchange(ref _isRunning, 0);
            BootService.OnUpdateServiceStopped(this);
        }
    }

    /// <summary>
    /// 请求一次捕获：唤醒更新服务尽快写入 / Request a capture: wakes the update service to persist soon
    /// </summary>
    internal void RequestCapture()
    {
        // Returns when stopped, or when a capture task is already pending, so many requests become
        // at most one queued pass.
        if (Volatile.Read(ref _isRunning) == 0 || Interlocked.Exchange(ref _captureRequested, 1) == 1) return;

        // Keep the caller's execution context, including its AsyncLocal values, out of the
        // background pass. Flow is restored when this scope ends.
        using var flow = ExecutionContext.IsFlowSuppressed() ? (AsyncFlowControl?)null : ExecutionContext.SuppressFlow();
        _ = Task.Run(async () =>
        {
            try
            {
                await ExecuteAsync(CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                BootService.Logger.LogError(ex, "更新服务捕获写入异常。");
            }
        });
    }

    /// <summary>
    /// 异步执行（调度作业）：触发执行事件并写入一次运行时增量
    /// </summary>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    internal async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested || Volatile.Read(ref _isRunning) == 0) return;

        try
        {
            BootService.OnUpdateServiceElapsing(this);
            await PersistAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Fires even when the persist throws.
            BootService.OnUpdateServiceElapsed(this);
        }
    }

    /// <summary>
    /// 写入一次运行时增量（同一时间只有一次）：DelayData → GetData → StoreRuntimeAsync → ConfirmRootDeletes → SyncData → RemoveData
    /// </summary>
    internal async Task PersistAsync(CancellationToken cancellationToken)
    {
        await _passGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Clear the flag inside the gate: requests made before this point are served by this
            // pass, and a request made while it runs starts another pass afterwards.
            Interlocked.Exchange(ref _captureRequested, 0);
            await UpdateAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _passGate.Release();
        }
    }

    /// <summary>
    /// 写入一次运行时增量：先延迟已结束的记录（标记为待捕获），再捕获、写入并确认删除，最后标记同步并移出已写入的延迟记录；
    /// 写入失败时让全部捕获失效，下次重新输出 /
    /// One persist pass: delay the finished records (marked for capture), capture, store and confirm deletes, then mark synced
    /// and drop the delayed records that were stored; a failed store invalidates every capture so the next pass emits it again.
    /// </summary>
    private async Task UpdateAsync(CancellationToken cancellationToken)
    {
        // A single timestamp drives delay, capture, sync and remove, so they all agree on which
        // records belong to this pass.
        var now = Clock.Now;
        // Delay before capturing so that records finished by now are marked and land in this
        // batch.
        BootService.DelayData(now);
        var batch = BootService.GetData();
        if (!batch.IsEmpty)
        {
            try
            {
                await using var scope = BootService.ServiceProvider.CreateAsyncScope();
                var store = scope.ServiceProvider.GetRequiredService<IRuntimeStoreService>();
                foreach (var part in new DataBatch(now, batch).Partition())
                {
                    await store.StoreRuntimeAsync(part, cancellationToken).ConfigureAwait(false);
                }
            }
            catch
            {
                // A failed partition means the batch was only partly stored. Invalidating every
                // capture makes the next pass emit it again; the rethrow also skips the confirm,
                // sync and remove steps.
                BootService.InvalidateAllRuntimeCapture();
                throw;
            }

            // Root deletes are confirmed only after every partition has been stored.
            BootService.ConfirmRootDeletes(batch);
        }

        // Sync and remove run even when the batch is empty.
        BootService.SyncData(now);
        BootService.RemoveData(now);
    }

    /// <summary>
    /// 释放资源.Dispose resources.
    /// </summary>
    /// <returns></returns>
    public ValueTask DisposeAsync()
    {
        Interlocked.Exchange(ref _isRunning, 0);
        return ValueTask.CompletedTask;
    }
}
