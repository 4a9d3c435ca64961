using WELBEZO.Core.Extensions;
using WELBEZO.Data.Models.Flow;

namespace WELBEZO.Core.Services.Cars;

internal sealed partial class CarDataService
{
    /// <summary>
    /// 让任务持久化的中断字段与状态一致：中断标记只在挂起链路状态（Pausing/Paused/Resuming/Resumed）上成立；
    /// 已结束的任务同时丢弃中断记忆。返回是否改动。
    /// Makes the persisted interrupt fields agree with the task state: an interrupt mark stands only on the holding
    /// states (Pausing/Paused/Resuming/Resumed); a finished task also drops its interrupt memory. Returns whether anything changed.
    /// </summary>
    /// <param name="taskInstance">任务实例 / task instance.</param>
    private bool NormalizeInterruptState(TaskInstance taskInstance)
    {
        // This runs before the checks below, so a finished task loses its interrupt record even
        // when its fields are already clear.
        if (taskInstance.State.IsTaskInstanceStopState())
        {
            RemoveInterrupt(taskInstance.Id);
        }

        var hasMode = taskInstance.IsInterrupted();
        if (!hasMode && taskInstance.InterruptTime is null)
        {
            return false;
        }

        // 无模式只有时间，或停在非挂起状态上的旧标记 / a time without a mode, or a stale mark on a non-holding state.
        if (!hasMode || !taskInstance.IsInterruptHoldingState())
        {
            taskInstance.ClearInterrupt();
            return true;
        }

        // A mode on a holding state is consistent and is left as it is.
        return false;
    }
}
