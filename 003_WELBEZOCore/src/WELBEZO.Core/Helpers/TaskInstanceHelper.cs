/*
 * Builds immutable snapshots of task instances, car instant actions, car runtime data, car routes
 * and traffic records as nested record structs whose equality compares every field, including
 * child lists element by element. Child lists are held in Values<T>. Each capture method that
 * builds one takes the previous snapshot, so Update can pair new children with old ones by
 * position and return the old array when nothing changed. CaptureExecution sits at the top: it
 * captures a car's runtime, route, instant actions and tasks, and the task, process and action
 * captures recurse down to parameters. Records that carry an AuditState get it from CaptureAudit,
 * which reads the shared SyncModel fields.
 */
using System;
using WELBEZO.Data.Models.Data;
using System.Collections.Generic;
using WELBEZO.Data.Models.Flow;
using WELBEZO.Data.Models.Instant;

namespace WELBEZO.Core.Helpers
{
    internal static class TaskInstanceHelper
    {
        /// <summary>
        /// Wraps an array that is treated as read-only. A null array reads as an empty list, so
        /// default(Values&lt;T&gt;) is the empty value and compares equal to one holding a
        /// zero-length array.
        /// </summary>
        internal readonly struct Values<T> : System.IEquatable<Values<T>> where T : System.IEquatable<T>
        {
            private readonly T[]? _items;

            public Values(T[]? items)
            {
                _items = items;
            }

            internal System.ReadOnlySpan<T> Items => _items;

            /// <summary>
            /// Finds the element whose key matches item's key. It first makes a cheap check at the
            /// same index. Otherwise it looks the key up in a dictionary of all elements, built on
            /// the first miss and kept through byId so the caller can reuse it on later calls. If
            /// two elements share a key, the later one wins. If none match, the result is
            /// default(T).
            /// </summary>
            internal T? FindPrevious(T item, int index, System.Func<T, string> key, ref Dictionary<string, T>? byId)
            {
                System.ReadOnlySpan<T> span = Items;
                string id = key(item);
                // Fast path for lists whose order has not changed: an item keyed n2 at index 1 of
                // [n1, n2] returns span[1] without building the dictionary.
                if (index < span.Length && key(span[index]) == id)
                    return span[index];

                if (byId == null)
                {
                    // Ordinal comparison keeps key matching exact and independent of culture.
                    byId = new Dictionary<string, T>(span.Length, System.StringComparer.Ordinal);
                    foreach (T entry in span)
                        byId[key(entry)] = entry;
                }
                return byId.GetValueOrDefault(id);
            }

            /// <summary>
            /// The reference check makes comparison constant-time when Update handed back the same
            /// array. Otherwise elements are compared in order with their IEquatable equality, and
            /// a null array reads as an empty span.
            /// </summary>
            public bool Equals(Values<T> other)
            => _items == other._items || ((System.ReadOnlySpan<T>)_items).SequenceEqual(other._items);

            public override bool Equals(object? obj)
                => obj is Values<T> other && Equals(other);

            /// <summary>
            /// Hashes each element in order, treating null as empty, so two values that Equals
            /// accepts get the same hash.
            /// </summary>
            public override int GetHashCode()
            {
                System.HashCode hash = default;
                foreach (T item in _items ?? System.Array.Empty<T>())
                    hash.Add(item);
                return hash.ToHashCode();
            }

            /// <summary>
            /// Builds the snapshot for a new source list, pairing source[i] with the previous
            /// element at the same index, or default past the end, and letting capture build the
            /// new element. If the lengths match and every captured element equals its predecessor,
            /// the existing value is returned and its array shared. A null or empty source gives
            /// default.
            /// </summary>
            internal Values<T> Update<TSource>(IReadOnlyList<TSource>? source, System.Func<TSource, T, T> capture)
            {
                if (source == null || source.Count == 0)
                    return default;

                System.Span<T> previous = _items.AsSpan();
                // A length change needs a new array from the start. With equal lengths, allocation
                // waits until the first element differs.
                T[]? items = source.Count == previous.Length ? default : new T[source.Count];
                for (int i = 0; i < source.Count; i++)
                {
                    T result = capture(source[i], i < previous.Length ? previous[i] : default!);
                    // On the first difference, the unchanged prefix is copied so the new array is
                    // complete. Example: previous [a, b, c] and results [a, b, d] allocate at i =
                    // 2, copy a and b, then store d.
                    if (items == null && !System.Collections.Generic.EqualityComparer<T>.Default.Equals(result, previous[i]))
                    {
                        items = new T[source.Count];
                        previous[..i].CopyTo(items);
                    }
                    if (items != null)
                        items[i] = result;
                }
                // items is still null only when the lengths matched and no element differed.
                return items == null ? this : new Values<T>(items);
            }
        }

        /// <summary>
        /// Bookkeeping fields copied from a SyncModel and embedded in the other snapshots, so a
        /// change to Updated alone makes two snapshots unequal.
        /// </summary>
        internal readonly record struct AuditState(string Id, double Sort, bool Enabled, System.DateTime Created, string? Creator, System.DateTime Updated, string? Updater, string? Remark, string? Extend, bool Delayed, System.DateTime DelayAt);

        internal readonly record struct LifeState(AuditState Audit, string? State, System.DateTime? Start, System.DateTime? End);

        internal readonly record struct ParameterState(AuditState Audit, string? OwnerId, string? Key, string? Value);

        /// <summary>
        /// OwnerId holds the process id for task actions and the car id for instant actions,
        /// depending on which Capture built it.
        /// </summary>
        internal readonly record struct ActionState(LifeState Life, string? OwnerId, string? Type, string? Description, string? Blocking, Values<ParameterState> Parameters);

        internal readonly record struct ProcessState(LifeState Life, string? OwnerId, string? NodeId, string? EdgeId, string? Code, string? Name, string? Type, Values<ActionState> Actions);

        /// <summary>
        /// Nodes and Edges hold the task's ids as they are, while Processes nest down through
        /// actions to parameters.
        /// </summary>
        internal readonly record struct TaskState(LifeState Life, string? TemplateId, string? AppendId, string? CarId, string? CarTypeId, string? TemplateCode, string? Code, string? Name, string? Type, double? Priority, bool? Break, bool? Preempt, bool Loop, string? Interrupt, System.DateTime? InterruptAt, string? Recovery, Values<string> Nodes, Values<string> Edges, Values<ProcessState> Processes);


        /// <summary>
        /// Flat copy of a car's live status and position. It has no child lists, so CaptureRuntime
        /// needs no previous snapshot.
        /// </summary>
        internal readonly record struct RuntimeState(string Id, bool Enabled, bool Locked, bool Online, bool Normal, string? PrevNode, string? CurrNode, string? NextNode, string? StartNode, string? EndNode, string? PrevEdge, string? CurrEdge, string? NextEdge, string? StartEdge, string? EndEdge, string? PrevState, string? CurrState, string? NextState, string? Order, string? State, string? Recovery, double Battery, double Speed, double X, double Y, double Theta, System.DateTime Updated);

        internal readonly record struct RoutePart(AuditState Audit, string? CarId, string? ResourceId, string? CarCode, string? ResourceCode, string? Type, double Process);

        internal readonly record struct RouteState(Values<RoutePart> Nodes, Values<RoutePart> Edges);

        /// <summary>
        /// Pairs a car's current, next, start and end positions with a route that is captured
        /// separately.
        /// </summary>
        internal readonly record struct OccupyState(string Id, bool Enabled, string? CurrNode, string? CurrEdge, string? NextNode, string? NextEdge, string? StartNode, string? EndNode, RouteState Route);

        internal readonly record struct TrafficState(AuditState Audit, string? FromCarId, string? ToCarId, string? FromCode, string? ToCode, int Count, bool Mutual, bool Finished, System.DateTime? Start, System.DateTime? End);

        internal readonly record struct ExecutionState(RuntimeState Runtime, RouteState Route, Values<ActionState> Actions, Values<TaskState> Tasks);

        /// <summary>
        /// Captures with no previous snapshot, so each non-empty child list gets a new array.
        /// </summary>
        internal static TaskState Capture(TaskInstance task) => Capture(task, default);

        /// <summary>
        /// Each process is paired with the whole previous ProcessState at the same index, so its
        /// actions and parameters can reuse arrays in turn.
        /// </summary>
        internal static TaskState Capture(TaskInstance task, TaskState previous)
            => new(
                new LifeState(CaptureAudit(task), task.State, task.StartTime, task.EndTime),
                task.TaskTemplateId,
                task.AppendId,
                task.CarId,
                task.CarTypeId,
                task.TaskTemplateCode,
                task.Code,
                task.Name,
                task.Type,
                task.Priority,
                task.IsBreak,
                task.IsPreempt,
                task.IsLoop,
                task.InterruptMode,
                task.InterruptTime,
                task.Recovery,
                previous.Nodes.Update(task.Nodes, (id, _) => id),
                previous.Edges.Update(task.Edges, (id, _) => id),
                previous.Processes.Update(task.TaskInstanceProcesses, Capture));

        internal static ProcessState Capture(TaskInstanceProcess process, ProcessState previous = default)
            => new(
                new LifeState(CaptureAudit(process), process.State, process.StartTime, process.EndTime),
                process.TaskInstanceId,
                process.NodeId,
                process.EdgeId,
                process.Code,
                process.Name,
                process.Type,
                previous.Actions.Update(process.TaskInstanceActions, Capture));

        /// <summary>
        /// The previous parameter passed as _ is ignored. Each ParameterState is rebuilt, and only
        /// the array is reused when all of them compare equal.
        /// </summary>
        internal static ActionState Capture(TaskInstanceAction action, ActionState previous = default)
            => new(
                new LifeState(CaptureAudit(action), action.State, action.StartTime, action.EndTime),
                action.TaskInstanceProcessId,
                action.ActionType,
                action.ActionDescription,
                action.BlockingType,
                previous.Parameters.Update(action.TaskInstanceParameters,
                    (p, _) => new ParameterState(CaptureAudit(p), p.ActionId, p.Key, p.Value)));

        internal static ActionState Capture(CarInstantAction action) => Capture(action, default);

        internal static ActionState Capture(CarInstantAction action, ActionState previous)
            => new(
                new LifeState(CaptureAudit(action), action.State, action.StartTime, action.EndTime),
                action.CarId,
                action.ActionType,
                action.ActionDescription,
                action.BlockingType,
                previous.Parameters.Update(action.CarInstantParameters,
                    (p, _) => new ParameterState(CaptureAudit(p), p.ActionId, p.Key, p.Value)));

        internal static RuntimeState CaptureRuntime(Car car)
            => new(car.Id,
                   car.IsEnable,
                   car.IsLock,
                   car.IsOnline,
                   car.IsNormal,
                   car.PrevNodeId,
                   car.CurrNodeId,
                   car.NextNodeId,
                   car.StartNodeId,
                   car.EndNodeId,
                   car.PrevEdgeId,
                   car.CurrEdgeId,
                   car.NextEdgeId,
                   car.StartEdgeId,
                   car.EndEdgeId,
                   car.PrevState,
                   car.CurrState,
                   car.NextState,
                   car.CarOrder,
                   car.CarState,
                   car.RecoveryState,
                   car.Battery,
                   car.Speed,
                   car.X,
                   car.Y,
                   car.Theta,
                   car.UpdateAt);

        /// <summary>
        /// Nodes and edges share RoutePart: ResourceId and ResourceCode hold the node's or the
        /// edge's id and code.
        /// </summary>
        internal static RouteState CaptureRoute(Car car, RouteState previous = default)
            => new(
                previous.Nodes.Update(car.CarNodes,
                    (n, _) => new RoutePart(CaptureAudit(n), n.CarId, n.NodeId, n.CarCode, n.NodeCode, n.Type, n.Process)),
                previous.Edges.Update(car.CarEdges,
                    (e, _) => new RoutePart(CaptureAudit(e), e.CarId, e.EdgeId, e.CarCode, e.EdgeCode, e.Type, e.Process)));

        internal static TrafficState CaptureTraffic(CarTraffic traffic)
            => new(
                CaptureAudit(traffic),
                traffic.FromCarId,
                traffic.ToCarId,
                traffic.FromCarCode,
                traffic.ToCarCode,
                traffic.Count,
                traffic.IsMutual,
                traffic.IsFinish,
                traffic.StartTime,
                traffic.EndTime);

        /// <summary>
        /// Takes the route as an argument instead of capturing it, so a RouteState already built by
        /// CaptureRoute or CaptureExecution can be shared.
        /// </summary>
        internal static OccupyState CaptureOccupy(Car car, RouteState route)
            => new(car.Id,
                   car.IsEnable,
                   car.CurrNodeId,
                   car.CurrEdgeId,
                   car.NextNodeId,
                   car.NextEdgeId,
                   car.StartNodeId,
                   car.EndNodeId,
                   route);

        /// <summary>
        /// The runtime is always rebuilt, while route, instant actions and tasks are updated
        /// against the matching parts of previous. Comparing the result with previous therefore
        /// shows whether anything captured about the car changed.
        /// </summary>
        internal static ExecutionState CaptureExecution(Car car, ExecutionState previous = default)
        {
            RuntimeState runtime = CaptureRuntime(car);
            RouteState route = CaptureRoute(car, previous.Route);
            Values<ActionState> actions = previous.Actions.Update(car.CarInstantActions, Capture);
            Values<TaskState> tasks = previous.Tasks.Update(car.TaskInstances, Capture);
            return new ExecutionState(runtime, route, actions, tasks);
        }

        /// <summary>
        /// Shared by every capture that builds an AuditState, so a field added here reaches each
        /// snapshot that embeds it.
        /// </summary>
        private static AuditState CaptureAudit(Common.Service.Models.SyncModel item)
            => new(item.Id,
                   item.SortNumber,
                   item.IsEnable,
                   item.CreateAt,
                   item.CreateBy,
                   item.UpdateAt,
                   item.UpdateBy,
                   item.Remark,
                   item.Extend,
                   item.IsDelay,
                   item.DelayAt);
    }
}
