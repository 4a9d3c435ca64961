/*
 * Records where a task's execution stood, as JSON in the task's Recovery field. That covers the
 * current process and action, the car's last confirmed node and edge, any running instant action,
 * and snapshots of the car's node and edge routes. Reads go through a weak-table cache keyed by
 * task instance, which reparses only when the Recovery text changes. SetRecoveryCheckpoint
 * rewrites Recovery and touches the task only when something differs, and it reuses unchanged
 * route snapshots so the comparison stays cheap. On restore, the checkpoint must match the car's
 * position and, unless the task was interrupted for recovery, its route; the Resolve methods then
 * map the stored ids back to items still in a runnable state.
 */
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Flow;
using WELBEZO.Data.Models.Instant;
using Common.NETCore.Timing;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Text.Json;

namespace WELBEZO.Core.Extensions;

/// <summary>
/// Immutable checkpoint. Nodes and Edges start as empty arrays rather than default ones.
/// </summary>
public sealed record TaskInstanceRecoveryCheckpoint(
    string? CurrProcessId,
    string? CurrActionId,
    string LastConfirmedNodeId,
    string? LastConfirmedEdgeId,
    string? PendingInstantActionId)
{
    public ImmutableArray<RoutePoint> Nodes { get; init; } = ImmutableArray<RoutePoint>.Empty;

    public ImmutableArray<RoutePoint> Edges { get; init; } = ImmutableArray<RoutePoint>.Empty;

    /// <summary>
    /// Compares all ids, then the routes element by element. The IsDefault checks stop a default
    /// array from being compared with a real one. The Equals call is a fast path when both arrays
    /// share one backing array, or are both default, before falling back to SequenceEqual.
    /// </summary>
    public bool Equals(TaskInstanceRecoveryCheckpoint? other)
    {
        return other is not null &&
               CurrProcessId == other.CurrProcessId &&
               CurrActionId == other.CurrActionId &&
               LastConfirmedNodeId == other.LastConfirmedNodeId &&
               LastConfirmedEdgeId == other.LastConfirmedEdgeId &&
               PendingInstantActionId == other.PendingInstantActionId &&
               Nodes.IsDefault == other.Nodes.IsDefault &&
               Edges.IsDefault == other.Edges.IsDefault &&
               (Nodes.Equals(other.Nodes) || Nodes.AsSpan().SequenceEqual(other.Nodes.AsSpan())) &&
               (Edges.Equals(other.Edges) || Edges.AsSpan().SequenceEqual(other.Edges.AsSpan()));
    }

    /// <summary>
    /// Hashes only the ids. Equal checkpoints always have equal ids, so leaving the routes out
    /// keeps hashes consistent with Equals.
    /// </summary>
    public override int GetHashCode()
    {
        return HashCode.Combine(
            CurrProcessId,
            CurrActionId,
            LastConfirmedNodeId,
            LastConfirmedEdgeId,
            PendingInstantActionId);
    }

    /// <summary>
    /// Record struct, so two points are equal only when id, sort number, type and process all
    /// match, with the doubles compared exactly.
    /// </summary>
    public readonly record struct RoutePoint(string Id, double Sort, string Type, double Process);
}

public static class TaskInstanceRecoveryExtension
{
    private static readonly ConditionalWeakTable<TaskInstance, CheckpointCache> Checkpoints = [];
    private static readonly CheckpointEntry EmptyCheckpoint = new(null, null);

    private sealed class CheckpointCache
    {
        /// <summary>
        /// Volatile, and always replaced as a whole immutable entry, so a reader sees a text
        /// together with the checkpoint parsed from that same text.
        /// </summary>
        public volatile CheckpointEntry Entry = EmptyCheckpoint;
    }

    private sealed record CheckpointEntry(string? Serialized, TaskInstanceRecoveryCheckpoint? Checkpoint);

    /// <summary>
    /// Blank Recovery text clears the cache. Text equal to the cached text returns the cached
    /// result. New text is parsed and cached, and invalid JSON is cached as null.
    /// </summary>
    public static TaskInstanceRecoveryCheckpoint? GetRecoveryCheckpoint(this TaskInstance taskInstance)
    {
        string? serialized = taskInstance.Recovery;
        if (string.IsNullOrWhiteSpace(serialized))
        {
            ClearCache(taskInstance);
            return null;
        }

        CheckpointCache cache = Checkpoints.GetOrCreateValue(taskInstance);
        CheckpointEntry entry = cache.Entry;

        if (string.Equals(entry.Serialized, serialized, StringComparison.Ordinal))
            return entry.Checkpoint;

        try
        {
            var checkpoint = JsonSerializer.Deserialize<TaskInstanceRecoveryCheckpoint>(serialized);
            cache.Entry = new CheckpointEntry(serialized, checkpoint);
            return checkpoint;
        }
        catch (JsonException)
        {
            cache.Entry = new CheckpointEntry(serialized, null);
            return null;
        }
    }

    /// <summary>
    /// Reliable means a checkpoint exists, names a process and a node, and passes
    /// CanRestoreSelection for this car. The parsed checkpoint is handed out through the out
    /// parameter even when the result is false.
    /// </summary>
    public static bool HasReliableRecoveryCheckpoint(
        this TaskInstance taskInstance,
        Car car,
        out TaskInstanceRecoveryCheckpoint? checkpoint)
    {
        checkpoint = taskInstance?.GetRecoveryCheckpoint();

        return taskInstance != null &&
               checkpoint != null &&
               !string.IsNullOrWhiteSpace(checkpoint.CurrProcessId) &&
               !string.IsNullOrWhiteSpace(checkpoint.LastConfirmedNodeId) &&
               taskInstance.CanRestoreSelection(checkpoint, car);
    }

    public static bool SetRecoveryCheckpoint(
        this TaskInstance taskInstance,
        Car car,
        TaskInstanceProcess? taskInstanceProcess,
        TaskInstanceAction? taskInstanceAction,
        CarInstantAction? carInstantAction = null)
    {
        // Stop states keep no checkpoint, and the result says whether one was removed.
        if (taskInstance.State.IsTaskInstanceStopState())
            return taskInstance.ClearRecoveryCheckpoint();

        TaskInstanceRecoveryCheckpoint? previous = taskInstance.GetRecoveryCheckpoint();
        string? pendingInstantActionId = carInstantAction != null &&
                                         carInstantAction.State.IsCarInstantActionExecuteState()
            ? carInstantAction.Id
            : null;
        // CaptureRoute returns the previous snapshot itself when the car's route is unchanged.
        // That lets the Equals calls below, which compare backing arrays, detect "no change"
        // without comparing element by element.
        var nodes = CaptureRoute(
            car.CarNodes,
            previous?.Nodes ?? ImmutableArray<TaskInstanceRecoveryCheckpoint.RoutePoint>.Empty,
            static n => new TaskInstanceRecoveryCheckpoint.RoutePoint(
                n.NodeId,
                n.SortNumber,
                n.Type,
                n.Process));
        var edges = CaptureRoute(
            car.CarEdges,
            previous?.Edges ?? ImmutableArray<TaskInstanceRecoveryCheckpoint.RoutePoint>.Empty,
            static e => new TaskInstanceRecoveryCheckpoint.RoutePoint(
                e.EdgeId,
                e.SortNumber,
                e.Type,
                e.Process));

        // Nothing differs from the stored checkpoint, so Recovery and the task's touch time are
        // left alone.
        if (previous != null &&
            previous.CurrProcessId == taskInstanceProcess?.Id &&
            previous.CurrActionId == taskInstanceAction?.Id &&
            previous.LastConfirmedNodeId == car.CurrNodeId &&
            previous.LastConfirmedEdgeId == car.CurrEdgeId &&
            previous.PendingInstantActionId == pendingInstantActionId &&
            previous.Nodes.Equals(nodes) &&
            previous.Edges.Equals(edges))
        {
            return false;
        }

        // The null-forgiving operator only silences the nullable warning; CurrNodeId is stored
        // exactly as it is.
        var checkpoint = new TaskInstanceRecoveryCheckpoint(
            taskInstanceProcess?.Id,
            taskInstanceAction?.Id,
            car.CurrNodeId!,
            car.CurrEdgeId,
            pendingInstantActionId)
        {
            Nodes = nodes,
            Edges = edges
        };

        var serialized = JsonSerializer.Serialize(checkpoint);
        // Recovery, the task's touch time and the cache are updated together, so the next
        // GetRecoveryCheckpoint hits the cache instead of reparsing.
        taskInstance.Recovery = serialized;
        taskInstance.Touch(Clock.Now);
        Checkpoints.GetOrCreateValue(taskInstance).Entry = new CheckpointEntry(serialized, checkpoint);
        return true;
    }

    public static bool ClearRecoveryCheckpoint(this TaskInstance taskInstance)
    {
        // Returns false when there was nothing to clear, but the cache is still reset.
        if (string.IsNullOrWhiteSpace(taskInstance.Recovery))
        {
            ClearCache(taskInstance);
            return false;
        }

        taskInstance.Recovery = null;
        taskInstance.Touch(Clock.Now);
        ClearCache(taskInstance);
        return true;
    }

    public static bool MatchesCarExecutionPoint(
        this TaskInstanceRecoveryCheckpoint checkpoint,
        Car car)
    {
        return string.Equals(checkpoint.LastConfirmedNodeId, car.CurrNodeId, StringComparison.Ordinal) &&
               string.Equals(checkpoint.LastConfirmedEdgeId, car.CurrEdgeId, StringComparison.Ordinal);
    }

    /// <summary>
    /// The node list and the edge list must each match their snapshot point by point and in order.
    /// </summary>
    public static bool MatchesCarRoute(
        this TaskInstanceRecoveryCheckpoint checkpoint,
        Car car)
    {
        return MatchesRoute(
                   car.CarNodes,
                   checkpoint.Nodes,
                   static n => new TaskInstanceRecoveryCheckpoint.RoutePoint(
                       n.NodeId,
                       n.SortNumber,
                       n.Type,
                       n.Process)) &&
               MatchesRoute(
                   car.CarEdges,
                   checkpoint.Edges,
                   static e => new TaskInstanceRecoveryCheckpoint.RoutePoint(
                       e.EdgeId,
                       e.SortNumber,
                       e.Type,
                       e.Process));
    }

    /// <summary>
    /// Fails on a default snapshot or a length mismatch, then compares position by position. An
    /// empty route matches an empty snapshot.
    /// </summary>
    private static bool MatchesRoute<T>(
        IReadOnlyList<T> source,
        ImmutableArray<TaskInstanceRecoveryCheckpoint.RoutePoint> snapshot,
        Func<T, TaskInstanceRecoveryCheckpoint.RoutePoint> capture)
    {
        if (snapshot.IsDefault || source.Count != snapshot.Length)
            return false;

        for (var i = 0; i < source.Count; i++)
        {
            if (capture(source[i]) != snapshot[i])
                return false;
        }

        return true;
    }

    private static ImmutableArray<TaskInstanceRecoveryCheckpoint.RoutePoint> CaptureRoute<T>(
        IReadOnlyList<T> source,
        ImmutableArray<TaskInstanceRecoveryCheckpoint.RoutePoint> previous,
        Func<T, TaskInstanceRecoveryCheckpoint.RoutePoint> capture)
    {
        // When the car's route is unchanged, the previous array itself is returned. A change in
        // count or in any field builds a fresh array from the car's list.
        return MatchesRoute(source, previous, capture)
            ? previous
            : source.Select(capture).ToImmutableArray();
    }

    public static bool CanRestoreSelection(
        this TaskInstanceRecoveryCheckpoint checkpoint,
        Car car,
        bool allowRouteMismatch = false)
    {
        return checkpoint.MatchesCarExecutionPoint(car) &&
               (allowRouteMismatch || checkpoint.MatchesCarRoute(car));
    }

    /// <summary>
    /// Passes true for allowRouteMismatch when the task is interrupted for Recovery, so in that
    /// case only the node and edge must match.
    /// </summary>
    public static bool CanRestoreSelection(
        this TaskInstance taskInstance,
        TaskInstanceRecoveryCheckpoint checkpoint,
        Car car)
    {
        return taskInstance is not null &&
               checkpoint is not null &&
               checkpoint.CanRestoreSelection(car, taskInstance.IsInterruptedBy("Recovery"));
    }

    public static TaskInstanceProcess? ResolveRecoveryProcess(
        this TaskInstance taskInstance,
        bool allowExecutingFallback = false)
    {
        TaskInstanceRecoveryCheckpoint? checkpoint = taskInstance?.GetRecoveryCheckpoint();
        return taskInstance.ResolveRecoveryProcess(checkpoint, allowExecutingFallback);
    }

    /// <summary>
    /// Tries the checkpoint first. Only when that finds nothing and fallback is allowed does it
    /// take the first Released or executing process. Example: the checkpoint names P2, which has
    /// completed, while P1 is running; without fallback the result is null, with fallback it is P1.
    /// </summary>
    public static TaskInstanceProcess? ResolveRecoveryProcess(
        this TaskInstance taskInstance,
        TaskInstanceRecoveryCheckpoint? checkpoint,
        bool allowExecutingFallback)
    {
        if (taskInstance is null) return null;

        TaskInstanceProcess? checkpointProcess = taskInstance.ResolveRecoveryProcessFromCheckpoint(checkpoint);

        return checkpointProcess == null && allowExecutingFallback
            ? taskInstance.TaskInstanceProcesses.ResolveFirstExecutingProcess()
            : checkpointProcess;
    }

    public static TaskInstanceProcess? ResolveRecoveryProcessFromCheckpoint(
        this TaskInstance taskInstance,
        TaskInstanceRecoveryCheckpoint? checkpoint)
    {
        // A process qualifies only when it is Released or in an execute state. A process whose id
        // matches but is in any other state is skipped.
        return taskInstance?.TaskInstanceProcesses.FindExecuting(
            checkpoint?.CurrProcessId,
            static process => process.State == TaskInstanceProcess.Released ||
                              process.State.IsTaskInstanceProcessExecuteState());
    }

    public static TaskInstanceAction? ResolveRecoveryAction(
        this TaskInstanceProcess taskInstanceProcess,
        TaskInstanceRecoveryCheckpoint? checkpoint)
    {
        return taskInstanceProcess?.TaskInstanceActions.FindExecuting(
            checkpoint?.CurrActionId,
            static action => action.State == TaskInstanceAction.Released ||
                             action.State.IsTaskInstanceActionExecuteState());
    }

    /// <summary>
    /// Unlike processes and actions, a Released instant action is not accepted; only execute states
    /// qualify.
    /// </summary>
    public static CarInstantAction? ResolveRecoveryInstantAction(
        this IReadOnlyList<CarInstantAction> carInstantActions,
        TaskInstanceRecoveryCheckpoint? checkpoint)
    {
        return carInstantActions.FindExecuting(
            checkpoint?.PendingInstantActionId,
            static action => action.State.IsCarInstantActionExecuteState());
    }

    private static TaskInstanceProcess? ResolveFirstExecutingProcess(
        this IReadOnlyList<TaskInstanceProcess> processes)
    {
        for (var i = 0; i < processes.Count; i++)
        {
            TaskInstanceProcess process = processes[i];
            if (process.State == TaskInstanceProcess.Released ||
                process.State.IsTaskInstanceProcessExecuteState())
            {
                return process;
            }
        }

        return null;
    }

    /// <summary>
    /// Returns the first item whose id matches exactly and that passes the predicate. A null list
    /// or a blank id returns null without scanning.
    /// </summary>
    private static T? FindExecuting<T>(
        this IReadOnlyList<T>? items,
        string? id,
        Predicate<T> execute)
        where T : Common.Service.Models.SyncModel
    {
        if (items == null || string.IsNullOrWhiteSpace(id))
            return null;

        for (var i = 0; i < items.Count; i++)
        {
            T item = items[i];
            if (item.Id == id && execute(item))
                return item;
        }

        return null;
    }

    /// <summary>
    /// Uses TryGetValue, so clearing never creates a cache entry for a task that had none.
    /// </summary>
    private static void ClearCache(TaskInstance taskInstance)
    {
        if (Checkpoints.TryGetValue(taskInstance, out CheckpointCache? cache))
            cache.Entry = EmptyCheckpoint;
    }
}
