/*
 * Defines the allowed state changes for task instances, their processes, their actions and car
 * instant actions as four fixed graphs. Each graph is built once into a static dictionary with
 * ordinal string keys. Each public check looks up the current state's successor set, and each
 * TrySetState overload uses its check and writes the new state only when the check passes.
 * TryPauseForRecovery works differently: it forces a task into Paused under a Recovery interrupt
 * without consulting any graph, and it also pauses the task's children.
 */
using WELBEZO.Data;
using WELBEZO.Data.Models.Flow;
using WELBEZO.Data.Models.Instant;

namespace WELBEZO.Core.Extensions;

public static class TaskFlowTransitionExtension
{
    /// <summary>
    /// Built once when the class is first used. After that, the dictionaries and their sets are
    /// only read, because AddTransition is called only from the builders.
    /// </summary>
    private static readonly Dictionary<string, HashSet<string>> TaskInstanceTransitionGraph =
        BuildTaskInstanceTransitionGraph();

    private static readonly Dictionary<string, HashSet<string>> TaskInstanceProcessTransitionGraph =
        BuildTaskInstanceProcessTransitionGraph();

    private static readonly Dictionary<string, HashSet<string>> TaskInstanceActionTransitionGraph =
        BuildTaskInstanceActionTransitionGraph();

    private static readonly Dictionary<string, HashSet<string>> CarInstantActionTransitionGraph =
        BuildCarInstantActionTransitionGraph();

    /// <summary>
    /// Checks a move against the task-instance graph. For example, Running to Paused is rejected,
    /// because that graph requires passing through Pausing first.
    /// </summary>
    public static bool IsTaskInstanceTransitionAllowed(string? fromState, string? toState)
        => IsTransitionAllowed(TaskInstanceTransitionGraph, fromState, toState);

    public static bool IsTaskInstanceProcessTransitionAllowed(string? fromState, string? toState)
        => IsTransitionAllowed(TaskInstanceProcessTransitionGraph, fromState, toState);

    public static bool IsTaskInstanceActionTransitionAllowed(string? fromState, string? toState)
        => IsTransitionAllowed(TaskInstanceActionTransitionGraph, fromState, toState);

    public static bool IsCarInstantActionTransitionAllowed(string? fromState, string? toState)
        => IsTransitionAllowed(CarInstantActionTransitionGraph, fromState, toState);

    /// <summary>
    /// Returns false and leaves State untouched when the move is rejected, so callers must check
    /// the result. Asking for the current state again returns true and writes the same value back.
    /// </summary>
    public static bool TrySetState(this TaskInstance taskInstance, string nextState)
    {
        if (!IsTaskInstanceTransitionAllowed(taskInstance.State, nextState))
            return false;

        taskInstance.State = nextState;
        return true;
    }

    public static bool TrySetState(this TaskInstanceProcess process, string nextState)
    {
        if (!IsTaskInstanceProcessTransitionAllowed(process.State, nextState))
            return false;

        process.State = nextState;
        return true;
    }

    public static bool TrySetState(this TaskInstanceAction action, string nextState)
    {
        if (!IsTaskInstanceActionTransitionAllowed(action.State, nextState))
            return false;

        action.State = nextState;
        return true;
    }

    public static bool TrySetState(this CarInstantAction action, string nextState)
    {
        if (!IsCarInstantActionTransitionAllowed(action.State, nextState))
            return false;

        action.State = nextState;
        return true;
    }

    /// <summary>
    /// Puts a task into recovery pause. Returns false, changing nothing, when the task was manually
    /// interrupted, is in a stop state, or is not in a recovery-suspend state. Otherwise returns
    /// whether the state, the interrupt or any child changed.
    /// </summary>
    public static bool TryPauseForRecovery(this TaskInstance taskInstance, DateTime now)
    {
        if (taskInstance.IsManualInterrupted() || Consts.Flow.TaskInstanceConst.State.Stop.Contains(taskInstance.State))
            return false;

        if (!taskInstance.IsRecoverySuspendState())
            return false;

        // Computed before the writes below, so it records whether the task was not yet Paused, not
        // yet interrupted by Recovery, or had no interrupt time.
        bool changed = taskInstance.State != "Paused"
            || !taskInstance.IsInterruptedBy("Recovery")
            || !taskInstance.InterruptTime.HasValue;

        // Assigned directly, not through TrySetState, so the transition graph does not apply here.
        taskInstance.State = "Paused";
        taskInstance.SetInterrupt("Recovery", now);
        // The compound assignment always calls ForceChildrenPaused, even when changed is already
        // true, so the children are paused on every successful call.
        changed |= taskInstance.ForceChildrenPaused();

        return changed;
    }

    /// <summary>
    /// Rejects a null, empty or whitespace state on either side. Accepts any state moving to
    /// itself, even one missing from the graph. Otherwise requires toState to be in fromState's
    /// successor set, so an unknown fromState gives false. All comparisons are case-sensitive.
    /// </summary>
    private static bool IsTransitionAllowed(
        Dictionary<string, HashSet<string>> graph,
        string? fromState,
        string? toState)
    {
        if (string.IsNullOrWhiteSpace(fromState) || string.IsNullOrWhiteSpace(toState))
            return false;

        if (string.Equals(fromState, toState, StringComparison.Ordinal))
            return true;

        return graph.TryGetValue(fromState, out var nextStates)
            && nextStates.Contains(toState);
    }

    /// <summary>
    /// Task-instance graph: Created, Released, Distributed, then Running, with a pause loop
    /// Pausing, Paused, Resuming, Resumed leading back to Running. Every in-progress state from
    /// Distributed onward can move to Faulting, while Released can jump straight to Faulted.
    /// </summary>
    private static Dictionary<string, HashSet<string>> BuildTaskInstanceTransitionGraph()
    {
        var graph = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        AddTransition(graph, "Created",
            "Released");
        AddTransition(graph, "Released",
            "Distributed",
            "Faulted");
        AddTransition(graph, "Distributed",
            "Running",
            "Pausing",
            "Canceling",
            "Faulting");
        AddTransition(graph, "Running",
            "Pausing",
            "Completing",
            "Canceling",
            "Faulting");
        AddTransition(graph, "Pausing",
            "Paused",
            "Faulting");
        AddTransition(graph, "Paused",
            "Resuming",
            "Canceling",
            "Faulting");
        AddTransition(graph, "Resuming",
            "Resumed",
            "Faulting");
        AddTransition(graph, "Resumed",
            "Running",
            "Canceling",
            "Faulting");
        AddTransition(graph, "Completing",
            "Completed",
            "Faulting");
        AddTransition(graph, "Canceling",
            "Canceled",
            "Faulting");
        AddTransition(graph, "Faulting",
            "Faulted");
        // Terminal states get empty successor sets, so the only move allowed out of them is
        // staying in the same state.
        AddTransition(graph, "Completed");
        AddTransition(graph, "Canceled");
        AddTransition(graph, "Faulted");
        return graph;
    }

    /// <summary>
    /// Same as the task-instance graph, except it has no Created entry and Released leads only to
    /// Distributed. A process in Created can therefore never move, and a Released process cannot
    /// fault directly.
    /// </summary>
    private static Dictionary<string, HashSet<string>> BuildTaskInstanceProcessTransitionGraph()
    {
        var graph = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        AddTransition(graph, "Released",
            "Distributed");
        AddTransition(graph, "Distributed",
            "Running",
            "Pausing",
            "Canceling",
            "Faulting");
        AddTransition(graph, "Running",
            "Pausing",
            "Completing",
            "Canceling",
            "Faulting");
        AddTransition(graph, "Pausing",
            "Paused",
            "Faulting");
        AddTransition(graph, "Paused",
            "Resuming",
            "Canceling",
            "Faulting");
        AddTransition(graph, "Resuming",
            "Resumed",
            "Faulting");
        AddTransition(graph, "Resumed",
            "Running",
            "Canceling",
            "Faulting");
        AddTransition(graph, "Completing",
            "Completed",
            "Faulting");
        AddTransition(graph, "Canceling",
            "Canceled",
            "Faulting");
        AddTransition(graph, "Faulting",
            "Faulted");
        AddTransition(graph, "Completed");
        AddTransition(graph, "Canceled");
        AddTransition(graph, "Faulted");
        return graph;
    }

    /// <summary>
    /// Identical in content to the process graph, but held in its own dictionary.
    /// </summary>
    private static Dictionary<string, HashSet<string>> BuildTaskInstanceActionTransitionGraph()
    {
        var graph = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        AddTransition(graph, "Released",
            "Distributed");
        AddTransition(graph, "Distributed",
            "Running",
            "Pausing",
            "Canceling",
            "Faulting");
        AddTransition(graph, "Running",
            "Pausing",
            "Completing",
            "Canceling",
            "Faulting");
        AddTransition(graph, "Pausing",
            "Paused",
            "Faulting");
        AddTransition(graph, "Paused",
            "Resuming",
            "Canceling",
            "Faulting");
        AddTransition(graph, "Resuming",
            "Resumed",
            "Faulting");
        AddTransition(graph, "Resumed",
            "Running",
            "Canceling",
            "Faulting");
        AddTransition(graph, "Completing",
            "Completed",
            "Faulting");
        AddTransition(graph, "Canceling",
            "Canceled",
            "Faulting");
        AddTransition(graph, "Faulting",
            "Faulted");
        AddTransition(graph, "Completed");
        AddTransition(graph, "Canceled");
        AddTransition(graph, "Faulted");
        return graph;
    }

    /// <summary>
    /// Car instant actions have no pause or resume path. From Released they can only run, cancel or
    /// fault, and from Running they can only complete, cancel or fault.
    /// </summary>
    private static Dictionary<string, HashSet<string>> BuildCarInstantActionTransitionGraph()
    {
        var graph = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        AddTransition(graph, "Created",
            "Released");
        AddTransition(graph, "Released",
            "Running",
            "Canceling",
            "Faulting");
        AddTransition(graph, "Running",
            "Completing",
            "Canceling",
            "Faulting");
        AddTransition(graph, "Completing",
            "Completed",
            "Faulting");
        AddTransition(graph, "Canceling",
            "Canceled",
            "Faulting");
        AddTransition(graph, "Faulting",
            "Faulted");
        AddTransition(graph, "Completed");
        AddTransition(graph, "Canceled");
        AddTransition(graph, "Faulted");
        return graph;
    }

    /// <summary>
    /// Creates the successor set the first time fromState is seen and merges later calls into it.
    /// Passing a state with no targets still registers it with an empty set, and duplicate targets
    /// are absorbed by the set.
    /// </summary>
    private static void AddTransition(
        Dictionary<string, HashSet<string>> graph,
        string fromState,
        params string[] toStates)
    {
        if (!graph.TryGetValue(fromState, out var nextStates))
        {
            nextStates = new HashSet<string>(StringComparer.Ordinal);
            graph[fromState] = nextStates;
        }

        for (int index = 0; index < toStates.Length; index++)
            nextStates.Add(toStates[index]);
    }
}
