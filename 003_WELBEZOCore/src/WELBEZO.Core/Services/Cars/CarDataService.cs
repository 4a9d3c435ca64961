using WELBEZO.Core.Extensions;
using WELBEZO.Core.Services.Data;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using Common.NETCore.Timing;
using Common.Service.Models;
using WELBEZO.Data.Models.Base;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Flow;
using WELBEZO.Data.Models.Instant;

namespace WELBEZO.Core.Services.Cars;

internal sealed partial class CarDataService(CarService carService)
{
    internal CarService CarService { get; } = carService;

    /// <summary>
    /// Per-task anti-oscillation memory keyed by task Id with ordinal comparison. It lives only in
    /// memory.
    /// </summary>
    private readonly Dictionary<string, InterruptState> _interrupts = new(StringComparer.Ordinal);

    /// <summary>
    /// Stopwatch timestamp of the next allowed sweep of _interrupts.
    /// </summary>
    private long _nextInterruptCleanup;

    // Sole owner of instant action order, checkpoint resolution, and Action runtime overlay writes.
    internal bool RefreshInstantActionSelection(Car car)
    {
        return ExecuteExecutionStateWrite(car, () =>
        {
            // Instant actions are rebuilt as one ordered pipeline: load DB order,
            // choose the checkpoint action, then write the runtime Prev/Curr/Next overlay.
            List<CarInstantAction> carInstantActions = CarService.CoreService.DataService.GetExecuteCarInstantActionsByCarIdNoLock(car.Id);
            ApplyCarInstantActionSelectionNoLock(
                car,
                carInstantActions,
                car.CurrTaskInstance?.GetRecoveryCheckpoint());
            return SyncRecoveryCheckpointNoLock(car);
        });
    }

    // Sole owner of execute task ordering, preempt/resume decisions, checkpoint resolution, and children selection.
    internal bool RefreshTaskSelection(Car car)
    {
        return ExecuteExecutionStateWrite(car, () =>
        {
            bool changed = LoadTaskInstancesNoLock(car);
            return SyncRecoveryCheckpointNoLock(car) | changed;
        });
    }

    // Loads the complete execution state as one pipeline: instant actions first to restore the checkpoint selection,
    // then tasks, then the recovery checkpoint.
    internal bool LoadExecutionState(Car car, bool publishStateChange)
    {
        return ExecuteExecutionStateWrite(car, () => LoadFullExecutionStateNoLock(car), publishStateChange);
    }

    // The checkpoint is the recovery core: persist it whenever the current refs change so the service is restart-safe.
    // This is the only place that writes CurrTask*Id; never write those fields anywhere else.
    internal bool SyncRecoveryCheckpointNoLock(Car car)
    {
        TaskInstance? taskInstance = car.CurrTaskInstance;
        if (taskInstance is null)
        {
            // Without a current task, nothing is persisted and the call reports no change.
            return false;
        }

        // EnsureCurrentTaskFlowRunning may unfreeze stale descendants, reshaping the persisted
        // tree; a reshaped tree changes the resolved process/action/instant action, so this flag
        // must feed SetRecoveryCheckpoint below.
        bool changed = EnsureCurrentTaskFlowRunning(taskInstance, car.CurrTaskInstanceProcess);
        TaskInstanceRecoveryCheckpoint recoveryCheckpoint = taskInstance.GetRecoveryCheckpoint();
        // The defaults keep a missing checkpoint on the reshaped chain's head, never on the
        // stored refs — those still point at the pre-reset chain when the tree was reshaped.
        TaskInstanceProcess? taskInstanceProcess = car.CurrTaskInstanceProcess ?? taskInstance.ResolveRecoveryProcessFromCheckpoint(recoveryCheckpoint);
        TaskInstanceAction? taskInstanceAction = car.CurrTaskInstanceAction ?? taskInstanceProcess.ResolveRecoveryAction(recoveryCheckpoint);
        CarInstantAction? carInstantAction = car.CurrCarInstantAction ?? TaskInstanceRecoveryExtension.ResolveRecoveryInstantAction(car.CarInstantActions, recoveryCheckpoint);
        // Compound assignment keeps SetRecoveryCheckpoint running even when the tree was already
        // reshaped.
        changed |= taskInstance.SetRecoveryCheckpoint(car, taskInstanceProcess, taskInstanceAction, carInstantAction);
        if (changed)
        {
            CarService.CoreService.DataService.SyncTaskInstanceIndexesNoLock(taskInstance);
        }

        return changed;
    }

    // A frozen current task is a partial-pause state left when a finer route could not advance:
    // everything up to the active Action was paused together, but the Action itself may still be
    // parked behind per-edge locks — its currently held lock keeps it "Running". Plain "Paused"
    // can never start a new Action, while Action-level interrupt/preempt requires the current
    // TaskInstance to be "Running". Released or Finished tasks are never thawed: recovery leaves
    // an interrupted cancelling task on its Released tail, and thawing it would bring a task
    // interrupted for a finer reason (ProcessInterruptMode.Action) back to "Running".
    private static bool EnsureCurrentTaskFlowRunning(TaskInstance taskInstance, TaskInstanceProcess? taskInstanceProcess) =>
        taskInstance.State == "Running"
            ? taskInstance.TryMarkChildrenResuming()
            : taskInstanceProcess?.State is "Running" or "Resuming" or "Resumed"
                && taskInstanceProcess.TryMarkChildrenResuming();

    /// <summary>
    /// LoadExecutionState can suppress publishing, while the diff is still computed and returned.
    /// </summary>
    private bool ExecuteExecutionStateWrite(Car car, Func<bool> action, bool publishStateChange = true)
    {
        return CarService.CoreService.ExecuteCarWrite(car, () =>
        {
            // Hot refresh is allowed to race with container/assign. No-op when the target disappeared or a snapshot is live.
            DataService dataService = CarService.CoreService.DataService;
            if (!dataService.IsCurrentCarNoLock(car))
            {
                return false;
            }

            // Snapshot before the machine pipeline runs, then diff once: one bounded candidate cycle,
            // one CAS publish (with its state backfill) or one append.
            CoreService.CarExecutionPublishState beforeState = dataService.CaptureCarExecutionPublishStateNoLock(car);
            bool changed = action();
            // Re-checked because the car may have stopped being current during the action. In that
            // case nothing is published and false is returned, even if the action changed
            // something.
            if (!dataService.IsCurrentCarNoLock(car))
            {
                return false;
            }

            CoreService.CarExecutionPublishState afterState = dataService.RefreshCarExecutionPublishStateNoLock(car);
            // Only Execution and Occupy count as a published state change.
            bool stateChanged = beforeState.Execution != afterState.Execution || beforeState.Occupy != afterState.Occupy;
            if (publishStateChange)
            {
                dataService.PublishCarExecutionStateChangeNoLock(car, beforeState, afterState, changed);
            }

            return stateChanged | changed;
        });
    }

    private bool LoadTaskInstancesNoLock(Car car)
    {
        // This is the single loader path for task execution candidates:
        // fetch all execute tasks, clean stale interrupt memory, then run one selection pipeline.
        List<TaskInstance> taskInstances = CarService.CoreService.DataService.GetExecuteTaskInstancesByCarIdNoLock(car.Id);
        bool interruptChanged = CleanupInterruptState(taskInstances);
        // Assigned before selection, so the in-place reordering by Select is visible on
        // car.TaskInstances.
        car.TaskInstances = taskInstances;
        TaskInstance? currentTaskInstance = ApplyTaskInstanceSelectionNoLock(car, taskInstances);
        ApplyTaskInstanceChildrenSelectionNoLock(car, currentTaskInstance);
        return interruptChanged;
    }

    // Loads the complete execution state as one pipeline: instant actions first restore the checkpoint selection,
    // then tasks (whose own children selection reuses the same ordered lists), then the recovery checkpoint.
    private bool LoadFullExecutionStateNoLock(Car car)
    {
        List<CarInstantAction> carInstantActions = CarService.CoreService.DataService.GetExecuteCarInstantActionsByCarIdNoLock(car.Id);
        // No task is loaded yet, so the first pass cannot use a checkpoint. The second pass below
        // applies it once the current task is known.
        ApplyCarInstantActionSelectionNoLock(car, carInstantActions, recoveryCheckpoint: null);
        bool changed = LoadTaskInstancesNoLock(car);
        // Re-anchor the Action overlay to the recovery-restored selection.
        ApplyCarInstantActionSelectionNoLock(
            car,
            carInstantActions,
            recoveryCheckpoint: car.CurrTaskInstance?.GetRecoveryCheckpoint());
        return SyncRecoveryCheckpointNoLock(car) | changed;
    }

    // Three-way overlay shift shared by Task and Action (Instant) selection.
    private static (T Prev, T Curr, T Next) Select<T>(List<T> items, string? selectedId, T previous, T current) where T : SyncModel
    {
        if (items.Count > 1 && !string.IsNullOrWhiteSpace(selectedId))
        {
            for (int index = 0; index < items.Count; index++)
            {
                if (items[index].Id != selectedId)
                {
                    continue;
                }

                if (index > 0)
                {
                    T selectedItem = items[index];
                    items.RemoveAt(index);
                    items.Insert(0, selectedItem);
                }

                break;
            }
        }

        T currItem = items.Count == 0 ? default! : items[0];
        // Prev shifts only when the current item really changed. A repeated refresh of the same
        // selection keeps the older Prev.
        if (!EqualityComparer<T>.Default.Equals(current, currItem))
        {
            previous = current;
        }

        return (previous, currItem, items.Count <= 1 ? default! : items[1]);
    }

    private TaskInstance? ApplyTaskInstanceSelectionNoLock(Car car, List<TaskInstance> taskInstances)
    {
        TaskInstance? currentTaskInstance = SelectCurrTaskInstance(
            car,
            taskInstances,
            car.CurrTaskInstance);
        (car.PrevTaskInstance, car.CurrTaskInstance, car.NextTaskInstance) = Select(
            taskInstances,
            currentTaskInstance?.Id,
            car.PrevTaskInstance,
            car.CurrTaskInstance);
        return currentTaskInstance;
    }

    private void ApplyCarInstantActionSelectionNoLock(Car car, List<CarInstantAction> carInstantActions, TaskInstanceRecoveryCheckpoint? recoveryCheckpoint = null)
    {
        car.CarInstantActions = carInstantActions;
        // The checkpoint overrides the selection only when the current task allows restoring.
        // Otherwise the current instant action is kept by Id.
        string? currentActionId = car.CurrTaskInstance?.CanRestoreSelection(recoveryCheckpoint, car) == true
            ? TaskInstanceRecoveryExtension.ResolveRecoveryInstantAction(carInstantActions, recoveryCheckpoint)?.Id
            : null;
        currentActionId ??= car.CurrCarInstantAction?.Id;
        (car.PrevCarInstantAction, car.CurrCarInstantAction, car.NextCarInstantAction) = Select(
            carInstantActions,
            currentActionId,
            car.PrevCarInstantAction,
            car.CurrCarInstantAction);
    }

    private void ApplyTaskInstanceChildrenSelectionNoLock(Car car, TaskInstance? currentTaskInstance)
    {
        TaskInstanceRecoveryCheckpoint? recoveryCheckpoint = currentTaskInstance?.GetRecoveryCheckpoint();
        // Children are listed only for a task that is executing or holding for an interrupt; for
        // any other task they are cleared.
        bool executionChildrenOnly = currentTaskInstance is { } executionTask
            && (executionTask.IsExecutionEnabled() || executionTask.IsInterruptHoldingState());

        string? currentProcessId;
        if (currentTaskInstance?.CanRestoreSelection(recoveryCheckpoint, car) == true)
        {
            currentProcessId = recoveryCheckpoint?.CurrProcessId;
        }
        else
        {
            TaskInstanceProcess? taskProcess = car.CurrTaskInstanceProcess;
            // A remembered process is kept only if it belongs to the newly selected task.
            currentProcessId = taskProcess is not null && taskProcess.TaskInstanceId == currentTaskInstance?.Id ? taskProcess.Id : null;
        }

        List<TaskInstanceProcess> taskInstanceProcesses = FilterChildren(
            executionChildrenOnly ? currentTaskInstance?.TaskInstanceProcesses : null,
            car.TaskInstanceProcesses,
            currentProcessId,
            process => process.State == "Released" || TaskInstanceExtension.IsTaskInstanceProcessExecuteState(process.State));
        car.TaskInstanceProcesses = taskInstanceProcesses;
        (car.PrevTaskInstanceProcess, car.CurrTaskInstanceProcess, car.NextTaskInstanceProcess) = Select(
            taskInstanceProcesses,
            currentProcessId,
            car.PrevTaskInstanceProcess,
            car.CurrTaskInstanceProcess);

        // Runs after the process selection, because the action filter and ownership check read the
        // just-updated CurrTaskInstanceProcess.
        string? currentActionId;
        if (currentTaskInstance?.CanRestoreSelection(recoveryCheckpoint, car) == true)
        {
            currentActionId = recoveryCheckpoint?.CurrActionId;
        }
        else
        {
            TaskInstanceAction? taskAction = car.CurrTaskInstanceAction;
            currentActionId = taskAction is not null && taskAction.TaskInstanceProcessId == car.CurrTaskInstanceProcess?.Id ? taskAction.Id : null;
        }

        List<TaskInstanceAction> taskInstanceActions = FilterChildren(
            executionChildrenOnly ? car.CurrTaskInstanceProcess?.TaskInstanceActions : null,
            car.TaskInstanceActions,
            currentActionId,
            action => action.State == "Released" || TaskInstanceExtension.IsTaskInstanceActionExecuteState(action.State));
        car.TaskInstanceActions = taskInstanceActions;
        (car.PrevTaskInstanceAction, car.CurrTaskInstanceAction, car.NextTaskInstanceAction) = Select(
            taskInstanceActions,
            currentActionId,
            car.PrevTaskInstanceAction,
            car.CurrTaskInstanceAction);
    }

    /// <summary>
    /// Returns the previous list instance when nothing changed, so callers can keep the same list.
    /// That is the case when the included items of source match previous by reference, with the
    /// selected item at previous[0] and the rest in source order. Otherwise it returns a fresh
    /// filtered list in source order, and Select then moves the selected item to the front.
    /// Example: previous [B, A], source [A, B], selected B keeps previous.
    /// </summary>
    private static List<T> FilterChildren<T>(List<T>? source, List<T> previous, string? selectedId, Predicate<T> include) where T : SyncModel
    {
        if (source is null)
        {
            // With no source, an already empty previous list is reused and a non-empty one is
            // replaced by a new empty list, so the children are cleared.
            return previous.Count == 0 ? previous : [];
        }

        T? selected = null;
        if (!string.IsNullOrWhiteSpace(selectedId))
        {
            foreach (T item in source)
            {
                if (item.Id == selectedId && include(item))
                {
                    selected = item;
                    break;
                }
            }
        }

        int previousIndex = 0;
        if (selected is not null)
        {
            if (previous.Count == 0 || !ReferenceEquals(previous[0], selected))
            {
                return source.FindAll(include);
            }

            previousIndex = 1;
        }

        foreach (T item in source)
        {
            if (ReferenceEquals(item, selected) || !include(item))
            {
                continue;
            }

            if (previousIndex >= previous.Count || !ReferenceEquals(previous[previousIndex++], item))
            {
                return source.FindAll(include);
            }
        }

        return previousIndex != previous.Count ? source.FindAll(include) : previous;
    }

    // Core single-AGV decision:
    // 1. Transition state is sticky, so Picking/Delivering/Pausing cannot be replaced.
    // 2. Keep the normal front task when it is automatic.
    // 3. If normal work is a manual hold, pause and let preempt hosts queue/select rescue work.
    // 4. Resume auto-interrupted work only to entry/action safe points, not half-finished physical motion.
    private TaskInstance? SelectCurrTaskInstance(
        Car car,
        List<TaskInstance> taskInstances,
        TaskInstance? prevTaskInstance)
    {
        if (taskInstances.Count == 0)
        {
            return null;
        }

        DateTime now = Clock.Now;
        // Maps the old current task onto the freshly loaded instance with the same Id, so the
        // ReferenceEquals checks below work. It is null when that task is no longer among the
        // execute tasks.
        prevTaskInstance = ResolveTaskInstanceReference(taskInstances, prevTaskInstance);
        TaskInstance? front = taskInstances.Find(task => !task.IsInterruptHoldingState());
        TaskInstance? transitioning = taskInstances.Find(task => task.IsTransitionState());
        if (transitioning is not null)
        {
            // A transitioning task that is also holding for an interrupt gives way to the first
            // non-holding task, if there is one.
            return transitioning.IsInterruptHoldingState() && front is not null
                ? front
                : transitioning;
        }

        if (prevTaskInstance is null)
        {
            if (front is not null)
            {
                return front;
            }

            // Auto-interrupted work is resumed only when every task is holding for an interrupt.
            TaskInstance? interruptCandidate = FindInterruptResumeCandidate(taskInstances);
            if (interruptCandidate is not null && CanResumeInterrupt(interruptCandidate))
            {
                return SelectCurrentTaskInstance(car, interruptCandidate);
            }
        }
        else
        {
            if (prevTaskInstance.IsManualInterrupted())
            {
                return prevTaskInstance;
            }

            // A task that cannot be interrupted is never put up for preemption.
            if (!prevTaskInstance.CanBeInterrupted())
            {
                return SelectCurrentTaskInstance(car, prevTaskInstance);
            }
        }

        TaskInstance? preemptCandidate = SelectPreemptCandidate(car, taskInstances, prevTaskInstance);
        if (preemptCandidate is not null && prevTaskInstance is not null)
        {
            // A missing record reads as the default struct (Count 0). The candidate inherits the
            // pre-pause count of the task it displaces plus one, so a chain of preemptions keeps
            // counting toward ContinuousPreemptLimit.
            _interrupts.TryGetValue(prevTaskInstance.Id, out InterruptState state);
            int nextCount = state.Count + 1;
            // An already Paused task skips the transition. If the move to Pausing is refused, no
            // preemption happens and the previous task stays current.
            if (prevTaskInstance.State != "Paused" && !MarkPausing(prevTaskInstance, preemptCandidate.GetInterruptModeForCandidate(), now))
            {
                return prevTaskInstance;
            }

            CarFlowService.RestoreTraversedRouteNoLock(car);
            // The candidate keeps its existing ResumeUntil; only the paused task gets a resume
            // cooldown, through MarkPausing.
            MarkTaskPreemptSelected(preemptCandidate, setResumeCooldown: false, count: nextCount);
        }

        // taskInstances is non-empty here, so taskInstances[0] is the last fallback.
        return SelectCurrentTaskInstance(car, preemptCandidate ?? prevTaskInstance ?? taskInstances[0]);
    }

    private TaskInstance SelectCurrentTaskInstance(Car car, TaskInstance taskInstance)
    {
        // The auto-interrupted task resumes only after its resume cooldown has passed; otherwise
        // it is returned still interrupted.
        if (taskInstance.ShouldAutoResumeAfterInterrupt(car) && CanResumeInterrupt(taskInstance))
        {
            // A task interrupted at Route granularity froze on its in-flight movement process.
            // Resuming there would keep driving the cancelled process (the traversed route was
            // already restored, so it would walk back along it) — the re-run has to start at the
            // Edge with those per-edge Actions skipped. Resetting re-evaluates neighbors, whose
            // child-action selection clears the Interrupted mark of the surviving original race
            // node so it resumes normally.
            taskInstance.TryPrepareRecoveryResume();
            taskInstance.ClearInterrupt();
            MarkTaskResumed(taskInstance);
            CarService.CoreService.DataService.SyncTaskInstanceIndexesNoLock(taskInstance);
        }

        return taskInstance;
    }

    private static TaskInstance? ResolveTaskInstanceReference(List<TaskInstance> taskInstances, TaskInstance? candidate)
    {
        if (candidate is null)
        {
            return null;
        }

        for (int index = 0; index < taskInstances.Count; index++)
        {
            TaskInstance item = taskInstances[index];
            if (string.Equals(item.Id, candidate.Id, StringComparison.Ordinal))
            {
                return item;
            }
        }

        return null;
    }

    private static TaskInstance? FindInterruptResumeCandidate(List<TaskInstance> taskInstances)
    {
        TaskInstance? selectedTask = null;
        DateTime selectedTime = DateTime.MaxValue;
        for (int index = 0; index < taskInstances.Count; index++)
        {
            TaskInstance taskInstance = taskInstances[index];
            if (!taskInstance.IsAutoInterrupted() || !taskInstance.IsInterruptResumeCandidateState())
            {
                continue;
            }

            DateTime interruptTime = taskInstance.GetInterruptTimeOrDefault();
            // The earliest interrupt wins, ties go to the earliest CreateAt, and further ties keep
            // the first in list order.
            if (selectedTask is null
                || interruptTime < selectedTime
                || interruptTime == selectedTime && taskInstance.CreateAt < selectedTask.CreateAt)
            {
                selectedTask = taskInstance;
                selectedTime = interruptTime;
            }
        }

        return selectedTask;
    }

    private TaskInstance? SelectPreemptCandidate(Car car, List<TaskInstance> taskInstances, TaskInstance? prevTaskInstance)
    {
        if (prevTaskInstance is null)
        {
            return null;
        }

        TaskInstance? deploymentCandidate = null;
        // The host answers with a nullable bool. true means its pick is mapped into this list,
        // false means no preemption, and null means the built-in search runs, but only for an
        // interruptible task at a safe point.
        TaskInstance? candidate = CarService.CoreService.OnTrySelectPreemptTaskInstance(car, prevTaskInstance, taskInstances, ref deploymentCandidate) switch
        {
            // The deployment host decides here; its pick still passes the shared guards below.
            true => ResolveTaskInstanceReference(taskInstances, deploymentCandidate),
            false => null,
            null when prevTaskInstance.CanBeInterrupted() && IsPreemptSafePoint(car)
                => FindBestPreemptCandidate(taskInstances, prevTaskInstance, prevTaskInstance.GetPriority()),
            _ => null
        };
        // Every pick, including the host's, must differ from the current task and pass the hold
        // and count limits of the current task.
        return candidate is not null && !ReferenceEquals(candidate, prevTaskInstance) && CanPreemptTask(prevTaskInstance)
            ? candidate
            : null;
    }

    private bool MarkPausing(TaskInstance taskInstance, string interruptMode, DateTime now)
    {
        // Only an actual transition marks the interrupt, pauses the children and starts the hold,
        // so a repeated request does not extend the hold.
        if (taskInstance.TransitionTo("Pausing") != StateChange.Changed)
        {
            return false;
        }

        taskInstance.SetInterrupt(interruptMode, now);
        taskInstance.MarkChildrenPausing();
        MarkTaskPreemptSelected(taskInstance);
        CarService.CoreService.DataService.SyncTaskInstanceIndexesNoLock(taskInstance);
        return true;
    }

    // Preemption should normally run when the current task has just passed a settled physical boundary.
    // None = event based only; Node/Action/Edge/Route define the smallest interruptible granularity.
    private static TaskInstance? FindBestPreemptCandidate(List<TaskInstance> taskInstances, TaskInstance prevTaskInstance, double prevPriority)
    {
        TaskInstance? selectedTask = null;
        double selectedPriority = double.MinValue;
        for (int index = 0; index < taskInstances.Count; index++)
        {
            TaskInstance taskInstance = taskInstances[index];
            double priority = taskInstance.GetPriority();
            // Only preempt-enabled tasks with strictly higher priority than the current one
            // qualify, so equal priority never preempts.
            if (ReferenceEquals(taskInstance, prevTaskInstance) || !taskInstance.GetEffectiveIsPreempt() || priority <= prevPriority || !taskInstance.IsPreemptCandidateState())
            {
                continue;
            }

            // Ties go to the earliest CreateAt, then to the ordinal-smallest Id, so the pick does
            // not depend on list order.
            if (selectedTask is null
                || priority > selectedPriority
                || priority == selectedPriority && (taskInstance.CreateAt < selectedTask.CreateAt
                    || taskInstance.CreateAt == selectedTask.CreateAt && string.CompareOrdinal(taskInstance.Id, selectedTask.Id) < 0))
            {
                selectedTask = taskInstance;
                selectedPriority = priority;
            }
        }

        return selectedTask;
    }

    private bool IsPreemptSafePoint(Car car)
    {
        string preemptMode = CarService.CoreService.ConfigData.PreemptMode;
        if (preemptMode == "None")
        {
            // With mode "None", every point counts as safe.
            return true;
        }

        TaskInstanceAction? currentAction = car.CurrTaskInstanceAction;
        // A current Action that has not reached a stop state blocks preemption in every other
        // mode.
        if (currentAction is not null && !TaskInstanceExtension.IsTaskInstanceActionStopState(currentAction.State))
        {
            return false;
        }

        if (preemptMode == "Action")
        {
            return true;
        }

        Node? currentNode = car.CurrNode;
        NodePosition? currentPosition = currentNode?.NodePosition;
        TaskInstanceProcess? process = car.CurrTaskInstanceProcess;
        bool atProcessNode = currentNode == process?.Node;
        bool atProcessEdge = currentNode == process?.Edge?.StartNode || currentNode == process?.Edge?.EndNode;
        // The car must sit within 0.01 of its node on each axis. For example, (10.005, 3.0)
        // against a node at (10, 3) qualifies. An unknown mode accepts any node once the car is
        // there.
        return currentPosition is not null && Math.Abs(car.X - currentPosition.X) < 0.01 && Math.Abs(car.Y - currentPosition.Y) < 0.01
            && preemptMode switch
            {
                "CurrEdgeAndAction" => currentNode == car.CurrEdge?.StartNode || currentNode == car.CurrEdge?.EndNode,
                "ProcessNodeAndAction" => atProcessNode,
                "ProcessEdgeAndAction" => atProcessEdge,
                "ProcessAndAction" => atProcessNode || atProcessEdge,
                _ => true
            };
    }

    private bool CleanupInterruptState(List<TaskInstance> taskInstances)
    {
        // Interrupt memory is an anti-oscillation guard, not business state.
        // Cleanup removes expired or task-missing records so stale cooldowns cannot block future preempts.
        long now = Stopwatch.GetTimestamp();
        if (now >= _nextInterruptCleanup)
        {
            // Stopwatch.Frequency ticks equal one second, so the sweep runs at most once per
            // second, whatever the refresh rate.
            _nextInterruptCleanup = now + Stopwatch.Frequency;
            foreach ((string taskId, InterruptState state) in _interrupts)
            {
                // A record is dropped when its task is no longer active, or when its count is 0
                // and both deadlines have passed. A record with a nonzero count survives expiry
                // while the task stays active.
                if (!IsActiveTask(taskId) || state is { Count: 0, HoldUntil: var holdUntil, ResumeUntil: var resumeUntil } && holdUntil <= now && resumeUntil <= now)
                {
                    _interrupts.Remove(taskId);
                }
            }
        }

        bool changed = false;
        for (int index = 0; index < taskInstances.Count; index++)
        {
            TaskInstance taskInstance = taskInstances[index];
            if (NormalizeInterruptState(taskInstance))
            {
                CarService.CoreService.DataService.SyncTaskInstanceIndexesNoLock(taskInstance);
                changed = true;
            }
        }

        return changed;
    }

    /// <summary>
    /// A task with no record can always resume.
    /// </summary>
    private bool CanResumeInterrupt(TaskInstance taskInstance) =>
        !_interrupts.TryGetValue(taskInstance.Id, out InterruptState state) || state.ResumeUntil <= Stopwatch.GetTimestamp();

    private bool CanPreemptTask(TaskInstance taskInstance)
    {
        _interrupts.TryGetValue(taskInstance.Id, out InterruptState state);
        int continuousLimit = CarService.CoreService.RuntimeConfig.ContinuousPreemptLimit;
        // A limit of 0 means unlimited. Example: with a limit of 3, a task already counted 3 times
        // cannot be preempted again until its count is reset.
        return state.HoldUntil <= Stopwatch.GetTimestamp() && (continuousLimit == 0 || state.Count < continuousLimit);
    }

    private void MarkTaskPreemptSelected(TaskInstance taskInstance, bool setResumeCooldown = true, int? count = default)
    {
        long now = Stopwatch.GetTimestamp();
        RuntimeConfig config = CarService.CoreService.RuntimeConfig;
        _interrupts.TryGetValue(taskInstance.Id, out InterruptState state);
        // Milliseconds become Stopwatch ticks. Example: 500 ms with Frequency 10,000,000 adds
        // 5,000,000 ticks.
        _interrupts[taskInstance.Id] = new InterruptState(
            HoldUntil: now + (long)(config.PreemptHoldMilliseconds * (Stopwatch.Frequency / 1000.0)),
            ResumeUntil: setResumeCooldown ? now + (long)(config.ResumeCooldownMilliseconds * (Stopwatch.Frequency / 1000.0)) : state.ResumeUntil,
            Count: count ?? state.Count + 1);
    }

    private void MarkTaskResumed(TaskInstance taskInstance)
    {
        if (_interrupts.TryGetValue(taskInstance.Id, out InterruptState state))
        {
            // Resuming resets the count and the resume cooldown but keeps HoldUntil, so a
            // just-resumed task still cannot be preempted before its hold expires.
            _interrupts[taskInstance.Id] = state with { Count = 0, ResumeUntil = 0 };
        }
    }

    internal void RemoveInterrupt(string taskId) => _interrupts.Remove(taskId);

    /// <summary>
    /// Active means present in the task index, enabled, and in an execute state.
    /// </summary>
    private bool IsActiveTask(string taskId) =>
        CarService.CoreService.DataService.TaskInstanceById.TryGetValue(taskId, out TaskInstance? taskInstance) && taskInstance.IsEnable && TaskInstanceExtension.IsTaskInstanceExecuteState(taskInstance.State);

    /// <summary>
    /// All deadlines are Stopwatch timestamps, and 0 means no deadline.
    /// </summary>
    private readonly record struct InterruptState(long HoldUntil, long ResumeUntil, int Count);
}
