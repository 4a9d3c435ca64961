/*
 * Runs a periodic flow step: it first asks the boot service to distribute pending task instances,
 * then scans the car list for idle cars and submits a charge or standby task once a car has stayed
 * idle long enough. StartAsync and StopAsync only flip a running flag and raise the boot service's
 * lifecycle hooks, and ExecuteAsync does nothing while that flag is 0. Idle timing lives in a
 * per-car dictionary that is cleared whenever a car is busy, receives an idle task, or drops out
 * of the car list.
 */
using System.Globalization;
using Common.NETCore.Timing;
using WELBEZO.Core.Extensions;
using WELBEZO.Data.Consts.Flow;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Flow;
using Microsoft.Extensions.Logging;

namespace WELBEZO.Boot.Services.Flows;

/// <summary>
/// 任务流程服务：派发待派任务，并为空闲车辆生成待命与充电任务.Flow service: distributes pending tasks and creates standby and charge tasks for idle cars.
/// </summary>
public class FlowService : IAsyncDisposable
{
    /// <summary>
    /// 1 while started and 0 otherwise; it is swapped with Interlocked so repeated Start or Stop
    /// calls are no-ops and only the first caller raises the hooks.
    /// </summary>
    private int _isRunning;

    /// <summary> 车辆开始空闲的时间（按车辆主键） / When each car became idle, by car id </summary>
    private readonly Dictionary<string, DateTime> _idleSince = new(StringComparer.Ordinal);

    /// <summary>
    /// 获取启动服务.Get boot service.
    /// </summary>
    internal BootService BootService { get; }

    /// <summary>
    /// 任务流程服务实例.Flow service instance.
    /// </summary>
    /// <param name="bootService"></param>
    internal FlowService(BootService bootService)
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
        // Exchange returns the previous value, so a second StartAsync on a running service returns
        // without raising the starting and started hooks again.
        if (Interlocked.Exchange(ref _isRunning, 1) == 1) return Task.CompletedTask;

        try
        {
            BootService.OnFlowServiceStarting(this);
            BootService.OnFlowServiceStarted(this);
            return Task.CompletedTask;
        }
        catch
        {
            // A throwing hook resets the flag, so a later StartAsync can try again.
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
        // Only the call that flips the flag from 1 to 0 raises the stopping and stopped hooks.
        if (Interlocked.Exchange(ref _isRunning, 0) == 0) return Task.CompletedTask;

        BootService.OnFlowServiceStopping(this);
        BootService.OnFlowServiceStopped(this);
        return Task.CompletedTask;
    }

    /// <summary>
    /// 异步执行：派发待派任务，再为空闲超时的车辆提交充电或待命任务
    /// </summary>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    internal Task ExecuteAsync(CancellationToken cancellationToken)
    {
        // Cancellation or a stopped service makes the tick a silent no-op that returns a completed
        // task, not a canceled one.
        if (cancellationToken.IsCancellationRequested || Volatile.Read(ref _isRunning) == 0) return Task.CompletedTask;

        try
        {
            BootService.OnFlowServiceElapsing(this);
            // Distribution runs first, and the idle scan below then reads TaskInstanceList and
            // CarList as they stand after it.
            BootService.TryDistributePendingTaskInstances(out var distributed);
            ExecuteIdleCars(Clock.Now);
            if (distributed.Count > 0)
            {
                // Only ticks that distributed at least one task mark the runtime state changed;
                // idle tasks added by ExecuteIdleCars do not set it here.
                BootService.MarkRuntimeStateChanged(true);
            }
        }
        finally
        {
            BootService.OnFlowServiceElapsed(this);
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// 空闲车辆：可调度、无未结束任务。空闲满 CarIdleSecond 秒后，电量低于 CarMinBattery 去充电，否则去待命点（已在待命点或充电未到 CarMaxBattery 则不动）
    /// </summary>
    private void ExecuteIdleCars(DateTime now)
    {
        var config = BootService.ConfigData;
        // Config values are strings parsed with the invariant culture. A non-integer value throws
        // and aborts the tick, and the finally above still raises the elapsed hook.
        var idleSeconds = int.Parse(config.CarIdleSecond, CultureInfo.InvariantCulture);
        var minBattery = int.Parse(config.CarMinBattery, CultureInfo.InvariantCulture);
        var maxBattery = int.Parse(config.CarMaxBattery, CultureInfo.InvariantCulture);

        var busyCarIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var task in BootService.TaskInstanceList)
        {
            // A car counts as busy when any task names it and that task's state is not in
            // TaskInstanceConst.State.Stop.
            if (!string.IsNullOrWhiteSpace(task.CarId) && !TaskInstanceConst.State.Stop.Contains(task.State))
            {
                busyCarIds.Add(task.CarId);
            }
        }

        var cars = BootService.CarList;
        // Collects every car id in the current list so stale idle timers can be pruned after the
        // loop.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (var i = 0; i < cars.Count; i++)
        {
            var car = cars[i];
            seen.Add(car.Id);
            // Any busy condition clears the timer, so idleness must be continuous to count.
            if (!car.IsDispatchable() || car.CurrTaskInstance is not null || busyCarIds.Contains(car.Id))
            {
                _idleSince.Remove(car.Id);
                continue;
            }

            if (!_idleSince.TryGetValue(car.Id, out var since))
            {
                // The first idle sighting only starts the timer and submits nothing. With
                // CarIdleSecond 60 and a first sighting at 10:00:00, a tick at 10:00:59 is skipped
                // and a tick at 10:01:00 or later tries to create a task.
                _idleSince[car.Id] = now;
                continue;
            }

            if ((now - since).TotalSeconds < idleSeconds) continue;

            if (TryCreateIdleTask(car, minBattery, maxBattery, out var taskInstance))
            {
                ((IBootService)BootService).TaskInstanceAdd(taskInstance);
                BootService.Logger.LogInformation("车辆[{CarCode}]空闲[{Seconds}]秒，提交任务[{TaskName}]。", car.Code, idleSeconds, taskInstance.Name);
            }

            // The timer is cleared whether or not a task was created, so a car that stays idle
            // without getting a task is retried only after another full idle period.
            _idleSince.Remove(car.Id);
        }

        // ToList snapshots the stale keys, because removing entries while enumerating Keys would
        // throw.
        foreach (var carId in _idleSince.Keys.Where(id => !seen.Contains(id)).ToList())
        {
            _idleSince.Remove(carId);
        }
    }

    private bool TryCreateIdleTask(Car car, int minBattery, int maxBattery, out TaskInstance taskInstance)
    {
        taskInstance = null!;
        // A car is at a charger when its current node equals any charge entry's NodeId.
        var atCharge = BootService.ChargeList.Any(charge => charge.NodeId == car.CurrNodeId);

        // 在充电点且未充满则继续充电
        if (atCharge && car.Battery < maxBattery) return false;

        // Battery is low when it is below either the global CarMinBattery or the car's own
        // MinBattery. For example, with global 20, car 30 and battery 25, the car counts as low.
        // The !atCharge check keeps a car that is already at a charger from getting another charge
        // task.
        if (car.Battery < minBattery || car.Battery < car.MinBattery)
        {
            return !atCharge && BootService.TryGetChargeTaskInstance(car, _ => 0, out taskInstance);
        }

        // Otherwise the car is sent to standby unless it already sits on a standby node. The
        // selector passed to the boot service returns 0 for every candidate.
        return !BootService.StandbyList.Any(standby => standby.NodeId == car.CurrNodeId)
            && BootService.TryGetStandbyTaskInstance(car, _ => 0, out taskInstance);
    }

    /// <summary>
    /// 释放资源.Dispose resources.
    /// </summary>
    /// <returns></returns>
    public ValueTask DisposeAsync()
    {
        // Disposal only clears the running flag, which turns later ExecuteAsync calls into no-ops;
        // it raises no stop hooks.
        Interlocked.Exchange(ref _isRunning, 0);
        return ValueTask.CompletedTask;
    }
}
