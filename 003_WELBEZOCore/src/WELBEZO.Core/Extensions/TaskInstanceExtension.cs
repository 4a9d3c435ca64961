/*
 * Reads and writes lifecycle state on a three-level task tree (task instance, its processes, their
 * actions) and on car instant actions, where every state is a string compared against StateConst
 * values. String predicates sort states into groups: activate, execute, stop, transition,
 * interruptible, holding and recovery; the entity overloads only forward their State to them. The
 * pause reason is kept only on the task, through InterruptMode and InterruptTime, which
 * SetInterrupt writes. The cascade helpers push Pausing, Paused, Resuming or Resumed down to
 * processes and actions through MarkChildrenState. TryAdvanceByChildren moves a parent to Faulting
 * or Completing from its children's states, and the Finalize and FinalizeState helpers later write
 * the terminal state, EndTime and Remark.
 */
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Flow;
using WELBEZO.Data.Models.Instant;
using Common.NETCore.Timing;

namespace WELBEZO.Core.Extensions;

/// <summary>
/// TaskInstance 状态写入辅助方法。
/// <para>
/// 三层任务状态：
/// TaskInstance -> TaskInstanceProcess -> TaskInstanceAction。
/// 暂停、恢复、完成、取消、故障等状态变化统一经过这里收口。
/// </para>
/// </summary>
public static class TaskInstanceExtension
{
    /// <summary>
    /// A null task, a null priority, NaN or an infinity all yield double.MinValue, so such tasks
    /// rank below any finite priority; for example, Priority = NaN gives double.MinValue.
    /// </summary>
    internal static double GetPriority(this TaskInstance? task)
        => task?.Priority is { } value && double.IsFinite(value) ? value : double.MinValue;

    /// <summary>
    /// 允许被打断；为 null 时按可打断处理。
    /// </summary>
    public static bool GetEffectiveIsBreak(this TaskInstance taskInstance)
        => taskInstance.IsBreak ?? true;

    /// <summary>
    /// 允许抢占式运控；为 null 时按不抢占处理。
    /// </summary>
    public static bool GetEffectiveIsPreempt(this TaskInstance taskInstance)
        => taskInstance.IsPreempt ?? false;

    /// <summary>
    /// 任务是否已经被暂停。INTERRUPT_MODE/INTERRUPT_TIME 是人工和自动暂停的唯一暂停原因源。
    /// </summary>
    public static bool IsInterrupted(this TaskInstance taskInstance)
        => !string.IsNullOrWhiteSpace(taskInstance.InterruptMode);

    /// <summary>
    /// 判断任务是否已经被指定模式打断。
    /// </summary>
    public static bool IsInterruptedBy(this TaskInstance taskInstance, string mode)
        => string.Equals(taskInstance.InterruptMode, mode, StringComparison.Ordinal);

    /// <summary>
    /// 是否是人工打断。
    /// </summary>
    public static bool IsManualInterrupted(this TaskInstance taskInstance)
        => IsInterruptedBy(taskInstance, InterruptMode.Manual);

    /// <summary>
    /// 是否是抢占、回避或掉线恢复造成的自动打断。
    /// </summary>
    public static bool IsAutoInterrupted(this TaskInstance taskInstance)
        => IsInterruptedBy(taskInstance, InterruptMode.Preempt)
           || IsInterruptedBy(taskInstance, InterruptMode.Avoid)
           || IsInterruptedBy(taskInstance, InterruptMode.Recovery);

    /// <summary>
    /// 当前任务是否允许被抢占或掉线保护流程挂起。
    /// </summary>
    public static bool CanBeInterrupted(this TaskInstance taskInstance)
        => taskInstance.GetEffectiveIsBreak()
           && !taskInstance.IsManualInterrupted()
           && taskInstance.IsInterruptibleState();

    /// <summary>
    /// Forwards the task's State to the string overload below.
    /// </summary>
    public static bool IsInterruptibleState(this TaskInstance taskInstance)
        => taskInstance.State.IsInterruptibleState();

    /// <summary>
    /// Only the four steady states Distributed, Running, Paused and Resumed count; in-between
    /// states such as Pausing or Resuming, stop states, Released and null all give false.
    /// </summary>
    public static bool IsInterruptibleState(this string? state)
        => state is StateConst.Distributed
           or StateConst.Running
           or StateConst.Paused
           or StateConst.Resumed;

    /// <summary>
    /// Falls back to UpdateAt when no interrupt time was recorded, so a caller always gets a
    /// timestamp.
    /// </summary>
    public static DateTime GetInterruptTimeOrDefault(this TaskInstance taskInstance)
        => taskInstance.InterruptTime ?? taskInstance.UpdateAt;

    /// <summary>
    /// Clears through SetInterrupt, so the no-change check and the Touch call there also apply
    /// here.
    /// </summary>
    public static void ClearInterrupt(this TaskInstance taskInstance)
        => taskInstance.SetInterrupt(null, null);

    /// <summary>
    /// 协调层的任务候选项创建后允许执行时，把新任务的 INTERRUPT_MODE 统一设置为 Avoid 或 Preempt。
    /// </summary>
    /// <param name="taskInstance">准备进入执行链路的任务实例。</param>
    public static string GetInterruptModeForCandidate(this TaskInstance taskInstance)
        => taskInstance.Type == TaskTypeConst.Avoid ? InterruptMode.Avoid : InterruptMode.Preempt;

    public static void SetInterrupt(this TaskInstance taskInstance, string? mode, DateTime? interruptTime)
    {
        // Blank or whitespace modes are treated as no interrupt, and the time is dropped with
        // them; for example, SetInterrupt(" ", now) stores null for both fields, so a cleared
        // interrupt never keeps a stale time.
        if (string.IsNullOrWhiteSpace(mode))
        {
            mode = null;
            interruptTime = null;
        }
        // Returns early when both fields already match, so repeated calls with the same values do
        // not call Touch.
        if (taskInstance.InterruptMode == mode && taskInstance.InterruptTime == interruptTime)
            return;
        taskInstance.InterruptMode = mode;
        taskInstance.InterruptTime = interruptTime;
        // Touch receives Clock.Now, not the interrupt time that was stored.
        taskInstance.Touch(Clock.Now);
    }

    /// <summary>
    /// 主执行链路是否允许继续推进当前任务。
    /// HoldState 是隐藏暂停状态，但不清 INTERRUPT_MODE/INTERRUPT_TIME，所以 IsInterrupted 可能仍为 true。
    /// </summary>
    public static bool IsExecutionEnabled(this TaskInstance taskInstance)
        => taskInstance is not null && !taskInstance.IsChildFlowBlocked();

    /// <summary>
    /// Released plus every execute state; stop states and null give false.
    /// </summary>
    public static bool IsTaskInstanceActivateState(this string? state)
        => state is StateConst.Released || state.IsTaskInstanceExecuteState();

    /// <summary>
    /// Covers the nine states between distribution and the terminal states, including the
    /// in-between states; Released and the stop states are excluded.
    /// </summary>
    public static bool IsTaskInstanceExecuteState(this string? state)
        => (state is StateConst.Distributed or StateConst.Running or StateConst.Pausing
            or StateConst.Resumed or StateConst.Paused or StateConst.Resuming
            or StateConst.Completing or StateConst.Canceling or StateConst.Faulting);

    /// <summary>
    /// The three terminal states; each Finish overload leaves State and EndTime alone once one of
    /// these is set.
    /// </summary>
    public static bool IsTaskInstanceStopState(this string? state)
        => state is StateConst.Completed or StateConst.Canceled or StateConst.Faulted;

    /// <summary>
    /// Only Released counts as waiting for distribution.
    /// </summary>
    public static bool IsTaskInstanceDistributeState(this string? state)
        => state is StateConst.Released;

    /// <summary>
    /// The process and action overloads below reuse the task state sets, so editing
    /// IsTaskInstanceExecuteState or IsTaskInstanceStopState changes all three levels at once.
    /// </summary>
    public static bool IsTaskInstanceProcessExecuteState(this string? state) => state.IsTaskInstanceExecuteState();

    public static bool IsTaskInstanceProcessStopState(this string? state) => state.IsTaskInstanceStopState();

    public static bool IsTaskInstanceActionExecuteState(this string? state) => state.IsTaskInstanceExecuteState();

    public static bool IsTaskInstanceActionStopState(this string? state) => state.IsTaskInstanceStopState();

    /// <summary>
    /// Car instant actions have no pause states: Released, Running and the three terminal
    /// transition states count as active.
    /// </summary>
    public static bool IsCarInstantActionActivateState(this string? state)
        => state is StateConst.Released or StateConst.Running or StateConst.Completing
            or StateConst.Canceling or StateConst.Faulting;

    /// <summary>
    /// For car instant actions, the execute set is the same as the activate set.
    /// </summary>
    public static bool IsCarInstantActionExecuteState(this string? state)
        => state.IsCarInstantActionActivateState();

    /// <summary>
    /// Decides when the CarInstantAction Finish overload leaves State and EndTime untouched.
    /// </summary>
    public static bool IsCarInstantActionStopState(this string? state)
        => state is StateConst.Completed or StateConst.Canceled or StateConst.Faulted;

    /// <summary>
    /// IsExecutionEnabled depends on this check; Resumed is not blocked, so a resumed task can keep
    /// advancing.
    /// </summary>
    public static bool IsChildFlowBlocked(this TaskInstance taskInstance) => taskInstance.State.IsChildFlowBlocked();

    /// <summary>
    /// Pausing, Paused and Resuming block child flow; Resumed and Running do not.
    /// </summary>
    public static bool IsChildFlowBlocked(this string? state) =>
        state is StateConst.Pausing or StateConst.Paused or StateConst.Resuming;

    /// <summary>
    /// Forwards the task's State to the string overload below.
    /// </summary>
    public static bool IsTransitionState(this TaskInstance taskInstance) => taskInstance.State.IsTransitionState();

    /// <summary>
    /// The five in-between states that lead either to a pause, a resume or a terminal state.
    /// </summary>
    public static bool IsTransitionState(this string? state)
    {
        return state is StateConst.Pausing or StateConst.Resuming or StateConst.Completing
            or StateConst.Canceling or StateConst.Faulting;
    }

    /// <summary>
    /// 抢占候选：正常派发/执行或恢复相关状态才是抢占意义上的候选，已停止状态不再参与冲突挂起。
    /// </summary>
    public static bool IsPreemptCandidateState(this TaskInstance taskInstance) => taskInstance.State.IsPreemptCandidateState();

    /// <summary>
    /// Paused and Pausing are excluded, but Resuming is included.
    /// </summary>
    public static bool IsPreemptCandidateState(this string? state)
    {
        return state is StateConst.Distributed or StateConst.Running or StateConst.Resuming or StateConst.Resumed;
    }

    /// <summary>
    /// 运行态保持挂起：任务保持在运行链路内，只是不能继续下发动作。
    /// </summary>
    public static bool IsInterruptHoldingState(this TaskInstance taskInstance) => taskInstance.State.IsInterruptHoldingState();

    /// <summary>
    /// Includes Resumed but not Distributed or Running, so a task that was never paused is not
    /// treated as holding.
    /// </summary>
    public static bool IsInterruptHoldingState(this string? state)
    {
        return state is StateConst.Pausing or StateConst.Paused or StateConst.Resuming or StateConst.Resumed;
    }

    /// <summary>
    /// Forwards the task's State to the string overload below.
    /// </summary>
    public static bool IsInterruptResumeCandidateState(this TaskInstance taskInstance)
        => taskInstance.State.IsInterruptResumeCandidateState();

    /// <summary>
    /// The holding set without Resumed, because a Resumed task has already finished resuming.
    /// </summary>
    public static bool IsInterruptResumeCandidateState(this string? state)
    {
        return state is StateConst.Pausing or StateConst.Paused or StateConst.Resuming;
    }


    /// <summary>
    /// Forwards the task's State to the string overload below.
    /// </summary>
    public static bool IsRecoverySuspendState(this TaskInstance taskInstance)
        => taskInstance.State.IsRecoverySuspendState();

    /// <summary>
    /// The execute states without Completing, Canceling and Faulting; Released is not included.
    /// </summary>
    public static bool IsRecoverySuspendState(this string? state)
    {
        return state is StateConst.Distributed or StateConst.Running or StateConst.Pausing or StateConst.Paused or StateConst.Resuming or StateConst.Resumed;
    }

    /// <summary>
    /// 判断当前任务是否适合因车辆掉线而暂停。
    /// </summary>
    public static bool CanSuspendForRecovery(this TaskInstance taskInstance)
        => !taskInstance.IsManualInterrupted()
           && !taskInstance.State.IsTaskInstanceStopState()
           && taskInstance.IsRecoverySuspendState();

    /// <summary>
    /// Suspends only when CanSuspendForRecovery holds and HasReliableRecoveryCheckpoint reports
    /// false for this car; the checkpoint out value is discarded.
    /// </summary>
    public static bool ShouldSuspendForRecovery(this TaskInstance taskInstance, Car? car)
        => taskInstance.CanSuspendForRecovery()
           && !taskInstance.HasReliableRecoveryCheckpoint(car, out _);

    /// <summary>
    /// Only the first call records StartTime and calls Touch; later calls change nothing, so the
    /// original start time is kept.
    /// </summary>
    public static void EnsureStarted(this TaskInstance taskInstance, DateTime time)
    {
        if (taskInstance.StartTime is not null)
            return;

        taskInstance.StartTime = time;
        taskInstance.Touch(time);
    }

    /// <summary>
    /// Example: with StartTime 10:05, EndTime null and time 10:00, EndTime becomes 10:05, so the
    /// end is never before the start; when only EndTime is set, StartTime copies it.
    /// </summary>
    public static void EnsureFinished(this TaskInstance taskInstance, DateTime time)
    {
        if (taskInstance.StartTime is not null && taskInstance.EndTime is not null)
            return;

        taskInstance.StartTime ??= taskInstance.EndTime ?? time;
        taskInstance.EndTime ??= time < taskInstance.StartTime ? taskInstance.StartTime : time;
        taskInstance.Touch(time);
    }

    /// <summary>
    /// Goes through the TaskInstance Finish, which also clears the interrupt and the recovery
    /// checkpoint.
    /// </summary>
    public static void FinalizeCompleted(this TaskInstance taskInstance, DateTime time)
         => Finish(taskInstance, StateConst.Completed, time);
    /// <summary>
    /// A task can complete only when every process is Completed or Canceled and every action of
    /// those processes is also Completed or Canceled; Faulted does not count, and an empty process
    /// list gives true.
    /// </summary>
    internal static bool CanComplete(this TaskInstance taskInstance)
        => taskInstance.TaskInstanceProcesses.All(process => process.State is StateConst.Completed or StateConst.Canceled && process.CanComplete());


    /// <summary>
    /// Finish only fills Remark when it is still null, so an existing task remark wins over this
    /// one.
    /// </summary>
    public static void FinalizeCanceled(this TaskInstance taskInstance, DateTime time, string? remark = null)
        => Finish(taskInstance, StateConst.Canceled, time, remark);

    public static void FinalizeFaulted(this TaskInstance taskInstance, DateTime time, string? remark = null)
        => Finish(taskInstance, StateConst.Faulted, time, remark);

    /// <summary>
    /// Only the task receives the remark; each process tree is canceled without one.
    /// </summary>
    public static void FinalizeCanceledTree(this TaskInstance taskInstance, DateTime time, string? remark = null)
    {
        taskInstance.FinalizeCanceled(time, remark);
        foreach (var process in taskInstance.TaskInstanceProcesses)
        {
            process.FinalizeCanceledTree(time);
        }
    }

    /// <summary>
    /// The task's own remark becomes the default passed down the tree.
    /// </summary>
    public static void FinalizeFaultedTree(this TaskInstance taskInstance, DateTime time, string? remark = null)
    {
        remark ??= taskInstance.Remark;

        // Each process passes its own remark, or the inherited one if it has none, on to its
        // actions.
        taskInstance.FinalizeFaulted(time, remark);
        foreach (var process in taskInstance.TaskInstanceProcesses)
        {
            process.FinalizeFaultedTree(time, process.Remark ?? remark);
        }
    }

    /// <summary>
    /// Scans processes in list order, and the first Faulting or Faulted process decides the result
    /// even when later processes are still running.
    /// </summary>
    public static bool TryAdvanceByChildren(this TaskInstance taskInstance)
    {
        var completed = true;
        foreach (var process in taskInstance.TaskInstanceProcesses)
        {
            var state = process.State;
            if (state is StateConst.Faulting or StateConst.Faulted)
            {
                // Copies the process remark into the task only when the task has none.
                taskInstance.Remark ??= state = process.Remark;
                // Returns true only when the transition to Faulting actually took place.
                return taskInstance.TransitionTo(StateConst.Faulting) == StateChange.Changed;
            }
            // Example: processes [Completed, Running] leave completed false, so the method returns
            // false without a transition.
            completed &= process.State.IsTaskInstanceProcessStopState();
        }
        // An empty process list also leaves completed true and tries to move to Completing.
        return completed ? taskInstance.TransitionTo(StateConst.Completing) == StateChange.Changed : false;
    }


    /// <summary>
    /// 把仍在执行链路内的后代标记为 Pausing，供执行链路停止继续下发。
    /// 原始 INTERRUPT_MODE/INTERRUPT_TIME 由最外层入口记录，避免阶段、动作被外层自动暂停连带改写浅层原因。
    /// </summary>
    /// <param name="taskInstance">发生暂停的任务示例</param>
    public static void MarkChildrenPausing(this TaskInstance taskInstance)
    {
        // Processes in Running, Resuming or Resumed move to Pausing, and actions in those states
        // move to Pausing under every process, even when their process was not marked; the
        // interrupt fields are not touched.
        taskInstance.TaskInstanceProcesses.MarkChildrenState(
            process => process.IsPausePropagationActive(),
            StateConst.Pausing,
            action => action.IsPausePropagationActive(),
            StateConst.Pausing);
    }

    /// <summary>
    /// 把已经挂到更高层级的执行子孙标记为 Paused，供运行态隐藏暂停或最终 Pausing 收敛使用。
    /// </summary>
    /// <param name="taskInstance">准备收敛到 Paused 的任务示例</param>
    public static void MarkChildrenPaused(this TaskInstance taskInstance)
    {
        // Only items that are already Pausing become Paused; items in any other state are left as
        // they are.
        taskInstance.TaskInstanceProcesses.MarkChildrenState(
            process => process.State == StateConst.Pausing,
            StateConst.Paused,
            action => action.State == StateConst.Pausing,
            StateConst.Paused);
    }

    /// <summary>
    /// 把已经暂停的后代标记为 Resuming，供恢复链路继续分发。
    /// </summary>
    public static void MarkChildrenResuming(this TaskInstance taskInstance)
        => taskInstance.TryMarkChildrenResuming();

    /// <summary>
    /// Returns true when any single TransitionTo reported Changed; MarkChildrenResuming calls this
    /// and discards the result.
    /// </summary>
    public static bool TryMarkChildrenResuming(this TaskInstance taskInstance)
        => taskInstance.TaskInstanceProcesses.MarkChildrenState(
            process => process.State == StateConst.Paused,
            StateConst.Resuming,
            action => action.State == StateConst.Paused,
            StateConst.Resuming);

    /// <summary>
    /// 把已经恢复继续的后代标记为 Resumed。
    /// </summary>
    public static void MarkChildrenResumed(this TaskInstance taskInstance)
    {
        // Only items that are Resuming become Resumed.
        taskInstance.TaskInstanceProcesses.MarkChildrenState(
            process => process.State == StateConst.Resuming,
            StateConst.Resumed,
            action => action.State == StateConst.Resuming,
            StateConst.Resumed);
    }

    /// <summary>
    /// 把仍在执行链路内的步骤后代标记为 Pausing。
    /// 原始 INTERRUPT_MODE/INTERRUPT_TIME 保留在任务层，避免动作自动暂停连带覆盖步骤暂停原因。
    /// </summary>
    /// <param name="process">发生暂停的步骤示例</param>
    public static void MarkChildrenPausing(this TaskInstanceProcess process)
    {
        // Touches only the actions of this process; the process's own state is left to the caller.
        process.TaskInstanceActions.MarkChildrenState(
            action => action.IsPausePropagationActive(),
            StateConst.Pausing);
    }

    public static void MarkChildrenPaused(this TaskInstanceProcess process)
    {
        // Only Pausing actions become Paused.
        process.TaskInstanceActions.MarkChildrenState(
            action => action.State == StateConst.Pausing,
            StateConst.Paused);
    }

    /// <summary>
    /// 把已经暂停的动作标记为 Resuming，供步骤恢复链路继续下发未完成动作。
    /// </summary>
    public static void MarkChildrenResuming(this TaskInstanceProcess process)
        => process.TryMarkChildrenResuming();

    /// <summary>
    /// Returns true when any action transition reported Changed.
    /// </summary>
    public static bool TryMarkChildrenResuming(this TaskInstanceProcess process)
        => process.TaskInstanceActions.MarkChildrenState(
            action => action.State == StateConst.Paused,
            StateConst.Resuming);

    /// <summary>
    /// 仅强制把已经暂停的后代补齐为 Paused，供状态修复链路使用。
    /// </summary>
    public static bool ForceChildrenPaused(this TaskInstance taskInstance)
    {
        // One timestamp is shared by every ForceSetPaused call, so all affected items record the
        // same pause time.
        var time = Clock.Now;
        var changed = false;
        foreach (var process in taskInstance.TaskInstanceProcesses)
        {
            // Skipping a stopped process also skips all of its actions.
            if (process.State.IsTaskInstanceProcessStopState())
                continue;

            // Targets Running, Resuming, Resumed and Pausing items; Paused or Distributed items
            // are not forced.
            if (process.IsPausePropagationActive() || process.State == StateConst.Pausing)
                changed |= process.ForceSetPaused(time);

            foreach (var action in process.TaskInstanceActions)
            {
                if (action.State.IsTaskInstanceActionStopState())
                    continue;

                if (action.IsPausePropagationActive() || action.State == StateConst.Pausing)
                    changed |= action.ForceSetPaused(time);
            }
        }
        // True if any process or action reported a change through ForceSetPaused.
        return changed;
    }


    /// <summary>
    /// 恢复边界统一收口：只要是 InterruptMode 留下的暂停标记，就允许从 Paused/Pausing 继续流转。
    /// </summary>
    /// <param name="taskInstance">最外层恢复入口看到的任务示例</param>
    /// <param name="allowTransitionWithoutInterrupt">
    /// 创建任务的前置流程中允许跳过 InterruptMode 检查
    /// </param>
    public static bool TryPrepareRecoveryResume(
        this TaskInstance taskInstance,
        bool allowTransitionWithoutInterrupt = false)
    {
        // Only tasks that CanResumeAfterInterrupt accepts are moved; otherwise nothing changes and
        // false is returned.
        if (!taskInstance.CanResumeAfterInterrupt(allowTransitionWithoutInterrupt))
            return false;

        var changed = false;
        // A Pausing task goes through Paused and then to Resuming in a single call, and its
        // children follow the same two steps.
        if (taskInstance.State == StateConst.Pausing)
        {
            changed |= taskInstance.TransitionTo(StateConst.Paused) == StateChange.Changed;
            taskInstance.MarkChildrenPaused();
        }

        // State is read again here: if the move to Paused was refused, the task stays Pausing and
        // this step is skipped.
        if (taskInstance.State == StateConst.Paused)
        {
            changed |= taskInstance.TransitionTo(StateConst.Resuming) == StateChange.Changed;
            taskInstance.MarkChildrenResuming();
        }

        // Reflects only the task's own transitions; the child cascade results are not included.
        return changed;
    }

    /// <summary>
    /// 把任务标记为自动暂停。
    /// </summary>
    /// <param name="taskInstance">准备进入自动暂停的任务示例。</param>
    /// <param name="now">本次自动暂停的统一时间。</param>
    public static bool TryPauseForRecovery(this TaskInstance taskInstance, DateTime now)
    {
        // Any stopped task, manual interrupt or state outside the recovery suspend set returns
        // false with nothing changed.
        if (!taskInstance.CanSuspendForRecovery())
            return false;

        // If the task is already Paused with mode Recovery and a stored time, nothing is
        // rewritten, so the first pause time is kept. The children are still forced to Paused,
        // because the return uses a non-short-circuit |.
        var changed = taskInstance.State != StateConst.Paused
                      || !taskInstance.IsInterruptedBy(InterruptMode.Recovery)
                      || !taskInstance.InterruptTime.HasValue;

        if (changed)
        {
            // State is assigned directly without TransitionTo, so a Running task goes straight to
            // Paused without passing through Pausing.
            taskInstance.State = StateConst.Paused;
            taskInstance.SetInterrupt(InterruptMode.Recovery, now);
            taskInstance.Touch(now);
        }

        // 自动暂停必须下沉到后代：掉线恢复需要把当前阶段/动作一起停下。
        return changed | taskInstance.ForceChildrenPaused();
    }

    /// <summary>
    /// 当前任务是否允许从 Pausing/Paused/Resuming 恢复执行。
    /// 车辆掉线暂停使用 Recovery 模式，抢占式和回避式自动暂停使用 Preempt/Avoid 模式。
    /// </summary>
    /// <param name="taskInstance">准备恢复执行的任务示例。</param>
    /// <param name="allowTransitionWithoutInterrupt">
    /// 保留给创建前预检等无需记录原因的场景；主执行恢复入口保持默认开启。
    /// </param>
    public static bool CanResumeAfterInterrupt(
        this TaskInstance taskInstance,
        bool allowTransitionWithoutInterrupt = false)
        => taskInstance.IsInterruptedBy(InterruptMode.Recovery)
           || taskInstance.IsAutoInterrupted()
           && taskInstance.IsInterruptHoldingState()
           || allowTransitionWithoutInterrupt && taskInstance.IsRecoveryResumeTransitionState();

    /// <summary>
    /// 掉线恢复时是否应该自动继续。
    /// 运行态挂起从 Resumed 的下一拍开始推进恢复为 Resuming；
    /// 其他外层状态兼容为 Paused 后再执行恢复。
    /// </summary>
    /// <param name="taskInstance">
    /// 准备在车辆恢复可接管时检查的任务示例。
    /// </param>
    /// <param name="car">用于校验断点机型与当前恢复车辆是否一致的车辆。</param>
    public static bool ShouldAutoResumeAfterInterrupt(this TaskInstance taskInstance, Car car)
    {
        // Only Paused tasks with a Preempt, Avoid or Recovery interrupt qualify, and only when the
        // car passes IsRecoveryRunnable.
        if (taskInstance.State != StateConst.Paused
            || !taskInstance.IsAutoInterrupted()
            || !car.IsRecoveryRunnable())
            return false;

        // Preempt and Avoid pauses resume with no checkpoint check.
        if (!taskInstance.IsInterruptedBy(InterruptMode.Recovery))
            return true;

        // A Recovery pause resumes automatically only when CanRestoreSelection rejects the stored
        // checkpoint for this car; when the checkpoint can be restored, this returns false.
        var checkpoint = taskInstance.GetRecoveryCheckpoint();
        return !taskInstance.CanRestoreSelection(checkpoint, car);
    }

    /// <summary>
    /// Forwards the task's State to the string overload below.
    /// </summary>
    public static bool IsRecoveryResumeTransitionState(this TaskInstance taskInstance)
        => taskInstance.State.IsRecoveryResumeTransitionState();

    /// <summary>
    /// The same three states as IsInterruptResumeCandidateState, used by CanResumeAfterInterrupt
    /// when allowTransitionWithoutInterrupt is true.
    /// </summary>
    public static bool IsRecoveryResumeTransitionState(this string? state)
        => state is StateConst.Pausing or StateConst.Paused or StateConst.Resuming;

    /// <summary>
    /// 判断任务是否已经进入终态的内部过渡状态。
    /// Faulted 是故障恢复父状态，仍必须触发原地暂停扫描/重新选 AGV。
    /// </summary>
    public static bool IsRecoveryTerminalTransitionState(this TaskInstance? taskInstance)
        => taskInstance?.State is StateConst.Completing or StateConst.Canceling or StateConst.Faulting;

    /// <summary>
    /// A null process gives false, because null?.State matches none of the three states.
    /// </summary>
    public static bool IsRecoveryTerminalTransitionState(this TaskInstanceProcess? process)
        => process?.State is StateConst.Completing or StateConst.Canceling or StateConst.Faulting;

    /// <summary>
    /// A null action gives false, the same way as the process overload.
    /// </summary>
    public static bool IsRecoveryTerminalTransitionState(this TaskInstanceAction? action)
        => action?.State is StateConst.Completing or StateConst.Canceling or StateConst.Faulting;

    /// <summary>
    /// 当前状态是否仍参与执行链路的暂停级联。仅运行中、恢复中、已恢复的步骤参与。
    /// </summary>
    public static bool IsPausePropagationActive(this TaskInstanceProcess process)
        => process.State is StateConst.Running or StateConst.Resuming or StateConst.Resumed;

    /// <summary>
    /// Same first-call-only rule as the task overload.
    /// </summary>
    public static void EnsureStarted(this TaskInstanceProcess process, DateTime time)
    {
        if (process.StartTime is not null)
            return;

        process.StartTime = time;
        process.Touch(time);
    }

    /// <summary>
    /// Same clamping as the task overload: a missing StartTime copies EndTime or time, and EndTime
    /// is never earlier than StartTime.
    /// </summary>
    public static void EnsureFinished(this TaskInstanceProcess process, DateTime time)
    {
        if (process.StartTime is not null && process.EndTime is not null)
            return;

        process.StartTime ??= process.EndTime ?? time;
        process.EndTime ??= time < process.StartTime ? process.StartTime : time;
        process.Touch(time);
    }

    /// <summary>
    /// Unlike the task-level Finish, this path has no interrupt or checkpoint to clear.
    /// </summary>
    public static void FinalizeCompleted(this TaskInstanceProcess process, DateTime time)
        => Finish(process, StateConst.Completed, time);

    /// <summary>
    /// Every action must be Completed or Canceled; a Faulted action blocks completion, and an empty
    /// action list gives true.
    /// </summary>
    internal static bool CanComplete(this TaskInstanceProcess process)
        => process.TaskInstanceActions.All(action => action.State is StateConst.Completed or StateConst.Canceled);

    /// <summary>
    /// With allowComplete false, the process never moves to Completing but can still move to
    /// Faulting when an action faults. Example: actions [Completed, Completed] with allowComplete
    /// false return false.
    /// </summary>
    public static bool TryAdvanceByChildren(this TaskInstanceProcess process, bool allowComplete = true)
    {
        var completed = allowComplete;
        foreach (var action in process.TaskInstanceActions)
        {
            var state = action.State;
            if (state is StateConst.Faulting or StateConst.Faulted)
            {
                // The action's remark fills the process remark only when the process has none.
                process.Remark ??= state = action.Remark;
                return process.TransitionTo(StateConst.Faulting) == StateChange.Changed;
            }
            completed &= action.State.IsTaskInstanceActionStopState();
        }
        // Returns true only when the transition to Completing actually took place.
        return completed ? process.TransitionTo(StateConst.Completing) == StateChange.Changed : false;

    }

    /// <summary>
    /// No remark parameter exists at this level, so cancellation never writes Remark on a process.
    /// </summary>
    public static void FinalizeCanceled(this TaskInstanceProcess process, DateTime time)
        => Finish(process, StateConst.Canceled, time);

    public static void FinalizeFaulted(this TaskInstanceProcess process, DateTime time, string? remark = null)
        => Finish(process, StateConst.Faulted, time, remark);

    /// <summary>
    /// The process is canceled first and then each action; actions already stopped keep their
    /// state.
    /// </summary>
    public static void FinalizeCanceledTree(this TaskInstanceProcess process, DateTime time)
    {
        process.FinalizeCanceled(time);

        foreach (var action in process.TaskInstanceActions)
            action.FinalizeCanceled(time);
    }

    /// <summary>
    /// The process remark becomes the default passed to every action; an action that already has a
    /// remark keeps its own.
    /// </summary>
    public static void FinalizeFaultedTree(this TaskInstanceProcess process, DateTime time, string? remark = null)
    {
        remark ??= process.Remark;

        process.FinalizeFaulted(time, remark);
        foreach (var action in process.TaskInstanceActions)
            action.FinalizeFaulted(time, remark);
    }

    /// <summary>
    /// The TransitionTo result is ignored, the remark fills only an empty Remark, and the method
    /// always returns false.
    /// </summary>
    public static bool MarkFaulting(this TaskInstanceProcess process, string remark)
    {
        process.TransitionTo(StateConst.Faulting);
        process.Remark ??= remark;
        return false;
    }

    /// <summary>
    /// Same as the process overload: the transition result is ignored and false is always returned.
    /// </summary>
    public static bool MarkFaulting(this TaskInstanceAction action, string remark)
    {
        action.TransitionTo(StateConst.Faulting);
        action.Remark ??= remark;
        return false;
    }

    /// <summary>
    /// 当前状态是否仍参与执行链路的暂停级联。仅运行中、恢复中、已恢复的动作参与。
    /// </summary>
    public static bool IsPausePropagationActive(this TaskInstanceAction action)
        => action.State is StateConst.Running or StateConst.Resuming or StateConst.Resumed;

    /// <summary>
    /// Same first-call-only rule as the task overload.
    /// </summary>
    public static void EnsureStarted(this TaskInstanceAction action, DateTime time)
    {
        if (action.StartTime is not null)
            return;

        action.StartTime = time;
        action.Touch(time);
    }

    /// <summary>
    /// Same clamping as the task overload, applied to actions.
    /// </summary>
    public static void EnsureFinished(this TaskInstanceAction action, DateTime time)
    {
        if (action.StartTime is not null && action.EndTime is not null)
            return;

        action.StartTime ??= action.EndTime ?? time;
        action.EndTime ??= time < action.StartTime ? action.StartTime : time;
        action.Touch(time);
    }

    /// <summary>
    /// A Completed action needs no remark.
    /// </summary>
    public static void FinalizeCompleted(this TaskInstanceAction action, DateTime time)
        => Finish(action, StateConst.Completed, time);

    public static void FinalizeCanceled(this TaskInstanceAction action, DateTime time)
        => Finish(action, StateConst.Canceled, time);

    public static void FinalizeFaulted(this TaskInstanceAction action, DateTime time, string? remark = null)
        => Finish(action, StateConst.Faulted, time, remark);

    /// <summary>
    /// Same first-call-only rule, applied to car instant actions.
    /// </summary>
    public static void EnsureStarted(this CarInstantAction action, DateTime time)
    {
        if (action.StartTime is not null)
            return;

        action.StartTime = time;
        action.Touch(time);
    }

    /// <summary>
    /// Same clamping as the task overload, applied to car instant actions.
    /// </summary>
    public static void EnsureFinished(this CarInstantAction action, DateTime time)
    {
        if (action.StartTime is not null && action.EndTime is not null)
            return;

        action.StartTime ??= action.EndTime ?? time;
        action.EndTime ??= time < action.StartTime ? action.StartTime : time;
        action.Touch(time);
    }

    public static void FinalizeCompleted(this CarInstantAction action, DateTime time)
        => Finish(action, StateConst.Completed, time);

    public static void FinalizeCanceled(this CarInstantAction action, DateTime time)
        => Finish(action, StateConst.Canceled, time);

    public static void FinalizeFaulted(this CarInstantAction action, DateTime time, string? remark = null)
        => Finish(action, StateConst.Faulted, time, remark);

    /// <summary>
    /// A Completed task is finalized and then each process is handled by its own state; a Canceled
    /// or Faulted task finalizes its whole subtree and returns; any other state leaves the task
    /// untouched but still descends into its processes.
    /// </summary>
    internal static void FinalizeState(this TaskInstance task, DateTime time)
    {
        switch (task.State)
        {
            case StateConst.Completed:
                task.FinalizeCompleted(time);
                break;
            case StateConst.Canceled:
                task.FinalizeCanceledTree(time);
                return;
            case StateConst.Faulted:
                task.FinalizeFaultedTree(time);
                return;
        }

        foreach (var process in task.TaskInstanceProcesses)
            process.FinalizeState(time);
    }

    /// <summary>
    /// Follows the same pattern as the task overload, one level down.
    /// </summary>
    internal static void FinalizeState(this TaskInstanceProcess process, DateTime time)
    {
        switch (process.State)
        {
            case StateConst.Completed:
                process.FinalizeCompleted(time);
                break;
            case StateConst.Canceled:
                process.FinalizeCanceledTree(time);
                return;
            case StateConst.Faulted:
                process.FinalizeFaultedTree(time);
                return;
        }

        foreach (var action in process.TaskInstanceActions)
            action.FinalizeState(time);
    }

    /// <summary>
    /// Actions have no children, so every case returns; non-terminal states change nothing.
    /// </summary>
    internal static void FinalizeState(this TaskInstanceAction action, DateTime time)
    {
        switch (action.State)
        {
            case StateConst.Completed:
                action.FinalizeCompleted(time);
                return;
            case StateConst.Canceled:
                action.FinalizeCanceled(time);
                return;
            case StateConst.Faulted:
                action.FinalizeFaulted(time);
                return;
        }
    }

    /// <summary>
    /// Same rule as the action overload, applied to car instant actions.
    /// </summary>
    internal static void FinalizeState(this CarInstantAction action, DateTime time)
    {
        switch (action.State)
        {
            case StateConst.Completed:
                action.FinalizeCompleted(time);
                return;
            case StateConst.Canceled:
                action.FinalizeCanceled(time);
                return;
            case StateConst.Faulted:
                action.FinalizeFaulted(time);
                return;
        }
    }

    /// <summary>
    /// The interrupt and the recovery checkpoint are cleared on every call, even when the task is
    /// already stopped.
    /// </summary>
    private static void Finish(TaskInstance item, string state, DateTime time, string? remark = null)
    {
        item.ClearInterrupt();
        item.ClearRecoveryCheckpoint();
        // An already stopped task keeps its state and EndTime, so finalizing twice does not
        // overwrite the first result.
        if (!item.State.IsTaskInstanceStopState())
        {
            item.State = state;
            // When StartTime is null the comparison is false and EndTime becomes time; with
            // StartTime 10:05 and time 10:00, EndTime becomes 10:05.
            item.EndTime = time < item.StartTime ? item.StartTime : time;
            item.Touch(time);
        }

        // A remark fills Remark only when it is still empty, so the first recorded reason is kept.
        if (item.Remark is null && remark is not null)
        {
            item.Remark = remark;
            item.Touch(time);
        }

        // Fills a missing StartTime or EndTime, including on tasks that were already stopped.
        item.EnsureFinished(time);
    }

    private static void Finish(TaskInstanceProcess item, string state, DateTime time, string? remark = null)
    {
        // Same rules as the task Finish, without the interrupt and checkpoint clearing.
        if (!item.State.IsTaskInstanceProcessStopState())
        {
            item.State = state;
            item.EndTime = time < item.StartTime ? item.StartTime : time;
            item.Touch(time);
        }

        if (item.Remark is null && remark is not null)
        {
            item.Remark = remark;
            item.Touch(time);
        }

        item.EnsureFinished(time);
    }

    private static void Finish(TaskInstanceAction item, string state, DateTime time, string? remark = null)
    {
        // Same rules as the task Finish, applied to actions.
        if (!item.State.IsTaskInstanceActionStopState())
        {
            item.State = state;
            item.EndTime = time < item.StartTime ? item.StartTime : time;
            item.Touch(time);
        }

        if (item.Remark is null && remark is not null)
        {
            item.Remark = remark;
            item.Touch(time);
        }

        item.EnsureFinished(time);
    }

    private static void Finish(CarInstantAction item, string state, DateTime time, string? remark = null)
    {
        // Uses the car instant action stop set to decide whether State and EndTime may still
        // change.
        if (!item.State.IsCarInstantActionStopState())
        {
            item.State = state;
            item.EndTime = time < item.StartTime ? item.StartTime : time;
            item.Touch(time);
        }

        if (item.Remark is null && remark is not null)
        {
            item.Remark = remark;
            item.Touch(time);
        }

        item.EnsureFinished(time);
    }

    /// <summary>
    /// 按条件把步骤及其动作标记为目标状态。
    /// </summary>
    /// <param name="processes">要递归更新的步骤</param>
    /// <param name="shouldMarkProcess">判断步骤是否需要被标记</param>
    /// <param name="processState">步骤要标记成的状态</param>
    /// <param name="shouldMarkAction">判断动作是否需要被标记</param>
    /// <param name="actionState">动作要标记成的状态</param>
    private static bool MarkChildrenState(
        this IReadOnlyList<TaskInstanceProcess> processes,
        Func<TaskInstanceProcess, bool> shouldMarkProcess,
        string processState,
        Func<TaskInstanceAction, bool> shouldMarkAction,
        string actionState)
    {
        // Each process's actions are checked whether or not the process itself was marked, so
        // processes and actions are matched on their own states.
        var changed = false;
        for (var i = 0; i < processes.Count; i++)
        {
            var process = processes[i];
            if (shouldMarkProcess(process))
            {
                // Only a TransitionTo that reports Changed sets the flag; refused or no-op
                // transitions leave it false.
                changed |= process.TransitionTo(processState) == StateChange.Changed;
            }

            changed |= process.TaskInstanceActions.MarkChildrenState(shouldMarkAction, actionState);
        }

        return changed;
    }

    private static bool MarkChildrenState(
        this IReadOnlyList<TaskInstanceAction> actions,
        Func<TaskInstanceAction, bool> shouldMarkAction,
        string actionState)
    {
        // The result is true if at least one action transition reported Changed; an empty list
        // gives false.
        var changed = false;
        for (var i = 0; i < actions.Count; i++)
        {
            var action = actions[i];
            if (shouldMarkAction(action))
            {
                changed |= action.TransitionTo(actionState) == StateChange.Changed;
            }
        }

        return changed;
    }
}
