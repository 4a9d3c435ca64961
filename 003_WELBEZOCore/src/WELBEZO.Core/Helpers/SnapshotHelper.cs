/*
 * Turns live car, task, node and edge entities into read views, and builds detached copies of
 * them. CopyDecision and DetachTaskReferences rebuild an object graph through per-call identity
 * maps, so each source node, edge or task is copied once and every reference to it points at that
 * one copy. Lifecycle changes travel as LifePatch trees keyed by child Id. TryApplyLifecycle
 * checks the whole tree with ValidateLifecycle before ApplyLifecycle writes anything, so a
 * rejected patch leaves the target untouched. The other helpers copy sync metadata and freeze
 * lists and dictionaries into read-only snapshots.
 */
using System.Collections.ObjectModel;
using WELBEZO.Core.Extensions;
using WELBEZO.Core.Services;
using WELBEZO.Core.Services.Data;
using WELBEZO.Data.Models.Base;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Flow;
using WELBEZO.Data.Models.Instant;

namespace WELBEZO.Core.Helpers
{
    internal static class SnapshotHelper
    {
        /// <summary>
        /// The version defaults to 0 for a car read on its own; ReadView passes the snapshot
        /// version so every car shares it. The task, process, action and instant fields are null
        /// when the car has no current entity of that kind.
        /// </summary>
        internal static CarReadView ReadCar(Car car, long version = 0)
        {
            return new CarReadView
            (
                Id: car.Id,
                Code: car.Code,
                Enabled: car.IsEnable,
                Online: car.IsOnline,
                Normal: car.IsNormal,
                Locked: car.IsLock,
                Recovery: car.RecoveryState,
                State: car.CurrState,
                X: car.X,
                Y: car.Y,
                Theta: car.Theta,
                Battery: car.Battery,
                NodeId: car.CurrNodeId,
                EdgeId: car.CurrEdgeId,
                TaskId: car.CurrTaskInstance?.Id,
                TaskState: car.CurrTaskInstance?.State,
                ProcessId: car.CurrTaskInstanceProcess?.Id,
                ProcessState: car.CurrTaskInstanceProcess?.State,
                ActionId: car.CurrTaskInstanceAction?.Id,
                ActionState: car.CurrTaskInstanceAction?.State,
                InstantId: car.CurrCarInstantAction?.Id,
                InstantState: car.CurrCarInstantAction?.State
            )
            { Version = version };
        }

        /// <summary>
        /// With includeChildren false, Processes is an empty list, not null, so callers can
        /// enumerate it either way. With it true, each process carries its actions in the order of
        /// the source collections.
        /// </summary>
        internal static TaskInstanceReadView ReadTask(TaskInstance task, long version, bool includeChildren)
        {
            return new TaskInstanceReadView
            (
                Version: version,
                Id: task.Id,
                Code: task.Code,
                CarId: task.CarId,
                State: task.State,
                Priority: task.GetPriority(),
                IsBreak: task.GetEffectiveIsBreak(),
                IsPreempt: task.GetEffectiveIsPreempt(),
                InterruptMode: task.InterruptMode,
                InterruptTime: task.InterruptTime,
                StartTime: task.StartTime,
                EndTime: task.EndTime,
                UpdateAt: task.UpdateAt,
                Processes: includeChildren
                    ? [.. task.TaskInstanceProcesses.Select(process => new TaskProcessReadView
                    (
                        Id: process.Id,
                        Code: process.Code,
                        SortNumber: process.SortNumber,
                        State: process.State,
                        StartTime: process.StartTime,
                        EndTime: process.EndTime,
                        Actions: [.. process.TaskInstanceActions.Select(action => new TaskActionReadView
                        (
                            Id: action.Id,
                            SortNumber: action.SortNumber,
                            State: action.State,
                            StartTime: action.StartTime,
                            EndTime: action.EndTime
                        ))]
                    ))]
                    : []
            );
        }

        /// <summary>
        /// Every car, node and edge view is stamped with the one snapshot Version, so views from
        /// one call can be compared as one moment. A node without a NodePosition reads as X = 0, Y
        /// = 0 with a null MapId.
        /// </summary>
        internal static CoreReadView ReadView(DataReadSnapshot source) =>
            new
            (
                Version: source.Version,
                Cars: [.. source.Cars.Select(car => ReadCar(car, source.Version))],
                Nodes: [.. source.Nodes.Select(node => new NodeReadView
                (
                    Id: node.Id,
                    Code: node.Code,
                    Enabled: node.IsEnable,
                    Locked: node.IsLock,
                    Occupied: node.IsOccupy,
                    OwnerId: node.OccupyCarId,
                    X: node.NodePosition?.X ?? 0,
                    Y: node.NodePosition?.Y ?? 0,
                    MapId: node.NodePosition?.MapId
                ))],
                Edges: [.. source.Edges.Select(edge => new EdgeReadView
                (
                    Id: edge.Id,
                    Code: edge.Code,
                    StartId: edge.StartNodeId,
                    EndId: edge.EndNodeId,
                    Length: edge.Length,
                    Enabled: edge.IsEnable,
                    Locked: edge.IsLock,
                    Occupied: edge.IsOccupy,
                    OwnerId: edge.OccupyCarId
                ))]
            );

        /// <summary>
        /// A null source fails here with ArgumentNullException before the mapper is reached;
        /// callers pass navigation values such as avoid.Avoid straight in, so a missing one throws
        /// instead of producing a null copy.
        /// </summary>
        internal static T CopyValues<T>(T source) where T : class
        {
            T value = source ?? throw new ArgumentNullException(nameof(source));
            return Common.Mapping.Mapper.CopyValues<T, T>(value);
        }

        /// <summary>
        /// Returns a copy of the car, the copy of entity from the same graph, and the route as
        /// copies of its edges. Because all parts go through the shared maps, an entity that is
        /// also the car's current task comes back as the very instance held in
        /// car.CurrTaskInstance. A null route yields a null array.
        /// </summary>
        internal static (Car Car, T Entity, Edge[] Route) CopyDecision<T>(Car source, T entity, IReadOnlyList<Edge>? route = null) where T : Common.Service.Models.SyncModel
        {
            // Identity maps from source object to copy. The node and edge maps are always needed
            // for the car's own links; the task, process, action, instant and owner maps are
            // created on first use.
            var nodes = new Dictionary<Node, Node>();
            var edges = new Dictionary<Edge, Edge>();
            Dictionary<TaskInstance, TaskInstance>? tasks = null;
            Dictionary<TaskInstanceProcess, TaskInstanceProcess>? processes = null;
            Dictionary<TaskInstanceAction, TaskInstanceAction>? actions = null;
            Dictionary<CarInstantAction, CarInstantAction>? instants = null;
            // The root copy must exist before the local functions run, since they set
            // back-references such as Car and compare owners against source to return this copy.
            var car = CopyValues(source);
            Dictionary<Car, Car>? owners = null;
            // Each avoid copy points back at the new car, and its Avoid node goes through
            // NodeReference so it is shared with any other reference to the same node.
            car.CarAvoids = source.CarAvoids
                .Select(avoid =>
                {
                    var copy = CopyValues(avoid);
                    copy.Car = car;
                    copy.Avoid = CopyValues(avoid.Avoid);
                    copy.Avoid.Node = NodeReference(avoid.Avoid.Node!);
                    return copy;
                })
                .ToList();
            car.CarType = source.CarType is null ? null : CopyValues(source.CarType);
            // Prev, current, next, start and end nodes and edges may repeat the same source
            // object; the maps make them one copy, so car.CurrNode and car.EndNode stay the same
            // instance when they were in the source.
            car.PrevNode = NodeReference(source.PrevNode);
            car.CurrNode = NodeReference(source.CurrNode);
            car.NextNode = NodeReference(source.NextNode);
            car.StartNode = NodeReference(source.StartNode);
            car.EndNode = NodeReference(source.EndNode);
            car.PrevEdge = EdgeReference(source.PrevEdge);
            car.CurrEdge = EdgeReference(source.CurrEdge);
            car.NextEdge = EdgeReference(source.NextEdge);
            car.StartEdge = EdgeReference(source.StartEdge);
            car.EndEdge = EdgeReference(source.EndEdge);
            // Null entries are dropped, so the copied lists can be shorter than the source lists.
            car.CarNodes = source.CarNodes
                .Where(value => value is not null)
                .Select(value =>
                {
                    var copy = CopyValues(value);
                    copy.Car = car;
                    copy.Node = NodeReference(value.Node);
                    return copy;
                })
                .ToList();
            car.CarEdges = source.CarEdges
                .Where(value => value is not null)
                .Select(value =>
                {
                    var copy = CopyValues(value);
                    copy.Car = car;
                    copy.Edge = EdgeReference(value.Edge);
                    return copy;
                })
                .ToList();
            // Tasks are copied before processes and actions, but order does not matter for
            // correctness: any reference reached first is registered in its map and reused by
            // later calls.
            car.TaskInstances = source.TaskInstances.Select(TaskReference).ToList();
            car.PrevTaskInstance = TaskReference(source.PrevTaskInstance);
            car.CurrTaskInstance = TaskReference(source.CurrTaskInstance);
            car.NextTaskInstance = TaskReference(source.NextTaskInstance);
            car.TaskInstanceProcesses = source.TaskInstanceProcesses.Select(ProcessReference).ToList();
            // ProcessReference, ActionReference and InstantReference take non-null values, so
            // single references are null-checked here while list elements are passed straight in.
            car.PrevTaskInstanceProcess = source.PrevTaskInstanceProcess is null ? null : ProcessReference(source.PrevTaskInstanceProcess);
            car.CurrTaskInstanceProcess = source.CurrTaskInstanceProcess is null ? null : ProcessReference(source.CurrTaskInstanceProcess);
            car.NextTaskInstanceProcess = source.NextTaskInstanceProcess is null ? null : ProcessReference(source.NextTaskInstanceProcess);
            car.TaskInstanceActions = source.TaskInstanceActions.Select(ActionReference).ToList();
            car.PrevTaskInstanceAction = source.PrevTaskInstanceAction is null ? null : ActionReference(source.PrevTaskInstanceAction);
            car.CurrTaskInstanceAction = source.CurrTaskInstanceAction is null ? null : ActionReference(source.CurrTaskInstanceAction);
            car.NextTaskInstanceAction = source.NextTaskInstanceAction is null ? null : ActionReference(source.NextTaskInstanceAction);
            car.CarInstantActions = source.CarInstantActions.Select(InstantReference).ToList();
            car.PrevCarInstantAction = source.PrevCarInstantAction is null ? null : InstantReference(source.PrevCarInstantAction);
            car.CurrCarInstantAction = source.CurrCarInstantAction is null ? null : InstantReference(source.CurrCarInstantAction);
            car.NextCarInstantAction = source.NextCarInstantAction is null ? null : InstantReference(source.NextCarInstantAction);
            // The requested entity is resolved through the same maps, so it is tied into the
            // copied graph rather than copied alone; an unsupported type throws ArgumentException.
            Common.Service.Models.SyncModel? value = entity switch
            {
                TaskInstance task => TaskReference(task),
                TaskInstanceProcess process => ProcessReference(process),
                TaskInstanceAction action => ActionReference(action),
                CarInstantAction instant => InstantReference(instant),
                Node node => NodeReference(node),
                Edge edge => EdgeReference(edge),
                _ => throw new ArgumentException("不支持的执行实体。", nameof(entity))
            };
            return (car, (T)value!, route?.Select(EdgeReference).ToArray()!);

            // The source car maps to the root copy, so a node occupied by this car points at the
            // copied car. Other owner cars are copied flat, once each, without their own links
            // being rebuilt.
            Car? OwnerReference(Car? owner)
            {
                if (owner is null) return null;
                if (owner == source) return car;
                owners ??= new Dictionary<Car, Car>();
                if (!owners.TryGetValue(owner, out var copy))
                {
                    copy = CopyValues(owner);
                    owners.Add(owner, copy);
                }
                return copy;
            }

            // The copy is added to the map before its links are filled in, so a later request for
            // the same node, even one reached through its own links, returns this copy instead of
            // recursing. Zones are copied through CarStateHelper.CopyZone, and extends and
            // position are re-parented to the copy.
            Node? NodeReference(Node? value)
            {
                if (value is null) return null;
                if (nodes.TryGetValue(value, out var copy)) return copy;
                copy = CopyValues(value);
                nodes.Add(value, copy);
                copy.OccupyCar = OwnerReference(value.OccupyCar);
                copy.Map = value.Map is null ? null : CopyValues(value.Map);
                copy.Zones = [.. value.Zones.Select(zone => CarStateHelper.CopyZone(zone, CopyValues(zone)))];
                copy.NodeExtends = [.. value.NodeExtends.Select(item =>
                {
                    var extend = CopyValues(item);
                    extend.Node = copy;
                    return extend;
                })];
                if (value.NodePosition is not null)
                {
                    copy.NodePosition = CopyValues(value.NodePosition);
                    copy.NodePosition.Node = copy;
                }
                return copy;
            }

            // Registered before its nodes are resolved; StartNode and EndNode go through
            // NodeReference, so an edge and the car's node fields share node copies. The
            // trajectory gets its own knot array and control points pointing back at the copied
            // trajectory.
            Edge? EdgeReference(Edge? value)
            {
                if (value is null) return null;
                if (edges.TryGetValue(value, out var copy)) return copy;
                copy = CopyValues(value);
                edges.Add(value, copy);
                copy.OccupyCar = OwnerReference(value.OccupyCar);
                copy.Zones = [.. value.Zones.Select(zone => CarStateHelper.CopyZone(zone, CopyValues(zone)))];
                copy.EdgeExtends = [.. value.EdgeExtends.Select(item =>
                {
                    var extend = CopyValues(item);
                    extend.Edge = copy;
                    return extend;
                })];
                if (value.Trajectory is not null)
                {
                    copy.Trajectory = CopyValues(value.Trajectory);
                    copy.Trajectory.Edge = copy;
                    copy.Trajectory.KnotVector = value.Trajectory.KnotVector?.ToArray();
                    copy.Trajectory.ControlPoints = [.. value.Trajectory.ControlPoints.Select(point =>
                    {
                        var control = CopyValues(point);
                        control.Trajectory = copy.Trajectory;
                        return control;
                    })];
                }
                copy.StartNode = NodeReference(value.StartNode);
                copy.EndNode = NodeReference(value.EndNode);
                return copy;
            }

            // Registering the task before processes are copied is what stops endless recursion:
            // ProcessReference calls TaskReference for its parent and gets this copy back from the
            // map. Node and Edge arrays are duplicated so changes to one side do not show in the
            // other.
            TaskInstance? TaskReference(TaskInstance? value)
            {
                if (value is null) return null;
                tasks ??= new Dictionary<TaskInstance, TaskInstance>();
                if (tasks.TryGetValue(value, out var copy)) return copy;
                copy = CopyValues(value);
                tasks.Add(value, copy);
                copy.Car = car;
                copy.Nodes = value.Nodes?.ToArray();
                copy.Edges = value.Edges?.ToArray();
                copy.TaskInstanceNodes.EnsureCapacity(value.TaskInstanceNodes.Count);
                foreach (var item in value.TaskInstanceNodes)
                {
                    var node = CopyValues(item);
                    node.TaskInstance = copy;
                    node.Node = NodeReference(item.Node);
                    copy.TaskInstanceNodes.Add(node);
                }
                copy.TaskInstanceEdges.EnsureCapacity(value.TaskInstanceEdges.Count);
                foreach (var item in value.TaskInstanceEdges)
                {
                    var edge = CopyValues(item);
                    edge.TaskInstance = copy;
                    // The null-forgiving operator covers the nullable result; a null source Edge
                    // stays null.
                    edge.Edge = EdgeReference(item.Edge)!;
                    copy.TaskInstanceEdges.Add(edge);
                }
                copy.TaskInstanceProcesses.EnsureCapacity(value.TaskInstanceProcesses.Count);
                foreach (var item in value.TaskInstanceProcesses) copy.TaskInstanceProcesses.Add(ProcessReference(item));
                return copy;
            }

            // The parent task goes through TaskReference, so a process reached from the car's
            // process list and one reached from a task resolve to the same copy with the same
            // parent.
            TaskInstanceProcess ProcessReference(TaskInstanceProcess value)
            {
                processes ??= new Dictionary<TaskInstanceProcess, TaskInstanceProcess>();
                if (processes.TryGetValue(value, out var copy)) return copy;
                copy = CopyValues(value);
                processes.Add(value, copy);
                copy.TaskInstance = TaskReference(value.TaskInstance);
                copy.Node = NodeReference(value.Node);
                copy.Edge = EdgeReference(value.Edge);
                copy.TaskInstanceActions.EnsureCapacity(value.TaskInstanceActions.Count);
                foreach (var item in value.TaskInstanceActions) copy.TaskInstanceActions.Add(ActionReference(item));
                return copy;
            }

            // Like a process, an action is in the map before its parent process is resolved, so
            // the process copy can list this same action without a second copy.
            TaskInstanceAction ActionReference(TaskInstanceAction value)
            {
                actions ??= new Dictionary<TaskInstanceAction, TaskInstanceAction>();
                if (actions.TryGetValue(value, out var copy)) return copy;
                copy = CopyValues(value);
                actions.Add(value, copy);
                copy.TaskInstanceProcess = value.TaskInstanceProcess is null ? null : ProcessReference(value.TaskInstanceProcess);
                copy.TaskInstanceParameters.EnsureCapacity(value.TaskInstanceParameters.Count);
                foreach (var item in value.TaskInstanceParameters)
                {
                    var parameter = CopyValues(item);
                    parameter.TaskInstanceAction = copy;
                    copy.TaskInstanceParameters.Add(parameter);
                }
                return copy;
            }

            // Instant actions always belong to the root car copy; their parameters are fresh
            // copies pointing back at the new action.
            CarInstantAction InstantReference(CarInstantAction value)
            {
                instants ??= new Dictionary<CarInstantAction, CarInstantAction>();
                if (instants.TryGetValue(value, out var copy)) return copy;
                copy = CopyValues(value);
                instants.Add(value, copy);
                copy.Car = car;
                copy.CarInstantParameters = [.. value.CarInstantParameters.Select(parameter =>
                {
                    var item = CopyValues(parameter);
                    item.CarInstantAction = copy;
                    return item;
                })];
                return copy;
            }
        }

        /// <summary>
        /// Reads the lifecycle fields into one value type for any of the four executable entity
        /// kinds; any other SyncModel throws ArgumentException.
        /// </summary>
        internal static LifecycleValue ReadLifecycle(Common.Service.Models.SyncModel entity) => entity switch
        {
            TaskInstance value => new LifecycleValue(value.Id, value.State, value.StartTime, value.EndTime, value.Remark, value.Extend),
            TaskInstanceProcess value => new LifecycleValue(value.Id, value.State, value.StartTime, value.EndTime, value.Remark, value.Extend),
            TaskInstanceAction value => new LifecycleValue(value.Id, value.State, value.StartTime, value.EndTime, value.Remark, value.Extend),
            CarInstantAction value => new LifecycleValue(value.Id, value.State, value.StartTime, value.EndTime, value.Remark, value.Extend),
            _ => throw new ArgumentException("不支持的执行实体。", nameof(entity))
        };

        /// <summary>
        /// Builds a patch with no children and ValuesOnly set, so validating and applying it touch
        /// only this entity's own fields and checks use the entity's live children.
        /// </summary>
        internal static LifePatch ValuePatch(LifecycleValue value)
        {
            return new LifePatch(value.Id, value.State, value.Start, value.End, value.Remark, value.Extend, EmptyStringLookup<LifePatch>(), true);
        }

        /// <summary>
        /// Captures the entity and, recursively, its processes and their actions as a tree keyed by
        /// Id with ordinal comparison. A task with processes P1 and P2, each with two actions,
        /// gives a root with two children, each with two children. Duplicate child Ids make
        /// ToDictionary throw.
        /// </summary>
        internal static LifePatch CaptureLifecycle(Common.Service.Models.SyncModel entity)
        {
            return entity switch
            {
                TaskInstance value => new LifePatch(value.Id, value.State, value.StartTime, value.EndTime, value.Remark, value.Extend, value.TaskInstanceProcesses.ToDictionary(p => p.Id, p => CaptureLifecycle(p), StringComparer.Ordinal)),
                TaskInstanceProcess value => new LifePatch(value.Id, value.State, value.StartTime, value.EndTime, value.Remark, value.Extend, value.TaskInstanceActions.ToDictionary(p => p.Id, p => CaptureLifecycle(p), StringComparer.Ordinal)),
                TaskInstanceAction value => new LifePatch(value.Id, value.State, value.StartTime, value.EndTime, value.Remark, value.Extend, EmptyStringLookup<LifePatch>()),
                CarInstantAction value => new LifePatch(value.Id, value.State, value.StartTime, value.EndTime, value.Remark, value.Extend, EmptyStringLookup<LifePatch>()),
                _ => throw new ArgumentException("不支持的执行实体。", nameof(entity))
            };
        }

        /// <summary>
        /// Validation covers the whole tree before any field is written, and all writes in one call
        /// share the one timestamp taken here.
        /// </summary>
        internal static bool TryApplyLifecycle(Common.Service.Models.SyncModel target, LifePatch source)
        {
            if (!ValidateLifecycle(target, source)) return false;
            ApplyLifecycle(target, source, Common.NETCore.Timing.Clock.Now);
            return true;
        }

        /// <summary>
        /// Rejects a patch whose Id differs or whose Start is after End when both are set. For
        /// tasks and processes the state change must pass Surface and, unless ValuesOnly, the patch
        /// children must match one to one. Moving to Completed also needs every child, and every
        /// grandchild of a task, to be Completed or Canceled: read from the live entity when
        /// ValuesOnly, otherwise from the patch. Actions and instant actions must have no patch
        /// children.
        /// </summary>
        private static bool ValidateLifecycle(Common.Service.Models.SyncModel target, LifePatch source)
        {
            if (target.Id != source.Id || source.Start is not null && source.End is not null && source.Start > source.End) return false;
            return target switch
            {
                TaskInstance value when Surface(value.State, source.State, TaskTransitionExtension.IsTaskInstanceTransitionAllowed) => (source.ValuesOnly || MatchChildren(value.TaskInstanceProcesses, source)) && (source.State != "Completed" || (source.ValuesOnly ? value.TaskInstanceProcesses.All(p => (p.State is "Completed" or "Canceled") && p.TaskInstanceActions.All(c => c.State is "Completed" or "Canceled")) : source.Children.Values.All(p => (p.State is "Completed" or "Canceled") && p.Children.Values.All(c => c.State is "Completed" or "Canceled")))),
                TaskInstanceProcess value when Surface(value.State, source.State, TaskTransitionExtension.IsTaskInstanceProcessTransitionAllowed) => (source.ValuesOnly || MatchChildren(value.TaskInstanceActions, source)) && (source.State != "Completed" || (source.ValuesOnly ? value.TaskInstanceActions.All(c => c.State is "Completed" or "Canceled") : source.Children.Values.All(c => c.State is "Completed" or "Canceled"))),
                TaskInstanceAction value when source.Children.Count == 0 => Surface(value.State, source.State, TaskTransitionExtension.IsTaskInstanceActionTransitionAllowed),
                CarInstantAction value when source.Children.Count == 0 => Surface(value.State, source.State, TaskTransitionExtension.IsCarInstantActionTransitionAllowed),
                _ => false
            };
        }

        /// <summary>
        /// ApplyLifecycle must only be called after ValidateLifecycle passed for the same patch:
        /// children are looked up with source.Children[item.Id], which throws for an Id the check
        /// did not match.
        /// </summary>
        private static void ApplyLifecycle(Common.Service.Models.SyncModel target, LifePatch source, DateTime now)
        {
            // The old state and times are read before any field is overwritten, so the change test
            // below compares old with new values.
            var (state, start, end) = target switch
            {
                TaskInstance value => (value.State, value.StartTime, value.EndTime),
                TaskInstanceProcess value => (value.State, value.StartTime, value.EndTime),
                TaskInstanceAction value => (value.State, value.StartTime, value.EndTime),
                CarInstantAction value => (value.State, value.StartTime, value.EndTime),
                _ => throw new ArgumentException("不支持的执行实体。", nameof(target))
            };
            // Becomes true if state, start, end, Remark or Extend differs; a patch equal to the
            // current values writes the same fields but skips Touch.
            var temporal = state != source.State || start != source.Start || end != source.End || target.Remark != source.Remark || target.Extend != source.Extend;
            target.Remark = source.Remark;
            target.Extend = source.Extend;
            switch (target)
            {
                case TaskInstance value:
                    value.State = source.State;
                    value.StartTime = source.Start;
                    value.EndTime = source.End;
                    // Children are written before the parent's FinalizeState runs, so it sees the
                    // updated processes; ValuesOnly patches leave children as they are.
                    if (!source.ValuesOnly)
                        foreach (var item in value.TaskInstanceProcesses) ApplyLifecycle(item, source.Children[item.Id], now);
                    value.FinalizeState(now);
                    break;
                case TaskInstanceProcess value:
                    value.State = source.State;
                    value.StartTime = source.Start;
                    value.EndTime = source.End;
                    if (!source.ValuesOnly)
                        foreach (var item in value.TaskInstanceActions) ApplyLifecycle(item, source.Children[item.Id], now);
                    value.FinalizeState(now);
                    break;
                case TaskInstanceAction value:
                    value.State = source.State;
                    value.StartTime = source.Start;
                    value.EndTime = source.End;
                    value.FinalizeState(now);
                    break;
                case CarInstantAction value:
                    value.State = source.State;
                    value.StartTime = source.Start;
                    value.EndTime = source.End;
                    value.FinalizeState(now);
                    break;
            }
            // Only the top-level target is checked here; each child call does its own check and
            // Touch.
            if (temporal) target.Touch(now);
        }

        /// <summary>
        /// Works in place: the task's car, car type, template, append and every node and edge
        /// reached through its node, edge and process lists are swapped for copies. Per-call maps
        /// make a node named by several entries one shared copy. Actions and parameters are left as
        /// they are.
        /// </summary>
        internal static void DetachTaskReferences(TaskInstance task)
        {
            var nodes = new Dictionary<Node, Node>();
            var edges = new Dictionary<Edge, Edge>();
            task.Car = task.Car is null ? null : CopyValues(task.Car);
            task.CarType = task.CarType is null ? null : CopyValues(task.CarType);
            task.TaskTemplate = task.TaskTemplate is null ? null : CopyValues(task.TaskTemplate);
            task.Append = task.Append is null ? null : CopyValues(task.Append);
            // Empty lists are kept as they are instead of being replaced with new empty ones.
            if (task.TaskInstanceNodes.Count > 0)
                task.TaskInstanceNodes = [.. task.TaskInstanceNodes.Select(item =>
                {
                    var value = CopyValues(item);
                    value.TaskInstance = task;
                    value.Node = NodeReference(item.Node);
                    return value;
                })];
            if (task.TaskInstanceEdges.Count > 0)
                task.TaskInstanceEdges = [.. task.TaskInstanceEdges.Select(item =>
                {
                    var value = CopyValues(item);
                    value.TaskInstance = task;
                    value.Edge = EdgeReference(item.Edge);
                    return value;
                })];
            // Process node and edge references go through the same maps, so a process on a node
            // the task also lists points at the same copy.
            foreach (var process in task.TaskInstanceProcesses)
            {
                process.Node = NodeReference(process.Node);
                process.Edge = EdgeReference(process.Edge);
            }

            // Unlike the CopyDecision version, OccupyCar is not re-resolved here, and the node is
            // added to the map before its map, zones, position and extends are copied.
            Node? NodeReference(Node? source)
            {
                if (source is null) return null;
                if (nodes.TryGetValue(source, out var copy)) return copy;
                copy = CopyValues(source);
                nodes.Add(source, copy);
                copy.Map = source.Map is null ? null : CopyValues(source.Map);
                copy.Zones = [.. source.Zones.Select(zone => CarStateHelper.CopyZone(zone, CopyValues(zone)))];
                if (source.NodePosition is not null)
                {
                    copy.NodePosition = CopyValues(source.NodePosition);
                    copy.NodePosition.Node = copy;
                }
                copy.NodeExtends = [.. source.NodeExtends.Select(item =>
                {
                    var extend = CopyValues(item);
                    extend.Node = copy;
                    return extend;
                })];
                return copy;
            }

            // Start and end nodes go through NodeReference, sharing copies with the task's node
            // entries.
            Edge? EdgeReference(Edge? source)
            {
                if (source is null) return null;
                if (edges.TryGetValue(source, out var copy)) return copy;
                copy = CopyValues(source);
                edges.Add(source, copy);
                copy.StartNode = NodeReference(source.StartNode);
                copy.EndNode = NodeReference(source.EndNode);
                copy.Zones = [.. source.Zones.Select(zone => CarStateHelper.CopyZone(zone, CopyValues(zone)))];
                copy.EdgeExtends = [.. source.EdgeExtends.Select(item =>
                {
                    var extend = CopyValues(item);
                    extend.Edge = copy;
                    return extend;
                })];
                return copy;
            }
        }

        /// <summary>
        /// Makes new task, process, action and parameter objects with their parent links rewired to
        /// the copies, while nodes, edges, template, append, car and car type are shared with the
        /// source. Changing a copied process's state leaves the source alone; changing a node
        /// through the copy changes the source's node.
        /// </summary>
        internal static TaskInstance CopyTask(TaskInstance source)
        {
            var copy = CopyValues(source);
            copy.Nodes = source.Nodes?.ToArray();
            copy.Edges = source.Edges?.ToArray();
            copy.TaskTemplate = source.TaskTemplate;
            copy.Append = source.Append;
            copy.Car = source.Car;
            copy.CarType = source.CarType;
            copy.TaskInstanceNodes.EnsureCapacity(source.TaskInstanceNodes.Count);
            foreach (var item in source.TaskInstanceNodes)
            {
                var value = CopyValues(item);
                value.TaskInstance = copy;
                value.Node = item.Node;
                copy.TaskInstanceNodes.Add(value);
            }
            copy.TaskInstanceEdges.EnsureCapacity(source.TaskInstanceEdges.Count);
            foreach (var item in source.TaskInstanceEdges)
            {
                var edge = CopyValues(item);
                edge.TaskInstance = copy;
                edge.Edge = item.Edge;
                copy.TaskInstanceEdges.Add(edge);
            }
            copy.TaskInstanceProcesses.EnsureCapacity(source.TaskInstanceProcesses.Count);
            foreach (var item in source.TaskInstanceProcesses)
            {
                var process = CopyValues(item);
                process.Node = item.Node;
                process.Edge = item.Edge;
                process.TaskInstance = copy;
                process.TaskInstanceActions.EnsureCapacity(item.TaskInstanceActions.Count);
                copy.TaskInstanceProcesses.Add(process);
                foreach (var actionItem in item.TaskInstanceActions)
                {
                    var action = CopyValues(actionItem);
                    action.TaskInstanceProcess = process;
                    action.TaskInstanceParameters.EnsureCapacity(actionItem.TaskInstanceParameters.Count);
                    process.TaskInstanceActions.Add(action);
                    foreach (var parameterItem in actionItem.TaskInstanceParameters)
                    {
                        var parameter = CopyValues(parameterItem);
                        parameter.TaskInstanceAction = action;
                        action.TaskInstanceParameters.Add(parameter);
                    }
                }
            }
            return copy;
        }

        /// <summary>
        /// Copies only the shared sync metadata; Id and entity-specific fields such as State are
        /// left on the target.
        /// </summary>
        internal static void CopySync(Common.Service.Models.SyncModel target, Common.Service.Models.SyncModel source)
        {
            target.SortNumber = source.SortNumber;
            target.IsEnable = source.IsEnable;
            target.IsDelete = source.IsDelete;
            target.CreateAt = source.CreateAt;
            target.CreateBy = source.CreateBy;
            target.UpdateAt = source.UpdateAt;
            target.UpdateBy = source.UpdateBy;
            target.Remark = source.Remark;
            target.Extend = source.Extend;
            target.IsDelay = source.IsDelay;
            target.DelayAt = source.DelayAt;
            target.IsSync = source.IsSync;
            target.SyncAt = source.SyncAt;
        }

        /// <summary>
        /// Copies the items into a new array wrapped read-only, so later changes to source do not
        /// show in the result. An empty source returns an empty list without allocating the array.
        /// </summary>
        internal static IReadOnlyList<T> FreezeList<T>(IReadOnlyList<T> source)
        {
            var count = source.Count;
            if (count == 0) return [];
            var values = new T[count];
            for (var index = 0; index < count; index++) values[index] = source[index];
            return Array.AsReadOnly(values);
        }

        /// <summary>
        /// The copy always uses ordinal comparison, whatever comparer source had, so lookups are
        /// case-sensitive. An empty source returns the shared empty instance.
        /// </summary>
        internal static IReadOnlyDictionary<string, TValue> FreezeDictionary<TValue>(Dictionary<string, TValue> source)
        {
            return source.Count == 0
                ? EmptyStringLookup<TValue>()
                : new ReadOnlyDictionary<string, TValue>(new Dictionary<string, TValue>(source, StringComparer.Ordinal));
        }

        internal static IReadOnlyDictionary<string, TValue> EmptyStringLookup<TValue>()
        {
            return ReadOnlyDictionary<string, TValue>.Empty;
        }

        /// <summary>
        /// Equal counts and a found, valid patch entry for each child mean every child is matched.
        /// For three processes the patch needs exactly three children whose Ids match, each passing
        /// ValidateLifecycle recursively.
        /// </summary>
        internal static bool MatchChildren<T>(List<T> children, LifePatch patch) where T : Common.Service.Models.SyncModel =>
            children.Count == patch.Children.Count &&
            children.All(child => patch.Children.TryGetValue(child.Id, out var value) && ValidateLifecycle(child, value));

        /// <summary>
        /// If a direct move is not allowed, the move is accepted when it can pass through the
        /// matching transitional state. For Running to Completed: if Running to Completing and
        /// Completing to Completed are both allowed, this returns true. States with no transitional
        /// form, such as Running, get only the direct check.
        /// </summary>
        internal static bool Surface(string previous, string next, Func<string, string, bool> allowed)
        {
            if (allowed(previous, next)) return true;
            var surface = next switch
            {
                "Completed" => "Completing",
                "Canceled" => "Canceling",
                "Faulted" => "Faulting",
                "Paused" => "Pausing",
                "Resumed" => "Resuming",
                _ => null
            };
            return surface is not null && allowed(previous, surface) && allowed(surface, next);
        }

        /// <summary>
        /// Children is keyed by child Id and is empty for actions and instant actions. ValuesOnly
        /// marks a patch carrying only this entity's own values.
        /// </summary>
        internal sealed record LifePatch(
            string Id,
            string State,
            DateTime? Start,
            DateTime? End,
            string? Remark,
            string? Extend,
            IReadOnlyDictionary<string, LifePatch> Children,
            bool ValuesOnly = false);
    }
}
