using Microsoft.Extensions.Logging;

namespace WELBEZO.Boot.Services.Traffics;

/// <summary>
/// 交通服务：周期刷新占用与交通管制并处理避让.Traffic service: refreshes occupancy and traffic control and processes avoidance.
/// </summary>
public class TrafficService : IAsyncDisposable
{
    private int _isRunning;

    /// <summary>
    /// 获取启动服务.Get boot service.
    /// </summary>
    internal BootService BootService { get; }

    /// <summary>
    /// 交通服务实例.Traffic service instance.
    /// </summary>
    /// <param name="bootService"></param>
    internal TrafficService(BootService bootService)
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
        // Only the caller that flips the flag from 0 to 1 raises the start events.
        if (Interlocked.Exchange(ref _isRunning, 1) == 1) return Task.CompletedTask;

        try
        {
            BootService.OnTrafficServiceStarting(this);
            BootService.OnTrafficServiceStarted(this);
            return Task.CompletedTask;
        }
        catch
        {
            // A throwing start handler clears the flag, so StartAsync can be retried.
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
        // Stop events are raised only once and only for a running service.
        if (Interlocked.Exchange(ref _isRunning, 0) == 0) return Task.CompletedTask;

        BootService.OnTrafficServiceStopping(this);
        BootService.OnTrafficServiceStopped(this);
        return Task.CompletedTask;
    }

    /// <summary>
    /// 异步执行：刷新占用与交通，再处理交通避让并提交生成的避让任务
    /// </summary>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    internal Task ExecuteAsync(CancellationToken cancellationToken)
    {
        // A pass is skipped while the service is not started or the token is already cancelled.
        if (cancellationToken.IsCancellationRequested || Volatile.Read(ref _isRunning) == 0) return Task.CompletedTask;

        try
        {
            BootService.OnTrafficServiceElapsing(this);
            // Occupancy and traffic are refreshed before avoidance, which works on the refreshed
            // data.
            BootService.RefreshOccupyAndTraffic();
            // The task list is submitted only when the count is positive.
            if (BootService.ProcessTrafficAvoids(out var taskInstances) > 0)
            {
                // 避让任务经命令邮箱提交（同车同类去重） / avoid tasks go through the command mailbox (deduplicated per car and type)
                foreach (var taskInstance in taskInstances)
                {
                    ((IBootService)BootService).TaskInstanceAdd(taskInstance);
                }

                BootService.Logger.LogInformation("交通避让提交任务[{Count}]。", taskInstances.Count);
            }
        }
        finally
        {
            // Elapsed always follows Elapsing, even when a step throws; the exception still
            // propagates.
            BootService.OnTrafficServiceElapsed(this);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// 释放资源.Dispose resources.
    /// </summary>
    /// <returns></returns>
    public ValueTask DisposeAsync()
    {
        // Disposing only clears the flag, so later passes return at once; no stop events are
        // raised.
        Interlocked.Exchange(ref _isRunning, 0);
        return ValueTask.CompletedTask;
    }
}
