/*
 * Runs RuntimeScheduler on its own, with a 5 ms tick and two shards and no fleet. A periodic Flow
 * job, due every 20 ms, counts its runs and completes a signal on the third. The test then checks
 * the active job count, that RemoveAsync stops any further runs, and that StopAsync clears
 * IsStarted.
 */
using Microsoft.Extensions.Logging.Abstractions;
using WELBEZO.Core.Runtime;

namespace WELBEZO.Core.Tests;

public class SchedulerTests
{
    [Fact]
    public async Task PeriodicJobRunsUntilRemovedAndTheSchedulerStops()
    {
        await using var scheduler = new RuntimeScheduler(NullLogger<RuntimeScheduler>.Instance,
            new RuntimeSchedulerOptions { TickMilliseconds = 5, ShardCount = 2 });
        var runs = 0;
        var ran = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Assert.True(scheduler.Upsert(new RuntimePeriodicJob
        {
            Id = "flow", Name = "流程", Kind = RuntimeJobKind.Flow, DueMilliseconds = 20,
            ExecuteAsync = _ =>
            {
                if (Interlocked.Increment(ref runs) == 3) ran.TrySetResult();
                return Task.CompletedTask;
            }
        }));

        scheduler.Start();
        await ran.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(1, scheduler.GetHealthSnapshot().ActiveJobCount);

        Assert.True(await scheduler.RemoveAsync("flow"));
        // The count is read after removal; a 100 ms wait, five times the due interval, would show
        // up any later run as a higher count.
        var afterRemove = Volatile.Read(ref runs);
        await Task.Delay(100);
        Assert.Equal(afterRemove, Volatile.Read(ref runs));
        Assert.Equal(0, scheduler.GetHealthSnapshot().ActiveJobCount);

        await scheduler.StopAsync();
        Assert.False(scheduler.GetHealthSnapshot().IsStarted);
    }
}
