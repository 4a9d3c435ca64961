/*
 * Runs periodic retention cleanup for the boot service. After StartAsync, each ExecuteAsync call
 * opens a fresh DI scope and deletes old records from eight data services, taking each age limit
 * in days from BootService.ConfigData. One int flag, switched with Interlocked, makes start and
 * stop idempotent and turns execution into a no-op while stopped. Every lifecycle step is reported
 * back through BootService's On… hooks, and DisposeAsync only clears the flag.
 */
using WELBEZO.Core;
using Common.NETCore.Extensions;
using Common.NETCore.Helpers;
using Common.Frame.Extensions;
using WELBEZO.Boot.Extensions;
using Microsoft.Extensions.DependencyInjection;

using WELBEZO.Data.Dtos.Setting;
using Common.Frame.Services.Trace.Interfaces;
using WELBEZO.Data.Services.Record.Interfaces;
using WELBEZO.Data.Services.Instant.Interfaces;
using WELBEZO.Data.Services.Flow.Interfaces;
using WELBEZO.Data.Services.Data.Interfaces;

namespace WELBEZO.Boot.Services.Archives;

/// <summary>
/// 归档服务.Archive service.
/// </summary>
public class ArchiveService : IAsyncDisposable
{
    /// <summary>
    /// 0 means stopped and 1 means running; it is only touched through Interlocked and Volatile, so
    /// the timer and the start/stop callers see one value.
    /// </summary>
    private int _isRunning;

    /// <summary>
    /// 获取启动服务.Get boot service.
    /// </summary>
    internal BootService BootService { get; }

    /// <summary>
    /// 归档服务实例.Archive service instance.
    /// </summary>
    /// <param name="bootService"></param>
    internal ArchiveService(BootService bootService)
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
        // Exchange returns the previous value, so a second start while running returns at once
        // without raising the start hooks again.
        if (Interlocked.Exchange(ref _isRunning, 1) == 1) return Task.CompletedTask;

        try
        {
            BootService.OnArchiveServiceStarting(this);
            BootService.OnArchiveServiceStarted(this);
            return Task.CompletedTask;
        }
        catch
        {
            // If a start hook throws, the flag is reset so a later StartAsync can try again
            // instead of being skipped as already running.
            Interlocked.Exchange(ref _isRunning, 0);
            throw;
        }
    }

    /// <summary>
    /// 服务停止事件
    /// </summary>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    internal Task StopAsync(CancellationToken cancellationToken)
    {
        // Only the call that flips 1 to 0 raises the stopping and stopped hooks; stopping an
        // already stopped service does nothing.
        if (Interlocked.Exchange(ref _isRunning, 0) == 0) return Task.CompletedTask;

        BootService.OnArchiveServiceStopping(this);
        BootService.OnArchiveServiceStopped(this);
        return Task.CompletedTask;
    }

    /// <summary>
    /// 异步执行
    /// </summary>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    internal async Task ExecuteAsync(CancellationToken cancellationToken)
    {
        // When cancelled or stopped, the run is skipped entirely, and neither Elapsing nor Elapsed
        // is raised.
        if (cancellationToken.IsCancellationRequested || Volatile.Read(ref _isRunning) == 0) return;

        try
        {
            BootService.OnArchiveServiceElapsing(this);
            // Each run gets its own async scope, so scoped services are created fresh and disposed
            // when the run ends.
            await using var scope = BootService.ServiceProvider.CreateAsyncScope();
            var provider = scope.ServiceProvider;

            var configData = BootService.ConfigData;
            // Deletions run one after another. An exception from any of them skips the rest and
            // propagates to the caller.
            await provider.GetRequiredService<IUserActionService>().DeleteDayAsync(configData.UserLogDayLimit.ToInt(), cancellationToken).ConfigureAwait(false);
            await provider.GetRequiredService<IDataAuditService>().DeleteDayAsync(configData.AuditLogDayLimit.ToInt(), cancellationToken).ConfigureAwait(false);

            // These services take an extra leading argument, passed here as null, ahead of the day
            // limit.
            await provider.GetRequiredService<IAlarmService>().DeleteDayAsync(null, configData.AlarmDayLimit.ToInt(), cancellationToken).ConfigureAwait(false);
            await provider.GetRequiredService<IDiaryService>().DeleteDayAsync(null, configData.DiaryDayLimit.ToInt(), cancellationToken).ConfigureAwait(false);
            await provider.GetRequiredService<IMessageService>().DeleteDayAsync(null, configData.MessageDayLimit.ToInt(), cancellationToken).ConfigureAwait(false);

            await provider.GetRequiredService<ICarInstantActionService>().DeleteDayAsync(null, configData.CarInstantActionDayLimit.ToInt(), cancellationToken).ConfigureAwait(false);
            await provider.GetRequiredService<ITaskInstanceService>().DeleteDayAsync(null, configData.TaskInstanceDayLimit.ToInt(), cancellationToken).ConfigureAwait(false);
            await provider.GetRequiredService<ICarTrafficService>().DeleteDayAsync(configData.CarTrafficDayLimit.ToInt(), cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            // Elapsed fires whether the run completed or threw, so every Elapsing is paired with
            // an Elapsed.
            BootService.OnArchiveServiceElapsed(this);
        }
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
