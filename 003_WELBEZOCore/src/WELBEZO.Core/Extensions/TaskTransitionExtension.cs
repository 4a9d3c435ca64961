/*
 * Validates and applies state changes for task instances, their processes, their actions and car
 * instant actions, all of which hold state as strings compared ordinally. Each public
 * Is…TransitionAllowed check rejects nulls, sends a real change to a per-type switch table, and
 * allows a same-state call only from a few listed states. TransitionTo runs that check, adds a
 * completion guard for task instances and processes, then SetStateIfChanged writes the state,
 * finalizes on stop states and calls Touch. Touch gives the item and its owning process and task
 * instance one shared UpdateAt. The ForceSet… methods skip the rule tables entirely.
 */
using System;
using System.Linq;
using Common.NETCore.Timing;
using Common.Service.Models;
using WELBEZO.Core.Helpers;
using WELBEZO.Data.Consts.Instant;
using WELBEZO.Data.Consts.Flow;
using WELBEZO.Data.Models.Instant;
using WELBEZO.Data.Models.Flow;

namespace WELBEZO.Core.Extensions;

/// <summary>
/// Result of TransitionTo: Rejected when the rule table or completion guard refuses, Unchanged when
/// an allowed target equals the current state, Changed when the new state was written.
/// </summary>
public enum StateChange
{
    Rejected,
    Unchanged,
    Changed,
}

public static class TaskTransitionExtension
{
    /// <summary>
    /// True only for Changed, so an allowed same-state call (Unchanged) and a refused one
    /// (Rejected) both return false and callers cannot tell them apart.
    /// </summary>
    public static bool TrySetState(this TaskInstanceAction action, string nextState) => action.TransitionTo(nextState) == StateChange.Changed;

    /// <summary>
    /// Same collapse for car instant actions: Unchanged and Rejected both give false.
    /// </summary>
    public static bool TrySetState(this CarInstantAction action, string nextState) => action.TransitionTo(nextState) == StateChange.Changed;

    /// <summary>
    /// A null on either side is refused. Different states go to the table. Equal states pass only
    /// when the state is Created, Released, or a member of the Execute or Stop lists; any other
    /// state gives false for a same-state call.
    /// </summary>
    public static bool IsTaskInstanceTransitionAllowed(string fromState, string toState)
    {
        if (fromState is null || toState is null)
        {
            return false;
        }

        // The ordinal equality test picks the rule, so a state that differs only in letter case is
        // treated as a different state and sent to the table.
        return !fromState.Equals(toState, StringComparison.Ordinal)
            ? IsTaskInstanceTransitionAllowedCore(fromState, toState)
            : fromState.Equals(TaskInstanceConst.State.Created, StringComparison.Ordinal) ||
                    fromState.Equals(TaskInstanceConst.State.Released, StringComparison.Ordinal) ||
                    TaskInstanceConst.State.Execute.Contains(fromState, StringComparer.Ordinal) ||
                    TaskInstanceConst.State.Stop.Contains(fromState, StringComparer.Ordinal);
    }

    /// <summary>
    /// Same scheme as for task instances, except a same-state call starts from Released; neither
    /// this check nor the process table names a Created state.
    /// </summary>
    public static bool IsTaskInstanceProcessTransitionAllowed(string fromState, string toState)
    {
        if (fromState is null || toState is null)
        {
            return false;
        }

        return !fromState.Equals(toState, StringComparison.Ordinal)
            ? IsTaskInstanceProcessTransitionAllowedCore(fromState, toState)
            : fromState.Equals(TaskInstanceProcessConst.State.Released, StringComparison.Ordinal) ||
                    TaskInstanceProcessConst.State.Execute.Contains(fromState, StringComparer.Ordinal) ||
                    TaskInstanceProcessConst.State.Stop.Contains(fromState, StringComparer.Ordinal);
    }

    /// <summary>
    /// Same shape as the process check, using the action constants.
    /// </summary>
    public static bool IsTaskInstanceActionTransitionAllowed(string fromState, string toState)
    {
        if (fromState is null || toState is null)
        {
            return false;
        }

        return !fromState.Equals(toState, StringComparison.Ordinal)
            ? IsTaskInstanceActionTransitionAllowedCore(fromState, toState)
            : fromState.Equals(TaskInstanceActionConst.State.Released, StringComparison.Ordinal) ||
                    TaskInstanceActionConst.State.Execute.Contains(fromState, StringComparer.Ordinal) ||
                    TaskInstanceActionConst.State.Stop.Contains(fromState, StringComparer.Ordinal);
    }

    /// <summary>
    /// For car instant actions a same-state call passes from Created, or from a member of the
    /// Execute or Stop lists; Released is not named directly here.
    /// </summary>
    public static bool IsCarInstantActionTransitionAllowed(string fromState, string toState)
    {
        if (fromState is null || toState is null)
        {
            return false;
        }

        return !fromState.Equals(toState, StringComparison.Ordinal)
            ? IsCarInstantActionTransitionAllowedCore(fromState, toState)
            : fromState.Equals(CarInstantActionConst.State.Created, StringComparison.Ordinal) ||
                    CarInstantActionConst.State.Execute.Contains(fromState, StringComparer.Ordinal) ||
                    CarInstantActionConst.State.Stop.Contains(fromState, StringComparer.Ordinal);
    }

    /// <summary>
    /// Checks run in order: rule table, then the completion guard, then the write stamped with
    /// Clock.Now. Example: Completing to Completed while CanComplete is false returns Rejected and
    /// the state stays Completing.
    /// </summary>
    public static StateChange TransitionTo(this TaskInstance taskInstance, string nextState)
    {
        if (!IsTaskInstanceTransitionAllowed(taskInstance.State, nextState))
        {
            return StateChange.Rejected;
        }

        // The guard only applies to a real move into Completed; a same-state Completed call that
        // the rule check allowed skips CanComplete and ends as Unchanged.
        if (!string.Equals(taskInstance.State, nextState, StringComparison.Ordinal) &&
            string.Equals(nextState, TaskInstanceConst.State.Completed, StringComparison.Ordinal) &&
            !TaskInstanceExtension.CanComplete(taskInstance))
        {
            return StateChange.Rejected;
        }

        // Clock.Now is passed to both finalization and Touch, and Touch may move the stamp later
        // than this value.
        return SetStateIfChanged(taskInstance, nextState, Clock.Now) ? StateChange.Changed : StateChange.Unchanged;
    }

    /// <summary>
    /// Mirrors the task instance version, with the completion guard using the process overload of
    /// CanComplete.
    /// </summary>
    public static StateChange TransitionTo(this TaskInstanceProcess process, string nextState)
    {
        if (!IsTaskInstanceProcessTransitionAllowed(process.State, nextState))
        {
            return StateChange.Rejected;
        }

        if (!string.Equals(process.State, nextState, StringComparison.Ordinal) &&
            string.Equals(nextState, TaskInstanceProcessConst.State.Completed, StringComparison.Ordinal) &&
            !TaskInstanceExtension.CanComplete(process))
        {
            return StateChange.Rejected;
        }

        return SetStateIfChanged(process, nextState, Clock.Now) ? StateChange.Changed : StateChange.Unchanged;
    }

    /// <summary>
    /// Actions have no completion guard, so any move into Completed that the table allows is
    /// written directly.
    /// </summary>
    public static StateChange TransitionTo(this TaskInstanceAction action, string nextState)
    {
        if (!IsTaskInstanceActionTransitionAllowed(action.State, nextState))
        {
            return StateChange.Rejected;
        }

        return SetStateIfChanged(action, nextState, Clock.Now) ? StateChange.Changed : StateChange.Unchanged;
    }

    /// <summary>
    /// Car instant actions likewise have no completion guard.
    /// </summary>
    public static StateChange TransitionTo(this CarInstantAction action, string nextState)
    {
        if (!IsCarInstantActionTransitionAllowed(action.State, nextState))
        {
            return StateChange.Rejected;
        }

        return SetStateIfChanged(action, nextState, Clock.Now) ? StateChange.Changed : StateChange.Unchanged;
    }

    /// <summary>
    /// Skips the rule table, so this pauses from any state, including ones the table never leaves.
    /// It uses the caller's time, still finalizes and touches, and returns false if already Paused.
    /// </summary>
    public static bool ForceSetPaused(this TaskInstance taskInstance, DateTime time) => SetStateIfChanged(taskInstance, TaskInstanceConst.State.Paused, time);

    /// <summary>
    /// Same rule bypass for a process.
    /// </summary>
    public static bool ForceSetPaused(this TaskInstanceProcess process, DateTime time) => SetStateIfChanged(process, TaskInstanceProcessConst.State.Paused, time);

    /// <summary>
    /// Same rule bypass for an action.
    /// </summary>
    public static bool ForceSetPaused(this TaskInstanceAction action, DateTime time) => SetStateIfChanged(action, TaskInstanceActionConst.State.Paused, time);

    /// <summary>
    /// Skips the car rule table and sets Released from any state, with the same finalize, touch and
    /// unchanged behaviour.
    /// </summary>
    public static bool ForceSetReleased(this CarInstantAction action, DateTime time) => SetStateIfChanged(action, CarInstantActionConst.State.Released, time);


    /// <summary>
    /// Task instance table. Created goes only to Released. Released may go straight to Faulted
    /// without passing Faulting. Faulting goes only to Faulted, and states not listed (such as
    /// Completed, Canceled, Faulted) refuse every different target. Example: Paused to Running is
    /// false; the path is Paused, Resuming, Resumed, Running.
    /// </summary>
    private static bool IsTaskInstanceTransitionAllowedCore(string fromState, string toState) =>
        fromState switch
        {
            TaskInstanceConst.State.Created => toState.Equals(TaskInstanceConst.State.Released, StringComparison.Ordinal),
            TaskInstanceConst.State.Released => toState.Equals(TaskInstanceConst.State.Distributed, StringComparison.Ordinal) || toState.Equals(TaskInstanceConst.State.Faulted, StringComparison.Ordinal),
            TaskInstanceConst.State.Distributed => toState.Equals(TaskInstanceConst.State.Running, StringComparison.Ordinal) || toState.Equals(TaskInstanceConst.State.Pausing, StringComparison.Ordinal) || toState.Equals(TaskInstanceConst.State.Canceling, StringComparison.Ordinal) || toState.Equals(TaskInstanceConst.State.Faulting, StringComparison.Ordinal),
            TaskInstanceConst.State.Running => toState.Equals(TaskInstanceConst.State.Pausing, StringComparison.Ordinal) || toState.Equals(TaskInstanceConst.State.Completing, StringComparison.Ordinal) || toState.Equals(TaskInstanceConst.State.Canceling, StringComparison.Ordinal) || toState.Equals(TaskInstanceConst.State.Faulting, StringComparison.Ordinal),
            TaskInstanceConst.State.Pausing => toState.Equals(TaskInstanceConst.State.Paused, StringComparison.Ordinal) || toState.Equals(TaskInstanceConst.State.Faulting, StringComparison.Ordinal),
            TaskInstanceConst.State.Paused => toState.Equals(TaskInstanceConst.State.Resuming, StringComparison.Ordinal) || toState.Equals(TaskInstanceConst.State.Canceling, StringComparison.Ordinal) || toState.Equals(TaskInstanceConst.State.Faulting, StringComparison.Ordinal),
            TaskInstanceConst.State.Resuming => toState.Equals(TaskInstanceConst.State.Resumed, StringComparison.Ordinal) || toState.Equals(TaskInstanceConst.State.Faulting, StringComparison.Ordinal),
            TaskInstanceConst.State.Resumed => toState.Equals(TaskInstanceConst.State.Running, StringComparison.Ordinal) || toState.Equals(TaskInstanceConst.State.Pausing, StringComparison.Ordinal) || toState.Equals(TaskInstanceConst.State.Canceling, StringComparison.Ordinal) || toState.Equals(TaskInstanceConst.State.Faulting, StringComparison.Ordinal),
            TaskInstanceConst.State.Completing => toState.Equals(TaskInstanceConst.State.Completed, StringComparison.Ordinal) || toState.Equals(TaskInstanceConst.State.Faulting, StringComparison.Ordinal),
            TaskInstanceConst.State.Canceling => toState.Equals(TaskInstanceConst.State.Canceled, StringComparison.Ordinal) || toState.Equals(TaskInstanceConst.State.Faulting, StringComparison.Ordinal),
            TaskInstanceConst.State.Faulting => toState.Equals(TaskInstanceConst.State.Faulted, StringComparison.Ordinal),
            _ => false,
        };

    /// <summary>
    /// Process table: begins at Released, which goes only to Distributed, with no direct move to
    /// Faulted. Otherwise the chain matches the task instance table.
    /// </summary>
    private static bool IsTaskInstanceProcessTransitionAllowedCore(string fromState, string toState) =>
        fromState switch
        {
            TaskInstanceProcessConst.State.Released => toState.Equals(TaskInstanceProcessConst.State.Distributed, StringComparison.Ordinal),
            TaskInstanceProcessConst.State.Distributed => toState.Equals(TaskInstanceProcessConst.State.Running, StringComparison.Ordinal) || toState.Equals(TaskInstanceProcessConst.State.Pausing, StringComparison.Ordinal) || toState.Equals(TaskInstanceProcessConst.State.Canceling, StringComparison.Ordinal) || toState.Equals(TaskInstanceProcessConst.State.Faulting, StringComparison.Ordinal),
            TaskInstanceProcessConst.State.Running => toState.Equals(TaskInstanceProcessConst.State.Pausing, StringComparison.Ordinal) || toState.Equals(TaskInstanceProcessConst.State.Completing, StringComparison.Ordinal) || toState.Equals(TaskInstanceProcessConst.State.Canceling, StringComparison.Ordinal) || toState.Equals(TaskInstanceProcessConst.State.Faulting, StringComparison.Ordinal),
            TaskInstanceProcessConst.State.Pausing => toState.Equals(TaskInstanceProcessConst.State.Paused, StringComparison.Ordinal) || toState.Equals(TaskInstanceProcessConst.State.Faulting, StringComparison.Ordinal),
            TaskInstanceProcessConst.State.Paused => toState.Equals(TaskInstanceProcessConst.State.Resuming, StringComparison.Ordinal) || toState.Equals(TaskInstanceProcessConst.State.Canceling, StringComparison.Ordinal) || toState.Equals(TaskInstanceProcessConst.State.Faulting, StringComparison.Ordinal),
            TaskInstanceProcessConst.State.Resuming => toState.Equals(TaskInstanceProcessConst.State.Resumed, StringComparison.Ordinal) || toState.Equals(TaskInstanceProcessConst.State.Faulting, StringComparison.Ordinal),
            TaskInstanceProcessConst.State.Resumed => toState.Equals(TaskInstanceProcessConst.State.Running, StringComparison.Ordinal) || toState.Equals(TaskInstanceProcessConst.State.Pausing, StringComparison.Ordinal) || toState.Equals(TaskInstanceProcessConst.State.Canceling, StringComparison.Ordinal) || toState.Equals(TaskInstanceProcessConst.State.Faulting, StringComparison.Ordinal),
            TaskInstanceProcessConst.State.Completing => toState.Equals(TaskInstanceProcessConst.State.Completed, StringComparison.Ordinal) || toState.Equals(TaskInstanceProcessConst.State.Faulting, StringComparison.Ordinal),
            TaskInstanceProcessConst.State.Canceling => toState.Equals(TaskInstanceProcessConst.State.Canceled, StringComparison.Ordinal) || toState.Equals(TaskInstanceProcessConst.State.Faulting, StringComparison.Ordinal),
            TaskInstanceProcessConst.State.Faulting => toState.Equals(TaskInstanceProcessConst.State.Faulted, StringComparison.Ordinal),
            _ => false,
        };

    /// <summary>
    /// Action table, the same shape as the process table.
    /// </summary>
    private static bool IsTaskInstanceActionTransitionAllowedCore(string fromState, string toState) =>
        fromState switch
        {
            TaskInstanceActionConst.State.Released => toState.Equals(TaskInstanceActionConst.State.Distributed, StringComparison.Ordinal),
            TaskInstanceActionConst.State.Distributed => toState.Equals(TaskInstanceActionConst.State.Running, StringComparison.Ordinal) || toState.Equals(TaskInstanceActionConst.State.Pausing, StringComparison.Ordinal) || toState.Equals(TaskInstanceActionConst.State.Canceling, StringComparison.Ordinal) || toState.Equals(TaskInstanceActionConst.State.Faulting, StringComparison.Ordinal),
            TaskInstanceActionConst.State.Running => toState.Equals(TaskInstanceActionConst.State.Pausing, StringComparison.Ordinal) || toState.Equals(TaskInstanceActionConst.State.Completing, StringComparison.Ordinal) || toState.Equals(TaskInstanceActionConst.State.Canceling, StringComparison.Ordinal) || toState.Equals(TaskInstanceActionConst.State.Faulting, StringComparison.Ordinal),
            TaskInstanceActionConst.State.Pausing => toState.Equals(TaskInstanceActionConst.State.Paused, StringComparison.Ordinal) || toState.Equals(TaskInstanceActionConst.State.Faulting, StringComparison.Ordinal),
            TaskInstanceActionConst.State.Paused => toState.Equals(TaskInstanceActionConst.State.Resuming, StringComparison.Ordinal) || toState.Equals(TaskInstanceActionConst.State.Canceling, StringComparison.Ordinal) || toState.Equals(TaskInstanceActionConst.State.Faulting, StringComparison.Ordinal),
            TaskInstanceActionConst.State.Resuming => toState.Equals(TaskInstanceActionConst.State.Resumed, StringComparison.Ordinal) || toState.Equals(TaskInstanceActionConst.State.Faulting, StringComparison.Ordinal),
            TaskInstanceActionConst.State.Resumed => toState.Equals(TaskInstanceActionConst.State.Running, StringComparison.Ordinal) || toState.Equals(TaskInstanceActionConst.State.Pausing, StringComparison.Ordinal) || toState.Equals(TaskInstanceActionConst.State.Canceling, StringComparison.Ordinal) || toState.Equals(TaskInstanceActionConst.State.Faulting, StringComparison.Ordinal),
            TaskInstanceActionConst.State.Completing => toState.Equals(TaskInstanceActionConst.State.Completed, StringComparison.Ordinal) || toState.Equals(TaskInstanceActionConst.State.Faulting, StringComparison.Ordinal),
            TaskInstanceActionConst.State.Canceling => toState.Equals(TaskInstanceActionConst.State.Canceled, StringComparison.Ordinal) || toState.Equals(TaskInstanceActionConst.State.Faulting, StringComparison.Ordinal),
            TaskInstanceActionConst.State.Faulting => toState.Equals(TaskInstanceActionConst.State.Faulted, StringComparison.Ordinal),
            _ => false,
        };

    /// <summary>
    /// Car table has no Distributed, pausing or resuming steps: Created, Released, Running,
    /// Completing, Completed. Released and Running may also go to Canceling; Released, Running,
    /// Completing and Canceling may go to Faulting; Faulting goes only to Faulted.
    /// </summary>
    private static bool IsCarInstantActionTransitionAllowedCore(string fromState, string toState) =>
        fromState switch
        {
            CarInstantActionConst.State.Created => toState.Equals(CarInstantActionConst.State.Released, StringComparison.Ordinal),
            CarInstantActionConst.State.Released => toState.Equals(CarInstantActionConst.State.Running, StringComparison.Ordinal) || toState.Equals(CarInstantActionConst.State.Canceling, StringComparison.Ordinal) || toState.Equals(CarInstantActionConst.State.Faulting, StringComparison.Ordinal),
            CarInstantActionConst.State.Running => toState.Equals(CarInstantActionConst.State.Completing, StringComparison.Ordinal) || toState.Equals(CarInstantActionConst.State.Canceling, StringComparison.Ordinal) || toState.Equals(CarInstantActionConst.State.Faulting, StringComparison.Ordinal),
            CarInstantActionConst.State.Completing => toState.Equals(CarInstantActionConst.State.Completed, StringComparison.Ordinal) || toState.Equals(CarInstantActionConst.State.Faulting, StringComparison.Ordinal),
            CarInstantActionConst.State.Canceling => toState.Equals(CarInstantActionConst.State.Canceled, StringComparison.Ordinal) || toState.Equals(CarInstantActionConst.State.Faulting, StringComparison.Ordinal),
            CarInstantActionConst.State.Faulting => toState.Equals(CarInstantActionConst.State.Faulted, StringComparison.Ordinal),
            _ => false,
        };


    /// <summary>
    /// An equal state returns false before anything is written, so repeated calls leave UpdateAt
    /// untouched. The state is set before FinalizeState runs, so finalization sees the item already
    /// in its new stop state; Touch runs last for every real change.
    /// </summary>
    private static bool SetStateIfChanged(TaskInstance item, string nextState, DateTime time)
    {
        if (string.Equals(item.State, nextState, StringComparison.Ordinal))
        {
            return false;
        }

        item.State = nextState;
        if (TaskInstanceExtension.IsTaskInstanceStopState(nextState))
        {
            TaskInstanceExtension.FinalizeState(item, time);
        }
        Touch(item, time);
        return true;
    }

    /// <summary>
    /// Same steps, using the process stop-state test and finalization.
    /// </summary>
    private static bool SetStateIfChanged(TaskInstanceProcess item, string nextState, DateTime time)
    {
        if (string.Equals(item.State, nextState, StringComparison.Ordinal))
        {
            return false;
        }

        item.State = nextState;
        if (TaskInstanceExtension.IsTaskInstanceProcessStopState(nextState))
        {
            TaskInstanceExtension.FinalizeState(item, time);
        }
        Touch(item, time);
        return true;
    }

    /// <summary>
    /// Same steps, using the action stop-state test and finalization.
    /// </summary>
    private static bool SetStateIfChanged(TaskInstanceAction item, string nextState, DateTime time)
    {
        if (string.Equals(item.State, nextState, StringComparison.Ordinal))
        {
            return false;
        }

        item.State = nextState;
        if (TaskInstanceExtension.IsTaskInstanceActionStopState(nextState))
        {
            TaskInstanceExtension.FinalizeState(item, time);
        }
        Touch(item, time);
        return true;
    }

    /// <summary>
    /// Same steps, using the car instant action stop-state test and finalization.
    /// </summary>
    private static bool SetStateIfChanged(CarInstantAction item, string nextState, DateTime time)
    {
        if (string.Equals(item.State, nextState, StringComparison.Ordinal))
        {
            return false;
        }

        item.State = nextState;
        if (TaskInstanceExtension.IsCarInstantActionStopState(nextState))
        {
            TaskInstanceExtension.FinalizeState(item, time);
        }
        Touch(item, time);
        return true;
    }

    /// <summary>
    /// Stamps the item and its owners with one time. A process also stamps its task instance; an
    /// action stamps its process and that process's task instance. Any other SyncModel, such as a
    /// task instance or a car instant action, stamps only itself. The result is the later of the
    /// given time and the newest of the three existing stamps plus 1 ms.
    /// </summary>
    internal static void Touch(this SyncModel item, DateTime time)
    {
        // An action whose process is null leaves both owners null, so only the action itself is
        // stamped.
        var taskInstanceProcess = item switch
        {
            TaskInstanceProcess process => process,
            TaskInstanceAction action => action.TaskInstanceProcess,
            _ => null,
        };
        var taskInstance = taskInstanceProcess?.TaskInstance;

        // Missing owners count as 0 ticks, so they never raise the maximum.
        var updatedAtTicks = Math.Max(item.UpdateAt.Ticks, Math.Max(taskInstanceProcess?.UpdateAt.Ticks ?? 0, taskInstance?.UpdateAt.Ticks ?? 0));
        // Both values are cut to whole milliseconds by integer division, which makes each new
        // stamp millisecond-aligned and strictly later than all existing ones. Example: time
        // 1000.7 ms and newest stamp 1000.2 ms give max(1000, 1001) = 1001 ms; time 1005.3 ms
        // gives 1005 ms. time.Kind is kept.
        time = new DateTime(Math.Max(time.Ticks / TimeSpan.TicksPerMillisecond, updatedAtTicks / TimeSpan.TicksPerMillisecond + 1) * TimeSpan.TicksPerMillisecond, time.Kind);
        item.UpdateAt = time;
        // Owners get exactly the item's value, so the child and parent stamps stay equal after
        // every touch.
        if (taskInstanceProcess is not null)
        {
            taskInstanceProcess.UpdateAt = time;
        }
        if (taskInstance is not null)
        {
            taskInstance.UpdateAt = time;
        }
    }
}
