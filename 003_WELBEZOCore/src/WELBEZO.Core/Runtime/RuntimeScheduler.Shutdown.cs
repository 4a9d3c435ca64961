/*
 * Shuts the scheduler down in order: it signals cancellation, waits up to StopTimeoutMilliseconds
 * for the time-wheel task, then stops every shard concurrently and awaits them all. A failure at
 * any stage is logged and the later stages still run. The finally block disposes the token source
 * and clears the stop task. It clears the wheel task only if it has finished, resets the state to
 * Stopped unless it is Disposed, and then completes the caller's completion source.
 */
using WELBEZO.Data.Models.Base;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace WELBEZO.Core.Runtime;

public sealed partial class RuntimeScheduler : IAsyncDisposable
{

    /// <summary>
    /// Values are stored as an int in _lifecycleState so they can be written with Volatile.Write.
    /// </summary>
    private enum LifecycleState : int
    {
        Stopped = 0,
        Running = 1,
        Stopping = 2,
        Disposed = 3
    }

    private async Task StopCoreAsync(CancellationTokenSource? tokenSource, Task? wheelTask, TaskCompletionSource completion)
    {
        try
        {
            try
            {
                tokenSource?.Cancel(throwOnFirstException: false);
            }
            catch (Exception exception)
            {
                _logger.LogWarning(exception, "运行时调度器取消通知异常，继续执行时间轮和分片停机收口。");
            }

            if (wheelTask != null)
            {
                using CancellationTokenSource waitTokenSource = new(TimeSpan.FromMilliseconds(_options.StopTimeoutMilliseconds));
                try
                {
                    // With the default 5000 ms, a wheel still running after 5 s makes WaitAsync
                    // throw OperationCanceledException. The IsCompleted check below keeps a wheel
                    // that ended canceled on its own from being reported as a timeout.
                    await wheelTask.WaitAsync(waitTokenSource.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    if (!wheelTask.IsCompleted)
                    {
                        _logger.Log(Debugger.IsAttached ? LogLevel.Debug : LogLevel.Warning, "运行时调度时间轮停止等待超时：阈值[{Timeout}ms]，继续执行分片停机收口。", _options.StopTimeoutMilliseconds);
                    }
                }
                catch (Exception exception)
                {
                    _logger.LogError(exception, "运行时调度时间轮停止异常，继续执行分片停机收口。");
                }
            }

            Task[] shardStops = new Task[_shards.Length];
            for (int i = 0; i < _shards.Length; i++)
            {
                shardStops[i] = StopShardAsync(_shards[i]);
            }

            await Task.WhenAll(shardStops).ConfigureAwait(false);
            _logger.LogInformation("运行时调度器已停止。");
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "运行时调度器停止收口异常，已完成资源隔离。");
        }
        finally
        {
            DisposeTokenSource(tokenSource, wheelTask);
            lock (_lifecycleSyncRoot)
            {
                // A wheel that is still running after the timeout stays referenced in _wheelTask.
                if (wheelTask == null || wheelTask.IsCompleted)
                {
                    _wheelTask = null;
                }

                _stopTask = null;
                if (_lifecycleState != (int)LifecycleState.Disposed)
                {
                    Volatile.Write(ref _lifecycleState, (int)LifecycleState.Stopped);
                }
            }

            // Signalled last, so awaiters resume only after the lifecycle state has been reset.
            completion.TrySetResult();
        }

    }

    private enum RuntimeCommandType
    {
        Upsert = 0,
        Remove = 1
    }

}
