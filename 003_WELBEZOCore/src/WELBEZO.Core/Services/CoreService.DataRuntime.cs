/*
 * Records runtime changes on task instances and refreshes a car's occupancy under the core write
 * lock. Marking a task invalidates its car's execution decision, advances its timestamp, resyncs
 * its indexes and flags the change.
 */
using Common.NETCore.Timing;
using WELBEZO.Core.Extensions;

namespace WELBEZO.Core.Services
{
    public partial class CoreService
    {
        /// <summary>
        /// 标记任务运行态已变化。
        /// 返回值含义是：传入的 taskInstanceId 对应的任务实例在当前内存索引里真的存在，
        /// 而不是“运行态一定发生变化”。
        /// 这里会失效决策缓存、刷新更新时间，并同步实例索引。
        /// </summary>
        public bool MarkTaskInstanceRuntimeStateChanged(string taskInstanceId)
        {
            return WriteLock(() =>
            {
                if (!DataService.TaskInstanceById.TryGetValue(taskInstanceId, out var runTask))
                {
                    return false;
                }

                InvalidateExecutionDecisionNoLock(runTask.CarId);
                // taskTime ends as the largest UpdateAt tick across the task tree; the touch uses
                // the later of now and that maximum plus 10 ticks, keeping the task newer than
                // every child even if the clock lags. Example: now at 1000 ticks and a parameter
                // at 1005 gives 1015.
                var taskTime = runTask.UpdateAt.Ticks;
                foreach (var process in runTask.TaskInstanceProcesses)
                {
                    taskTime = Math.Max(taskTime, process.UpdateAt.Ticks);
                    foreach (var action in process.TaskInstanceActions)
                    {
                        taskTime = Math.Max(taskTime, action.UpdateAt.Ticks);
                        foreach (var parameter in action.TaskInstanceParameters)
                        {
                            taskTime = Math.Max(taskTime, parameter.UpdateAt.Ticks);
                        }
                    }
                }
                var now = Clock.Now;
                runTask.Touch(new DateTime(Math.Max(now.Ticks, taskTime + 10), now.Kind));
                DataService.SyncTaskInstanceIndexesNoLock(runTask);
                DataService.MarkTaskRuntimeStateChangedNoLock();
                return true;
            });
        }

        internal bool RefreshCarOccupy(WELBEZO.Data.Models.Data.Car car, Helpers.TaskInstanceHelper.OccupyState? before = null)
        {
            return WriteLock(() =>
            {
                var after = Helpers.TaskInstanceHelper.CaptureOccupy(
                    car,
                    Helpers.TaskInstanceHelper.CaptureRoute(car, before?.Route ?? default));
                // An unchanged capture returns false early; when TryQueueRuntimeStateChangeNoLock
                // accepts, the car is only marked dirty, otherwise its route, occupancy and
                // traffic are refreshed now.
                if (before.HasValue && after == before.Value)
                    return false;

                if (TryQueueRuntimeStateChangeNoLock(false, false))
                {
                    DataService.MarkCarOccupyAndTrafficDirtyNoLock(car.Id);
                    return true;
                }

                return DataService.RefreshCarRouteOccupyAndTrafficNoLock(car);
            });
        }
        /// <summary>
        /// These forward to DataService without taking the core lock.
        /// </summary>
        internal void SetOccupy() => DataService.SetOccupy();
        internal void SetTraffic() => DataService.SetTraffic();
    }
}
