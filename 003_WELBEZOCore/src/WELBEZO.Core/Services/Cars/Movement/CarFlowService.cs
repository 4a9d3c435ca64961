/*
 * Drives a car's current task, task process and task action through their lifecycle states, and
 * keeps the car's route (CarEdges, CarNodes, their Prev/Curr/Next types and the Next pointers)
 * aimed at the current process's target node. Route planning runs outside the car write lock.
 * TryBuildPlannedCarRoute snapshots the execution version, topology, route policy and locked-step
 * memo under a read lock, then searches or reuses edges. ExecuteCarFlowWrite later re-enters under
 * the car write lock and drops the plan if the execution version moved. The mutation then
 * re-checks policy, lock flags and filter copies before applying it. A per-car memo of accepted
 * locked steps stops reused routes from being replanned for locks already known.
 */
using System.Runtime.CompilerServices;
using WELBEZO.Core.Enums.Routes;
using WELBEZO.Core.Extensions;
using WELBEZO.Core.Helpers;
using WELBEZO.Core.Services.Data;
using WELBEZO.Data.Models.Base;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Flow;
using Common.NETCore.Timing;

namespace WELBEZO.Core.Services.Cars;

/// <summary>
/// Each public entry point plans first, when it needs a route, and then applies all changes inside
/// one ExecuteCarFlowWrite call. Methods ending in NoLock assume the caller already holds the car
/// write lock.
/// </summary>
internal sealed class CarFlowService
{
    /// <summary>
    /// Per-car memo of the locked steps that were present when a freshly planned route was applied.
    /// ConditionalWeakTable ties each entry's lifetime to its Car key. GetLockedRoute drops an
    /// entry once route version, execution version, policy or static snapshot no longer match.
    /// </summary>
    private readonly ConditionalWeakTable<Car, LockedRoute> _lockedRoutes = new();

    public CarFlowService(CarService carService) =>
        this.CarService = carService;

    internal CarService CarService { get; }

    /// <summary>
    /// Runs only the task-level lifecycle step under the car write lock. No route is planned, so no
    /// version check applies.
    /// </summary>
    internal bool SetTaskInstance(Car car) =>
        ExecuteCarFlowWrite(car, SetTaskInstanceNoLock);

    internal bool SetTaskInstanceProcess(Car car)
    {
        // Planned before taking the write lock. ExecuteCarFlowWrite then rejects the mutation if
        // the car's execution version changed in between.
        PlannedCarRoute? plannedRoute = TryBuildPlannedCarRoute(car);
        return ExecuteCarFlowWrite(car, flowCar => SetTaskInstanceProcessNoLock(flowCar, plannedRoute), plannedRoute);
    }

    internal void AdvanceTaskFlow(Car car)
    {
        // The task step runs first and in its own write, because it can change the task state and
        // so the process whose target the route is planned for.
        SetTaskInstance(car);
        PlannedCarRoute? plannedRoute = TryBuildPlannedCarRoute(car);
        // Process and action steps share one write, so the action sees the route and process state
        // the process step just produced. The process step's result is ignored and the whole
        // result is discarded.
        ExecuteCarFlowWrite(car, current =>
        {
            SetTaskInstanceProcessNoLock(current, plannedRoute);
            return SetTaskInstanceActionNoLock(current);
        }, plannedRoute);
    }

    /// <summary>
    /// Replans to the target of a given process rather than the car's current one. This returns
    /// false without touching the car when the car has no current node or the process has no
    /// target.
    /// </summary>
    internal bool TryRebuildRouteToTaskProcessTarget(Car car, TaskInstanceProcess taskInstanceProcess)
    {
        if (car.CurrNode is null)
            return false;
        Node? endNode = GetTaskInstanceProcessTargetNode(taskInstanceProcess);
        if (endNode is null)
            return false;
        PlannedCarRoute? plannedRoute = TryBuildPlannedCarRoute(car, endNode);
        // The target is resolved again under the write lock. If the process's node or edge changed
        // since planning, the plan's EndNodeId no longer matches car.EndNode, and SetCarEdges
        // rejects it.
        return ExecuteCarFlowWrite(car, flowCar => GetTaskInstanceProcessTargetNode(taskInstanceProcess) is { } n && SetCarEndNoLock(flowCar, n, out _, plannedRoute), plannedRoute);
    }

    internal bool TryRebuildBlockedRoute(Car car)
    {
        // The process is captured only when the car is currently blocked and replannable. The
        // reference is compared again inside the write, so a process switch in between aborts the
        // replan.
        TaskInstanceProcess? process = this.CarService.CoreService.ReadLock(() => CanReplanBlockedRoute(car) ? car.CurrTaskInstanceProcess : null);
        if (process is null || GetTaskInstanceProcessTargetNode(process) is not { } endNode)
            return false;

        // force skips the reuse shortcut, so a fresh search is always attempted for a blocked car.
        PlannedCarRoute? route = TryBuildPlannedCarRoute(car, endNode, true);
        return ExecuteCarFlowWrite(car, current =>
        {
            // Every replan condition is re-evaluated under the write lock, because the car may
            // have moved, unblocked or changed process since the read-locked check.
            if (!CanReplanBlockedRoute(current) ||
                !ReferenceEquals(process, current.CurrTaskInstanceProcess) ||
                GetTaskInstanceProcessTargetNode(process) is not { } target)
            {
                return false;
            }

            // When the fresh search returns exactly the edges the car still has ahead, the
            // existing CarEdges are kept instead of rebuilt. Example: 5 route edges with the car
            // at node index 2 leaves 3 remaining edges, so the plan must have length 3, equal
            // CarEdges[2..4] in order, and each must still pass CanPlan.
            if (route is { Edges: { } edges } && TryGetReusableCarRouteIndex(current, target, out int index) &&
                edges.Length == current.CarEdges.Count - index && !edges.Where((edge, i) => edge != current.CarEdges[index + i].Edge || !CarStateHelper.CanPlan(edge)).Any())
            {
                // Reuse makes TryPrepareCarRouteNoLock skip SetCarEdges and SetCarNodes and skip
                // RememberLockedRoute. The captured local is reassigned here, while
                // ExecuteCarFlowWrite already took its own copy for the version check.
                route = route.Value with { Reuse = true };
            }
            return SetCarEndNoLock(current, target, out _, route);
        }, route);
    }

    /// <summary>
    /// A blocked-route replan needs every one of these conditions. The car is dispatchable and
    /// standing on a plannable current node, within 0.01 of the node position on both X and Y. Its
    /// task is Running or Completing and not interrupted. Its process is Running and belongs to
    /// that task. A motion block must also be reported.
    /// </summary>
    private static bool CanReplanBlockedRoute(Car car)
    {
        if (car.IsDispatchable() &&
            car.CurrNode is { NodePosition: { } position } node && CarStateHelper.CanPlan(node) &&
            Math.Abs(car.X - position.X) < 0.01 && Math.Abs(car.Y - position.Y) < 0.01 &&
            car.CurrTaskInstance is { State: TaskInstance.Running or TaskInstance.Completing } task &&
            !task.IsInterrupted() &&
            car.CurrTaskInstanceProcess is TaskInstanceProcess { State: TaskInstanceProcess.Running } process &&
            process.TaskInstance == task)
        {
            return CarStateHelper.GetMotionBlock(car, true) is not null;
        }

        return false;
    }

    internal bool SetTaskInstanceAction(Car car) =>
        ExecuteCarFlowWrite(car, SetTaskInstanceActionNoLock);

    /// <summary>
    /// Returns null when nothing should be applied. That covers a disabled or replaced car, no task
    /// or a stopping or child-blocked task when no endNode is given, no current node, no target, or
    /// a car already at the target. It also covers, with no route filters, an existing route that
    /// is still valid. Otherwise the result carries either edges or null Edges, which later makes
    /// SetCarEdges report waiting.
    /// </summary>
    private PlannedCarRoute? TryBuildPlannedCarRoute(Car car, Node? endNode = null, bool force = false)
    {
        CoreService core = this.CarService.CoreService;
        (Delegate, Delegate, Delegate, Delegate, Delegate, Delegate) policy = core.RoutePolicy;
        // The first three policy delegates act as route filters. When any is set, candidate edges
        // are checked against decision copies and carry CheckedEdges for MatchesPreparedRoute;
        // otherwise only lock flags are recorded.
        bool hasFilters = policy.Item1 is not null || policy.Item2 is not null || policy.Item3 is not null;
        Node? currNode = null;
        Edge[]? reusable = null;
        LockedRoute? waiting = null;
        object? version = null;
        IReadOnlyDictionary<string, IReadOnlyList<Edge>>? topology = null;
        // Everything the plan is later validated against is captured inside this one read lock:
        // execution version, memo, topology snapshot reference, current node and target.
        if (!core.ReadLock(() =>
        {
            if (!car.IsEnable || !core.DataService.IsCurrentCarNoLock(car))
                return false;
            version = core.GetExecutionVersionNoLock(car);
            waiting = GetLockedRoute(car);
            topology = core.GetDataReadSnapshot().EdgeOutByNodeId;
            if (endNode is null)
            {
                // Without an explicit target, the target is the current process's node. If no
                // current process is set, the task's recovery process is used, but only while the
                // task is Running.
                if (car.CurrTaskInstance is not { } task || task.IsChildFlowBlocked() || IsStopping(task))
                    return false;
                TaskInstanceProcess? taskProcess = car.CurrTaskInstanceProcess ??
                    (task.State == TaskInstance.Running ? task.ResolveRecoveryProcess() : null);
                endNode = GetTaskInstanceProcessTargetNode(taskProcess);
            }

            currNode = car.CurrNode;
            if (currNode is null || endNode is null || currNode == endNode)
                return false;

            // An existing route already ending at the target is preferred. Without filters, a
            // still-valid remaining route makes the lambda return false, so the method returns
            // null and the car keeps its route. An invalid one falls through to a full search.
            if (!force && TryGetReusableCarRouteIndex(car, endNode, out int currentNodeIndex))
            {
                if (!hasFilters)
                    return !IsRemainingRouteValidForPlanning(car, currentNodeIndex);
                // With filters, the remaining edges from the current node onward are offered as a
                // reuse candidate and checked by TryCreate. Skip uses the node index because edge
                // i leaves node i.
                reusable = car.CarEdges.Skip(currentNodeIndex).Select(static item => item.Edge).ToArray();
            }
            return true;
        }) || currNode is null || endNode is null)
        {
            return null;
        }

        // A reuse candidate that fails the filter or lock checks comes back with null Edges, and
        // the code then falls through to a fresh route search.
        if (reusable is not null && TryCreate(reusable, true) is { Edges: not null } reusedRoute)
            return reusedRoute;

        // A failed search still returns a plan, with null Edges. Applying it sets
        // SetCarEdgesWaiting instead of leaving a stale route silently in place.
        return core.TryGetRoute(car, currNode, endNode, out var edgeQueue) && edgeQueue is not null
            ? TryCreate([.. edgeQueue], false)
            : new PlannedCarRoute(currNode.Id, endNode.Id, null, topology, version, null, null, false, policy);

        // Without filters, each edge records whether it or its end node is locked for entry.
        // TryPrepareCarRouteNoLock compares these flags against live state and rejects the plan on
        // any difference.
        PlannedCarRoute TryCreate(Edge[] edges, bool reuse)
        {
            if (!hasFilters)
            {
                return new PlannedCarRoute(currNode.Id, endNode.Id, edges, topology, version, null, null, false, policy,
                    edges.Select(edge => car.IsLockedForEntry(edge) || car.IsLockedForEntry(edge.EndNode)).ToArray());
            }

            // 候选读锁覆盖输入、过滤器副本和锁定语义，避免规划后的锁定态被其他线程改写。
            var input = core.ReadLock(() => SnapshotHelper.CopyDecision(car, endNode, edges));
            // Filtered candidates are judged on the copied car and edges. A reused route is also
            // rejected when it contains a locked step not already in the memo. Any failing step
            // yields null Edges while keeping the copies.
            bool planEdges = input.Item3.All(edge => edge.EndNode is not null &&
                (!reuse || !MustReplanLockedStep(input.Item1, edge, edge.EndNode, waiting)) &&
                this.CanPlanStep(input.Item1, edge, edge.EndNode));
            return new PlannedCarRoute(currNode.Id, endNode.Id, planEdges ? edges : null, topology, version, input.Item1, input.Item3, reuse, policy,
                input.Item3.Select(edge => input.Item1.IsLockedForEntry(edge) || input.Item1.IsLockedForEntry(edge.EndNode)).ToArray());
        }
    }

    /// <summary>
    /// Points the car at endNode and rebuilds or reuses its route toward it. routeResult names the
    /// waiting reason when this returns false.
    /// </summary>
    private bool SetCarEndNoLock(Car car, Node endNode, out RouteResult routeResult, PlannedCarRoute? plannedRoute = null)
    {
        routeResult = RouteResult.Normal;
        if (plannedRoute.HasValue)
        {
            PlannedCarRoute current = plannedRoute.Value;
            (Delegate, Delegate, Delegate, Delegate, Delegate, Delegate) policy = current.Policy;
            (Delegate, Delegate, Delegate, Delegate, Delegate, Delegate) coreRoutePolicy = this.CarService.CoreService.RoutePolicy;
            // All six policy delegates must equal the current RoutePolicy. A plan made under a
            // different policy is refused as SetCarEdgesWaiting rather than applied.
            if (policy.Item1 != coreRoutePolicy.Item1 || policy.Item2 != coreRoutePolicy.Item2 || policy.Item3 != coreRoutePolicy.Item3 ||
                policy.Item4 != coreRoutePolicy.Item4 || policy.Item5 != coreRoutePolicy.Item5 || policy.Item6 != coreRoutePolicy.Item6)
            {
                routeResult = RouteResult.SetCarEdgesWaiting;
                return false;
            }
        }

        // EndNode is set before route preparation because SetCarEdges, MergePlannedCarEdges and
        // the reuse checks compare the plan and the existing route against car.EndNode.
        car.EndNode = endNode;
        car.EndNodeId = endNode.Id;

        // Already at the target, no new route is built. Traversed entries are retyped and the Next
        // pointers refreshed.
        if (car.CurrNode == car.EndNode)
        {
            RestoreTraversedRouteNoLock(car);
            SetCarNext(car);
            // Reassigned because SetCarNext copies EndNode from the last CarNode, which may be a
            // different node or null for an empty route.
            car.EndNode = endNode;
            car.EndNodeId = endNode.Id;
            return true;
        }

        if (!TryPrepareCarRouteNoLock(car, endNode, plannedRoute, out routeResult))
            return false;

        SetCarNext(car);
        return true;
    }

    /// <summary>
    /// Checks run in a fixed order before any route change. Lock flags recorded at planning time
    /// come first, then the filter copies. Then one of three paths follows: confirm a reused route,
    /// keep an unplanned but still-valid route, or rebuild edges and nodes. SetCarRoute then
    /// assigns types and reservations.
    /// </summary>
    private bool TryPrepareCarRouteNoLock(Car car, Node endNode, PlannedCarRoute? plannedRoute, out RouteResult routeResult)
    {
        routeResult = RouteResult.Normal;
        if (plannedRoute is { Edges: { } lockedEdges, Locked: { } lockedSnapshot })
        {
            for (int i = 0; i < lockedEdges.Length; i++)
            {
                // Example: planned with edge 3 unlocked, but edge 3 is now locked for entry. The
                // flags differ, so the plan is stale and the car waits for the next cycle.
                if (lockedSnapshot[i] != (car.IsLockedForEntry(lockedEdges[i]) || car.IsLockedForEntry(lockedEdges[i].EndNode)))
                {
                    routeResult = RouteResult.SetCarEdgesWaiting;
                    return false;
                }
            }
        }

        if (plannedRoute is { CheckedEdges: not null } checked_ && !this.MatchesPreparedRoute(car, checked_))
        {
            routeResult = RouteResult.SetCarEdgesWaiting;
            return false;
        }

        // A Reuse plan only needs the existing route to still be consistent and end at endNode.
        // CarEdges and CarNodes are left untouched.
        if (plannedRoute is { Reuse: true })
        {
            if (!TryGetReusableCarRouteIndex(car, endNode, out int reusableCurrentNodeIndex))
            {
                routeResult = RouteResult.SetCarEdgesWaiting;
                return false;
            }
        }
        else if (!plannedRoute.HasValue && TryGetReusableCarRouteIndex(car, endNode, out int currentNodeIndex))
        {
            if (!IsRemainingRouteValidForPlanning(car, currentNodeIndex))
            {
                routeResult = RouteResult.SetCarEdgesWaiting;
                return false;
            }
        }
        else
        {
            if (!SetCarEdges(car, plannedRoute))
            {
                routeResult = RouteResult.SetCarEdgesWaiting;
                return false;
            }

            // CarNodes are rebuilt only after CarEdges succeeded, because SetCarNodes derives
            // every node from the new edge list.
            if (!SetCarNodes(car))
            {
                routeResult = RouteResult.SetCarNodesWaiting;
                return false;
            }
        }

        if (SetCarRoute(car))
        {
            // Only freshly built routes refresh the locked-step memo. Reused routes keep the memo
            // that was valid when they were first applied.
            if (plannedRoute is { Reuse: false } planned)
                RememberLockedRoute(car, planned);
            return true;
        }

        routeResult = RouteResult.SetCarRouteWaiting;
        return false;
    }

    /// <summary>
    /// Confirms that a filter-checked plan still describes the live graph. Each planned edge and
    /// its end nodes must still be the instances registered in DataService and still be plannable.
    /// Every compared field must equal the copy taken at planning time: lock, occupancy, geometry,
    /// trajectory and extends. Any difference returns false, which surfaces as SetCarEdgesWaiting.
    /// </summary>
    private bool MatchesPreparedRoute(Car car, PlannedCarRoute route)
    {
        CoreService core = this.CarService.CoreService;
        // Positions and deviations are compared with exact equality, so any change to a node's
        // coordinates invalidates the plan.
        bool MatchesNode(Node? node, Node? copy) =>
            node is not null && copy is not null &&
            core.DataService.NodeById.TryGetValue(node.Id, out Node? latest) && ReferenceEquals(node, latest) &&
            CarStateHelper.CanPlan(node) && node.Id == copy.Id && node.IsEnable == copy.IsEnable &&
            node.IsLock == copy.IsLock && node.IsOccupy == copy.IsOccupy && node.OccupyCarId == copy.OccupyCarId &&
            node.NodePosition?.X == copy.NodePosition?.X && node.NodePosition?.Y == copy.NodePosition?.Y &&
            node.NodePosition?.Theta == copy.NodePosition?.Theta &&
            node.NodePosition?.MapId == copy.NodePosition?.MapId &&
            node.NodePosition?.AllowedDeviationXY == copy.NodePosition?.AllowedDeviationXY &&
            node.NodePosition?.AllowedDeviationTheta == copy.NodePosition?.AllowedDeviationTheta &&
            MatchesExtends(node.NodeExtends, copy.NodeExtends, e => (e.Key, e.Value));
        // The plan must still run from the car's current node to its end node, and the car's code,
        // type and dimensions must equal the copied car. The topology dictionary must be the very
        // same snapshot instance used for planning.
        if (!(route.Edges is { } planned && route.Input is { } input && route.CheckedEdges is { } current &&
            route.StartNodeId == car.CurrNode?.Id && route.EndNodeId == car.EndNode?.Id && car.Code == input.Code &&
            car.CarTypeId == input.CarTypeId && car.Length == input.Length && car.Width == input.Width && car.Height == input.Height &&
            ReferenceEquals(route.Topology, core.GetDataReadSnapshot().EdgeOutByNodeId)))
        {
            return false;
        }

        // planned[i] is paired with current[i], so the copied edges must be in the same order as
        // the planned edges and at least as many.
        for (int i = 0; i < planned.Length; i++)
        {
            Edge edge = planned[i], previous = current[i];
            if (!(core.DataService.EdgeById.TryGetValue(edge.Id, out Edge? latest) && ReferenceEquals(edge, latest) && CarStateHelper.CanPlan(edge) &&
                edge.StartNodeId == previous.StartNodeId && edge.EndNodeId == previous.EndNodeId &&
                edge.IsEnable == previous.IsEnable && edge.IsLock == previous.IsLock && edge.IsOccupy == previous.IsOccupy &&
                edge.OccupyCarId == previous.OccupyCarId && edge.Length == previous.Length &&
                edge.Width == previous.Width && edge.Orientation == previous.Orientation && MatchesTrajectory(edge.Trajectory, previous.Trajectory) &&
                MatchesExtends(edge.EdgeExtends, previous.EdgeExtends, e => (e.Key, e.Value)) &&
                MatchesNode(edge.StartNode, previous.StartNode) && MatchesNode(edge.EndNode, previous.EndNode)))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Two null trajectories match, and exactly one null does not. Otherwise id, degree, every knot
    /// value and every control point's X, Y and Weight must be exactly equal.
    /// </summary>
    private static bool MatchesTrajectory(Trajectory? current, Trajectory? previous)
    {
        if (current is null || previous is null)
            return current is null && previous is null;
        if (current.Id != previous.Id || current.Degree != previous.Degree ||
            !current.KnotVector.AsSpan().SequenceEqual(previous.KnotVector) ||
            current.ControlPoints.Count != previous.ControlPoints.Count)
        {
            return false;
        }

        for (int i = 0; i < current.ControlPoints.Count; i++)
        {
            ControlPoint c = current.ControlPoints[i], p = previous.ControlPoints[i];
            if (c.X != p.X || c.Y != p.Y || c.Weight != p.Weight)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Compares lists position by position through the key/value projection with ordinal string
    /// equality. The same pairs in a different order count as a mismatch.
    /// </summary>
    private static bool MatchesExtends<T>(IReadOnlyList<T> current, IReadOnlyList<T> previous, Func<T, (string Key, string Value)> value)
    {
        if (current.Count != previous.Count)
            return false;
        for (int i = 0; i < current.Count; i++)
        {
            (string Key, string Value) item = value(current[i]), expected = value(previous[i]);
            if (item.Key != expected.Key || item.Value != expected.Value)
                return false;
        }
        return true;
    }

    /// <summary>
    /// An existing route is reusable when it is non-empty, has one more node than edges, ends at
    /// endNode, contains the current node, and each edge i runs from node i to node i+1. Example:
    /// nodes A,B,C,D, edges AB,BC,CD, car at B gives index 1, with BC and CD still ahead.
    /// </summary>
    private static bool TryGetReusableCarRouteIndex(Car car, Node endNode, out int currentNodeIndex)
    {
        currentNodeIndex = -1;
        if (car.CurrNode is null || car.CarNodes.Count == 0 || car.CarEdges.Count == 0 ||
            car.CarNodes.Count != car.CarEdges.Count + 1 || car.CarNodes[^1].Node != endNode)
        {
            return false;
        }

        // The first occurrence is taken, so on a route that passes a node twice the index refers
        // to its earliest visit.
        currentNodeIndex = FindNodeIndex(car.CarNodes, car.CurrNode);
        if (currentNodeIndex < 0)
            return false;

        for (int edgeIndex = 0; edgeIndex < car.CarEdges.Count; edgeIndex++)
        {
            Edge? edge = car.CarEdges[edgeIndex].Edge;
            if (edge is null || car.CarNodes[edgeIndex].Node != edge.StartNode || car.CarNodes[edgeIndex + 1].Node != edge.EndNode)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Checks each step still ahead, meaning edge i and node i+1 from the current index on. A step
    /// fails if it is locked and not covered by the memo, or if the core's planning lookups no
    /// longer return the same edge, envelope and node.
    /// </summary>
    private bool IsRemainingRouteValidForPlanning(Car car, int currentNodeIndex)
    {
        LockedRoute? waiting = this.GetLockedRoute(car);
        for (int edgeIndex = currentNodeIndex; edgeIndex < car.CarEdges.Count; edgeIndex++)
        {
            Edge edge = car.CarEdges[edgeIndex].Edge;
            Node node = car.CarNodes[edgeIndex + 1].Node;
            if (edge is null || node is null)
                return false;
            if (MustReplanLockedStep(car, edge, node, waiting) || !this.CanPlanStep(car, edge, node))
                return false;
        }

        return true;
    }

    /// <summary>
    /// A locked step forces a replan unless the memo holds the exact triple of edge id, edge flag
    /// and node flag. Example: memo has (E5, true, false) but the end node is now locked too, so
    /// (E5, true, true) is absent and a replan is required. A null memo makes every locked step
    /// require one.
    /// </summary>
    private static bool MustReplanLockedStep(Car car, Edge edge, Node node, LockedRoute? waiting)
    {
        bool edgeLocked = car.IsLockedForEntry(edge);
        bool nodeLocked = car.IsLockedForEntry(node);
        return (edgeLocked || nodeLocked) &&
               waiting?.Steps.Contains((edge.Id, edgeLocked, nodeLocked)) != true;
    }

    /// <summary>
    /// Execution versions are typed object and compared with object ==, which is a reference
    /// comparison. The policy tuple is compared element-wise with delegate equality. The topology
    /// is held weakly, so a collected snapshot also invalidates the memo.
    /// </summary>
    private LockedRoute? GetLockedRoute(Car car)
    {
        if (this._lockedRoutes.TryGetValue(car, out LockedRoute? locked) &&
            locked.Version == car.RouteVersion && locked.Execution == this.CarService.CoreService.GetExecutionVersionNoLock(car) &&
            locked.Policy == this.CarService.CoreService.RoutePolicy &&
            locked.Topology.TryGetTarget(out object? topology) && ReferenceEquals(topology, this.CarService.CoreService.GetDataReadSnapshot().Static))
        {
            return locked;
        }

        return null;
    }

    /// <summary>
    /// Walks the route ahead of the current node after the new route was applied and records every
    /// step whose edge or end node is locked for entry. Later reuse checks then do not replan for
    /// exactly these locks.
    /// </summary>
    private void RememberLockedRoute(Car car, PlannedCarRoute route)
    {
        HashSet<(string Id, bool Edge, bool Node)>? steps = null;
        if (TryGetReusableCarRouteIndex(car, car.EndNode!, out int index))
        {
            for (int edgeIndex = index; edgeIndex < car.CarEdges.Count; edgeIndex++)
            {
                Edge edge = car.CarEdges[edgeIndex].Edge;
                bool edgeLocked = car.IsLockedForEntry(edge);
                bool nodeLocked = car.IsLockedForEntry(edge.EndNode);
                if (edgeLocked || nodeLocked)
                    (steps ??= []).Add((edge.Id, edgeLocked, nodeLocked));
            }
        }

        // The old entry is removed first because ConditionalWeakTable.Add throws when the key
        // already exists. When no step is locked, no entry is stored at all, and GetLockedRoute
        // then returns null.
        _ = this._lockedRoutes.Remove(car);
        if (steps is not null)
        {
            this._lockedRoutes.Add(car, new LockedRoute(
                car.RouteVersion, this.CarService.CoreService.GetExecutionVersionNoLock(car),
                new WeakReference<object>(this.CarService.CoreService.GetDataReadSnapshot().Static), steps, route.Policy));
        }
    }

    /// <summary>
    /// A step is plannable only if the edge and next node pass CanPlan and the core's next-edge,
    /// next-envelope and next-node lookups each hand back the very same object. A substituted
    /// result means the step must be replanned.
    /// </summary>
    private bool CanPlanStep(Car car, Edge edge, Node? nextNode)
    {
        CoreService core = this.CarService.CoreService;
        return CarStateHelper.CanPlan(edge) && CarStateHelper.CanPlan(nextNode) &&
               core.TryGetPlanNextEdge(car, edge, out Edge? plannedEdge) && plannedEdge == edge &&
               core.TryGetPlanNextEnvelope(car, edge, out Edge? plannedEnvelope) && plannedEnvelope == edge &&
               core.TryGetPlanNextNode(car, nextNode, out Node? plannedNode) && plannedNode == nextNode;
    }

    /// <summary>
    /// Returns the first position whose Node equals the given node, or -1 for null or when the node
    /// is not on the route.
    /// </summary>
    private static int FindNodeIndex(IReadOnlyList<CarNode> nodes, Node? node)
    {
        if (node is null)
            return -1;

        for (int i = 0; i < nodes.Count; i++)
        {
            if (nodes[i].Node == node)
                return i;
        }

        return -1;
    }

    /// <summary>
    /// Used when the car is on its end node: the current node and current edge become Curr and
    /// every other entry becomes Prev. clearNext additionally drops the Next pointers. The route
    /// signature is refreshed after the retyping.
    /// </summary>
    internal static void RestoreTraversedRouteNoLock(Car car, bool clearNext = false)
    {
        SyncTraversedRouteTypesNoLock(car);
        if (clearNext)
        {
            car.NextNode = null;
            car.NextNodeId = null;
            car.NextEdge = null;
            car.NextEdgeId = null;
        }

        car.RefreshRouteSignature();
    }

    /// <summary>
    /// Every non-current entry becomes Prev, including entries not yet reached, because the car is
    /// treated as having finished the route.
    /// </summary>
    private static void SyncTraversedRouteTypesNoLock(Car car)
    {
        List<CarNode> carNodes = car.CarNodes;
        for (int i = 0; i < carNodes.Count; i++)
        {
            CarNode carNode = carNodes[i];
            carNode.Type = carNode.Node == car.CurrNode ? CarNode.Curr : CarNode.Prev;
        }

        List<CarEdge> carEdges = car.CarEdges;
        for (int i = 0; i < carEdges.Count; i++)
        {
            CarEdge carEdge = carEdges[i];
            carEdge.Type = carEdge.Edge == car.CurrEdge ? CarEdge.Curr : CarEdge.Prev;
        }
    }

    /// <summary>
    /// Start and end come from the first and last entries. Next is the second entry typed Curr or
    /// Next. Example: node types Prev, Curr, Curr, Next give NextNode = the third node, the second
    /// Curr. With only one such entry, NextNode is null.
    /// </summary>
    private static void SetCarNext(Car car)
    {
        List<CarNode> carNodes = car.CarNodes;
        List<CarEdge> carEdges = car.CarEdges;
        SetCarNodeRange(car, carNodes);
        SetCarEdgeRange(car, carEdges);
        car.NextNode = GetNextNode(carNodes);
        car.NextNodeId = car.NextNode?.Id;
        car.NextEdge = GetNextEdge(carEdges);
        car.NextEdgeId = car.NextEdge?.Id;
    }

    /// <summary>
    /// An empty list clears both ends, which is why callers that need EndNode kept must reassign it
    /// afterwards.
    /// </summary>
    private static void SetCarNodeRange(Car car, IReadOnlyList<CarNode> carNodes)
    {
        Node? startNode = carNodes.Count == 0 ? null : carNodes[0].Node;
        Node? endNode = carNodes.Count == 0 ? null : carNodes[^1].Node;
        car.StartNode = startNode;
        car.StartNodeId = startNode?.Id;
        car.EndNode = endNode;
        car.EndNodeId = endNode?.Id;
    }

    private static void SetCarEdgeRange(Car car, IReadOnlyList<CarEdge> carEdges)
    {
        Edge? startEdge = carEdges.Count == 0 ? null : carEdges[0].Edge;
        Edge? endEdge = carEdges.Count == 0 ? null : carEdges[^1].Edge;
        car.StartEdge = startEdge;
        car.StartEdgeId = startEdge?.Id;
        car.EndEdge = endEdge;
        car.EndEdgeId = endEdge?.Id;
    }

    private static Node? GetNextNode(List<CarNode> nodes) =>
        GetSecondCurrOrNext(nodes, CarNode.Curr, CarNode.Next, node => node.Type, node => node.Node);

    private static Edge? GetNextEdge(List<CarEdge> edges) =>
        GetSecondCurrOrNext(edges, CarEdge.Curr, CarEdge.Next, edge => edge.Type, edge => edge.Edge);

    /// <summary>
    /// Skips entries of other types and counts the Curr/Next ones, returning the value of the one
    /// with count 1. The first such entry is normally the car's current position, so the second is
    /// the next step.
    /// </summary>
    private static TValue? GetSecondCurrOrNext<TItem, TValue>(
        List<TItem> items,
        string currentType,
        string nextType,
        Func<TItem, string> typeSelector,
        Func<TItem, TValue?> valueSelector)
        where TValue : class
    {
        int targetIndex = 0;
        for (int i = 0; i < items.Count; i++)
        {
            string type = typeSelector(items[i]);
            if (type != currentType && type != nextType)
                continue;

            if (targetIndex == 1)
                return valueSelector(items[i]);

            targetIndex++;
        }

        return null;
    }

    /// <summary>
    /// Runs a mutation under the core's car write lock. Nothing happens if the car is disabled,
    /// replaced in DataService, or the plan's execution version is no longer the current one by
    /// reference. Publish state is captured before and published after the mutation, whatever it
    /// returns. If the mutation throws, the publish call is not reached.
    /// </summary>
    private bool ExecuteCarFlowWrite(Car car, Func<Car, bool> mutation, PlannedCarRoute? route = null)
    {
        CoreService core = this.CarService.CoreService;
        return core.ExecuteCarWrite(car, () =>
        {
            DataService dataService = core.DataService;
            if (!car.IsEnable || !dataService.IsCurrentCarNoLock(car) ||
                route.HasValue && route.Value.Version != core.GetExecutionVersionNoLock(car))
            {
                return false;
            }

            CoreService.CarExecutionPublishState stateSnapshot =
                dataService.CaptureCarExecutionPublishStateNoLock(car);
            bool result = mutation(car);
            dataService.PublishCarExecutionStateChangeNoLock(car, stateSnapshot);
            return result;
        });
    }

    private bool SetCarEdges(Car car, PlannedCarRoute? plannedRoute = null)
    {
        // A plan is applied only if it starts at the car's current node, ends at its end node, was
        // built on the current topology snapshot instance and has edges.
        if (car.CurrNode is null || car.EndNode is null || plannedRoute is not { } route ||
            route.StartNodeId != car.CurrNode.Id || route.EndNodeId != car.EndNode.Id ||
            !ReferenceEquals(route.Topology, this.CarService.CoreService.GetDataReadSnapshot().EdgeOutByNodeId) || route.Edges is not { } plannedEdges)
        {
            return false;
        }

        Node? expectedStartNode = car.CurrNode;
        // The edges must form an unbroken chain from the current node to the end node. Example:
        // current node A, edges AB then BC, EndNode C. Plans without filter copies are re-checked
        // with CanPlanStep here; filtered plans were already matched by MatchesPreparedRoute.
        foreach (Edge edge in plannedEdges)
        {
            if (edge.StartNode != expectedStartNode || edge.EndNode is null ||
                route.CheckedEdges is null && !CanPlanStep(car, edge, edge.EndNode))
            {
                return false;
            }
            expectedStartNode = edge.EndNode;
        }

        if (expectedStartNode != car.EndNode)
            return false;

        // MergePlannedCarEdges reads the old CarEdges, so the assignment must stay after it.
        car.CarEdges = MergePlannedCarEdges(car, plannedEdges);
        return true;
    }

    /// <summary>
    /// When the car is part way along an existing route to the same end node, the edges before the
    /// current node are kept and the plan is appended. Example: old route AB,BC,CD with the car at
    /// C (index 2): AB and BC are copied with their Process and Type, then the planned edges follow
    /// with SortNumber 2, 3 and so on.
    /// </summary>
    private static List<CarEdge> MergePlannedCarEdges(
        Car car,
        IReadOnlyList<Edge> plannedEdges)
    {
        if (!TryGetReusableCarRouteIndex(car, car.EndNode!, out int currentTraversalCount) || currentTraversalCount <= 0)
            return CreateCarEdges(car, plannedEdges);

        List<CarEdge> carEdges = new(currentTraversalCount + plannedEdges.Count);
        for (int i = 0; i < currentTraversalCount; i++)
        {
            CarEdge carEdge = car.CarEdges[i];
            // Kept edges are recreated as new CarEdge objects rather than reused, preserving their
            // Process and Type but renumbering SortNumber from 0.
            carEdges.Add(CreateCarEdge(car, carEdge.Edge, carEdge.Process, i, carEdge.Type));
        }

        for (int i = 0; i < plannedEdges.Count; i++)
        {
            Edge edge = plannedEdges[i];
            int sortNumber = currentTraversalCount + i;
            carEdges.Add(CreateCarEdge(car, edge, ResolvePlannedProcess(car, sortNumber), sortNumber));
        }

        return carEdges;
    }

    /// <summary>
    /// Positions inside the old route inherit its Process. The first position just past it gets the
    /// last old Process plus 1, and any later position gets 0. Example: old Process values 0..3
    /// give position 4 the value 4 and position 5 the value 0.
    /// </summary>
    private static double ResolvePlannedProcess(Car car, int edgeIndex)
    {
        if (edgeIndex >= 0 && edgeIndex < car.CarEdges.Count)
            return car.CarEdges[edgeIndex].Process;
        if (edgeIndex > 0 && edgeIndex - 1 < car.CarEdges.Count)
            return car.CarEdges[edgeIndex - 1].Process + 1;
        return 0;
    }

    /// <summary>
    /// A fresh route numbers Process and SortNumber by position, starting at 0.
    /// </summary>
    private static List<CarEdge> CreateCarEdges(Car car, IReadOnlyList<Edge> edges)
    {
        List<CarEdge> carEdges = new(edges.Count);
        for (int i = 0; i < edges.Count; i++)
            carEdges.Add(CreateCarEdge(car, edges[i], i, i));
        return carEdges;
    }

    /// <summary>
    /// Type stays null unless passed in. SetCarRoute assigns the real types after CarNodes exist.
    /// </summary>
    private static CarEdge CreateCarEdge(Car car, Edge edge, double process, double sortNumber, string? type = null) => new()
    {
        Car = car,
        CarId = car.Id,
        CarCode = car.Code,
        Edge = edge,
        EdgeId = edge.Id,
        EdgeCode = edge.Code,
        Type = type,
        Process = process,
        SortNumber = sortNumber
    };

    /// <summary>
    /// Nodes are derived from edges: the start node of every edge plus the end node of the last
    /// one, so the count is always edges plus one. Each node takes its edge's Type, and nodes
    /// occupied by this car are forced to Curr. An empty edge list fails as SetCarNodesWaiting.
    /// </summary>
    private static bool SetCarNodes(Car car)
    {
        if (car.CarEdges.Count == 0)
            return false;

        List<CarEdge> carEdges = car.CarEdges;
        List<CarNode> carNodes = new(carEdges.Count + 1);
        for (int i = 0; i < carEdges.Count; i++)
        {
            CarEdge carEdge = carEdges[i];
            carNodes.Add(CreateCarNode(car, carEdge.Edge.StartNode, carEdge.Type, i));
        }

        CarEdge lastEdge = carEdges[^1];
        carNodes.Add(CreateCarNode(car, lastEdge.Edge.EndNode, lastEdge.Type, carEdges.Count));
        car.CarNodes = carNodes;
        car.RefreshRouteSignature();
        return true;
    }

    private static CarNode CreateCarNode(Car car, Node node, string type, double process) => new()
    {
        Car = car,
        CarId = car.Id,
        CarCode = car.Code,
        Node = node,
        NodeId = node.Id,
        NodeCode = node.Code,
        Type = CarStateHelper.IsOccupiedBy(node, car) ? CarNode.Curr : type,
        Process = process,
        SortNumber = process
    };

    /// <summary>
    /// Assigns Prev before the current node and Curr to it. Ahead of it, nodes and edges are
    /// entered alternately until the core's LockCount entries are held or one entry fails;
    /// everything after is Next. If the current node is not on the route, every entry becomes Next
    /// and nothing is entered.
    /// </summary>
    private bool SetCarRoute(Car car)
    {
        car.WaitReason = null;

        int nodeCount = car.CarNodes.Count;
        int edgeCount = car.CarEdges.Count;
        if (nodeCount == 0 || edgeCount == 0 || nodeCount != edgeCount + 1)
            return false;

        int currentNodeIndex = FindNodeIndex(car.CarNodes, car.CurrNode);
        CoreService core = this.CarService.CoreService;
        int remainingLockCount = core.LockCount;
        int nextTraversalCount = 0;
        bool stopUpcoming = false;

        // Example with LockCount 3 and the car at index 0: node0 Curr; edge0, node1 and edge1 are
        // entered, reaching count 3. node2 fails the count check and becomes Next, which sets
        // stopUpcoming, so edge2 and all later entries are Next as well.
        for (int routePosition = 0; routePosition < nodeCount; routePosition++)
        {
            CarNode carNode = car.CarNodes[routePosition];
            if (currentNodeIndex < 0)
                carNode.Type = CarNode.Next;
            else if (routePosition < currentNodeIndex)
                carNode.Type = CarNode.Prev;
            else if (routePosition == currentNodeIndex)
                carNode.Type = CarNode.Curr;
            else if (!stopUpcoming && remainingLockCount > nextTraversalCount &&
                     core.TryEnterNode(car, carNode.Node, out _, out _))
            {
                carNode.Type = CarNode.Curr;
                nextTraversalCount++;
            }
            else
            {
                carNode.Type = CarNode.Next;
                stopUpcoming = true;
            }

            if (routePosition < edgeCount)
            {
                CarEdge carEdge = car.CarEdges[routePosition];
                if (currentNodeIndex < 0)
                    carEdge.Type = CarEdge.Next;
                else if (routePosition < currentNodeIndex)
                    carEdge.Type = CarEdge.Prev;
                else if (stopUpcoming || carNode.Type != CarNode.Curr ||
                         remainingLockCount <= nextTraversalCount ||
                         !core.TryEnterEdge(car, carEdge.Edge, out _))
                {
                    carEdge.Type = CarEdge.Next;
                    if (carNode.Type == CarNode.Curr &&
                        remainingLockCount > nextTraversalCount)
                    {
                        stopUpcoming = true;
                    }
                }
                else
                {
                    carEdge.Type = CarEdge.Curr;
                    nextTraversalCount++;
                }
            }
        }

        // Partial reservation is not a failure: once the route shape is valid this returns true,
        // and the Next entries are retried on a later cycle.
        car.RefreshRouteSignature();
        return true;
    }

    /// <summary>
    /// Without a task, the route collapses to the current position. A null handler result, meaning
    /// Running or an unrecognised non-stop state, lets the task's children advance it. A task that
    /// turned Faulting during this pass is finalized unless the handler already saw Faulting. The
    /// handler returns only false or null, so this is true only for that null case.
    /// </summary>
    private bool SetTaskInstanceNoLock(Car car)
    {
        TaskInstance? taskInstance = car.CurrTaskInstance;

        if (taskInstance is null)
            return ResetCarRouteState(car);

        var result = this.TryHandleTaskInstanceLifecycleState(car, ref taskInstance, out bool faultAttempted);
        if (!result.HasValue)
            _ = taskInstance.TryAdvanceByChildren();
        if (!faultAttempted)
            this.TryFinalizeFaultingTaskNoLock(car, ref taskInstance);
        return result is null or true;
    }

    /// <summary>
    /// Process steps are refused while the task is child-blocked or still Distributed/Resumed. A
    /// missing process collapses the route. A handled lifecycle state propagates a process fault to
    /// the task and finalizes a newly Faulting process. Only a Running or unrecognised non-stop
    /// process gets its route aligned, and it advances when the car stands on its target.
    /// </summary>
    private bool SetTaskInstanceProcessNoLock(Car car, PlannedCarRoute? plannedRoute)
    {
        TaskInstance? taskInstance = car.CurrTaskInstance;
        if (taskInstance is null)
            return ResetCarRouteState(car);

        // 父任务阻塞时必须整棵父流等待，既不能推进前置进程，也不能误触运行重试。
        if (taskInstance.IsChildFlowBlocked() || taskInstance.State is TaskInstance.Distributed or TaskInstance.Resumed)
            return false;

        TaskInstanceProcess? taskInstanceProcess = this.ResolveCurrentTaskProcess(car, taskInstance);
        if (taskInstanceProcess is null)
            return ResetCarRouteState(car);

        // 进程自身取消/故障必须由该进程的生命周期处理，不能被上级任务停止抢先认定为等待。
        if (IsStopping(taskInstance) && !taskInstanceProcess.IsRecoveryTerminalTransitionState())
            return false;

        // As with tasks, this handler returns only false or null. A value here means the state was
        // handled or vetoed, and route alignment is skipped.
        var result = this.TryHandleTaskInstanceProcessLifecycleState(car, ref taskInstanceProcess, out bool faultAttempted);
        if (result.HasValue)
        {
            bool processResult = result.Value;
            _ = TryAdvanceTaskFaultByProcess(taskInstance, taskInstanceProcess);
            if (!faultAttempted)
                this.TryFinalizeFaultingTaskProcessNoLock(car, ref taskInstanceProcess);
            return processResult;
        }

        // A failed alignment still propagates a Faulting or Faulted process into the task and
        // finalizes the process. This lets a fault complete even while the route is waiting.
        if (!this.TryAlignTaskProcessRouteNoLock(car, taskInstanceProcess, plannedRoute))
        {
            _ = TryAdvanceTaskFaultByProcess(taskInstance, taskInstanceProcess);
            this.TryFinalizeFaultingTaskProcessNoLock(car, ref taskInstanceProcess);
            return false;
        }

        return TryAdvanceTaskProcessAtTarget(taskInstanceProcess, car);

    }

    /// <summary>
    /// An action is only driven for a non-blocked task whose process is Running, Completing,
    /// Canceling or Faulting. Without an action, the process advances by its children. With one,
    /// the lifecycle handler runs, and afterwards fault states are pushed up through process and
    /// task.
    /// </summary>
    private bool SetTaskInstanceActionNoLock(Car car)
    {
        TaskInstance? taskInstance = car.CurrTaskInstance;
        if (taskInstance is null || taskInstance.IsChildFlowBlocked() || taskInstance.State is TaskInstance.Distributed or TaskInstance.Resumed)
            return false;

        TaskInstanceProcess? taskProcess = this.ResolveCurrentTaskProcess(car, taskInstance);
        if (taskProcess is not { State: TaskInstanceProcess.Running or TaskInstanceProcess.Completing or TaskInstanceProcess.Canceling or TaskInstanceProcess.Faulting })
            return false;

        TaskInstanceAction? taskAction = this.ResolveCurrentTaskAction(car, taskProcess);
        if (taskAction is null)
            return AdvanceTaskProcessWithoutActionNoLock(car, taskProcess);

        // 动作必须受限于自身及父进程/任务的生命周期边界。
        if ((IsStopping(taskInstance) || IsStopping(taskProcess)) &&
            !taskAction.IsRecoveryTerminalTransitionState())
        {
            return false;
        }

        var result = this.TryHandleTaskInstanceActionLifecycleState(car, ref taskAction);
        if (result.HasValue)
        {
            return FinalizeTaskActionLifecycleStateNoLock(car, taskAction, result.Value);
        }

        // A Running or unrecognised action lets the process advance by its children, with
        // completion allowed only when the car stands on the process target. The result is true if
        // that advanced or the action is not yet stopped.
        bool advanced = TryAdvanceTaskProcessByChildren(taskAction.TaskInstanceProcess, car);
        return FinalizeTaskActionLifecycleStateNoLock(car, taskAction, advanced || !taskAction.State.IsTaskInstanceActionStopState(), false);
    }

    /// <summary>
    /// Always returns false so callers can both collapse the route and report that nothing advanced
    /// in one statement.
    /// </summary>
    private static bool ResetCarRouteState(Car car)
    {
        car.CollapseRouteToCurrent();
        return false;
    }

    /// <summary>
    /// Canceling and Faulting count as stopping, alongside every state the stop-state extension
    /// reports.
    /// </summary>
    private static bool IsStopping(TaskInstance taskInstance)
    {
        return (taskInstance.State is TaskInstance.Canceling or TaskInstance.Faulting) || taskInstance.State.IsTaskInstanceStopState();
    }

    private static bool IsStopping(TaskInstanceProcess process)
    {
        return (process.State is TaskInstanceProcess.Canceling or TaskInstanceProcess.Faulting) || process.State.IsTaskInstanceProcessStopState();
    }

    /// <summary>
    /// The target is the process's node, else the end node of its edge, else null.
    /// </summary>
    private static Node? GetTaskInstanceProcessTargetNode(TaskInstanceProcess? taskInstanceProcess)
    {
        Node? targetNode = taskInstanceProcess?.Node;
        if (targetNode is null)
        {
            Edge? edge = taskInstanceProcess?.Edge;
            if (edge is null)
                return null;

            targetNode = edge.EndNode;
        }
        return targetNode;
    }

    /// <summary>
    /// Any failure writes the RouteResult name into the process and task remarks. Success removes
    /// only route-waiting remarks.
    /// </summary>
    private bool TryAlignTaskProcessRouteNoLock(Car car, TaskInstanceProcess taskInstanceProcess, PlannedCarRoute? plannedRoute)
    {
        Node? targetNode = GetTaskInstanceProcessTargetNode(taskInstanceProcess);
        if (targetNode is null)
            return this.MarkRouteWaitingNoLock(taskInstanceProcess, RouteResult.SetCarEndWaiting);

        if (SetCarEndNoLock(car, targetNode, out RouteResult routeResult, plannedRoute))
        {
            this.ClearRouteWaitingNoLock(taskInstanceProcess);
            return true;
        }

        return this.MarkRouteWaitingNoLock(taskInstanceProcess, routeResult);
    }

    /// <summary>
    /// Writes the RouteResult name to both process and task. It always returns false, so callers
    /// can return its result directly. Index sync runs only when either remark actually changed.
    /// </summary>
    private bool MarkRouteWaitingNoLock(TaskInstanceProcess taskInstanceProcess, RouteResult routeResult)
    {
        string? remark = Enum.GetName(routeResult);
        bool changed = !string.Equals(taskInstanceProcess.Remark, remark, StringComparison.Ordinal);
        taskInstanceProcess.Remark = remark;

        TaskInstance? taskInstance = taskInstanceProcess.TaskInstance;
        if (taskInstance is not null)
        {
            changed |= !string.Equals(taskInstance.Remark, remark, StringComparison.Ordinal);
            taskInstance.Remark = remark;
            this.SyncRouteWaitingNoLock(taskInstance, changed);
        }

        return false;
    }

    /// <summary>
    /// Only the four route-waiting names are cleared. Any other remark, such as fault text, is
    /// kept.
    /// </summary>
    private void ClearRouteWaitingNoLock(TaskInstanceProcess taskInstanceProcess)
    {
        bool changed = false;
        if (IsRouteWaitingRemark(taskInstanceProcess.Remark))
        {
            taskInstanceProcess.Remark = null;
            changed = true;
        }

        TaskInstance? taskInstance = taskInstanceProcess.TaskInstance;
        if (taskInstance is null)
            return;

        if (IsRouteWaitingRemark(taskInstance.Remark))
        {
            taskInstance.Remark = null;
            changed = true;
        }

        this.SyncRouteWaitingNoLock(taskInstance, changed);
    }

    /// <summary>
    /// Unchanged remarks skip the touch and reindex, so a car waiting on the same reason each cycle
    /// does not mark runtime state as changed every time.
    /// </summary>
    private void SyncRouteWaitingNoLock(TaskInstance taskInstance, bool changed)
    {
        if (!changed)
            return;

        taskInstance.Touch(Clock.Now);
        this.CarService.CoreService.DataService.SyncTaskInstanceIndexesNoLock(taskInstance);
        this.CarService.CoreService.DataService.MarkTaskRuntimeStateChangedNoLock();
    }

    /// <summary>
    /// These names match what MarkRouteWaitingNoLock writes via Enum.GetName, so every waiting
    /// remark it writes is recognised here.
    /// </summary>
    private static bool IsRouteWaitingRemark(string? remark) =>
        remark is nameof(RouteResult.SetCarEndWaiting)
            or nameof(RouteResult.SetCarEdgesWaiting)
            or nameof(RouteResult.SetCarNodesWaiting)
            or nameof(RouteResult.SetCarRouteWaiting);

    /// <summary>
    /// Only when the car stands on its route's end node and the process has not stopped. The return
    /// is true even if the children did not advance.
    /// </summary>
    private static bool TryAdvanceTaskProcessAtTarget(TaskInstanceProcess taskInstanceProcess, Car car)
    {
        if (car.CurrNode != car.EndNode || taskInstanceProcess.State.IsTaskInstanceProcessStopState())
            return false;

        _ = taskInstanceProcess.TryAdvanceByChildren(allowComplete: true);
        return true;
    }

    /// <summary>
    /// Completion through children is allowed only when the car stands on the process's own target
    /// node.
    /// </summary>
    private static bool TryAdvanceTaskProcessByChildren(TaskInstanceProcess? process, Car car)
    {
        return process is not null && process.TryAdvanceByChildren(allowComplete: IsTaskProcessAtTarget(process, car));
    }

    /// <summary>
    /// With no action, only the process's fault is finalized. The task fault step is skipped by
    /// passing false.
    /// </summary>
    private bool AdvanceTaskProcessWithoutActionNoLock(Car car, TaskInstanceProcess taskInstanceProcess)
    {
        bool advanced = TryAdvanceTaskProcessByChildren(taskInstanceProcess, car);
        this.FinalizeTaskProcessFaultHierarchyNoLock(car, taskInstanceProcess, false);
        return advanced;
    }

    /// <summary>
    /// Falls back to the task's recovery process when the task is Running or in a recovery terminal
    /// transition. The found process is stored on the car, so later calls take the fast path.
    /// </summary>
    private TaskInstanceProcess? ResolveCurrentTaskProcess(Car car, TaskInstance taskInstance)
    {
        if (car.CurrTaskInstanceProcess is { } currentProcess)
            return currentProcess;
        if (taskInstance.State != TaskInstance.Running && !taskInstance.IsRecoveryTerminalTransitionState())
            return null;

        TaskInstanceProcess? recoveryProcess = taskInstance.ResolveRecoveryProcess();
        if (recoveryProcess is null)
            return null;

        car.CurrTaskInstanceProcess = recoveryProcess;
        return recoveryProcess;
    }

    /// <summary>
    /// Falls back to the first action in list order that is Released or in an execute state, and
    /// stores it on the car.
    /// </summary>
    private TaskInstanceAction? ResolveCurrentTaskAction(Car car, TaskInstanceProcess taskInstanceProcess)
    {
        TaskInstanceAction? taskInstanceAction = car.CurrTaskInstanceAction;
        if (taskInstanceAction is not null || taskInstanceProcess is null)
            return taskInstanceAction;

        List<TaskInstanceAction> actions = taskInstanceProcess.TaskInstanceActions;
        for (int i = 0; i < actions.Count; i++)
        {
            if (actions[i].State == TaskInstanceAction.Released || actions[i].State.IsTaskInstanceActionExecuteState())
            {
                taskInstanceAction = actions[i];
                break;
            }
        }

        if (taskInstanceAction is not null)
            car.CurrTaskInstanceAction = taskInstanceAction;
        return taskInstanceAction;
    }

    /// <summary>
    /// A process fault is pushed up only when the process is Faulting or Faulted. The task then
    /// re-evaluates its state from its children.
    /// </summary>
    private static bool TryAdvanceTaskFaultByProcess(TaskInstance taskInstance, TaskInstanceProcess taskInstanceProcess)
    {
        return taskInstance is not null &&
               taskInstanceProcess is not null &&
               taskInstanceProcess.State is TaskInstanceProcess.Faulting or TaskInstanceProcess.Faulted &&
               taskInstance.TryAdvanceByChildren();
    }

    /// <summary>
    /// An action fault makes its process re-evaluate from its children, with completion allowed.
    /// </summary>
    private static bool TryAdvanceTaskProcessFaultByAction(TaskInstanceAction taskInstanceAction)
    {
        TaskInstanceProcess? taskInstanceProcess = taskInstanceAction?.TaskInstanceProcess;
        return taskInstanceProcess is not null &&
               taskInstanceAction!.State is TaskInstanceAction.Faulting or TaskInstanceAction.Faulted &&
               taskInstanceProcess.TryAdvanceByChildren(allowComplete: true);
    }

    /// <summary>
    /// Optionally pushes an action fault into the process. It always finalizes a Faulting process
    /// and then a Faulting task, so one pass can settle the whole fault chain.
    /// </summary>
    private bool FinalizeTaskActionLifecycleStateNoLock(
        Car car,
        TaskInstanceAction taskInstanceAction,
        bool result,
        bool shouldAdvanceFaultedProcess = true)
    {
        if (shouldAdvanceFaultedProcess)
            _ = TryAdvanceTaskProcessFaultByAction(taskInstanceAction);

        this.FinalizeTaskProcessFaultHierarchyNoLock(car, taskInstanceAction.TaskInstanceProcess, true);
        return result;
    }

    /// <summary>
    /// Finalizes a Faulting process. When asked, it then advances and finalizes the task, but only
    /// if the process is Faulting or Faulted and the task actually advanced.
    /// </summary>
    private void FinalizeTaskProcessFaultHierarchyNoLock(
        Car car,
        TaskInstanceProcess? taskInstanceProcess,
        bool shouldAdvanceTaskFault)
    {
        if (taskInstanceProcess is null)
            return;

        this.TryFinalizeFaultingTaskProcessNoLock(car, ref taskInstanceProcess);
        if (!shouldAdvanceTaskFault)
            return;

        TaskInstance? taskInstance = taskInstanceProcess.TaskInstance;
        if (TryAdvanceTaskFaultByProcess(taskInstance, taskInstanceProcess) && taskInstance is not null)
            this.TryFinalizeFaultingTaskNoLock(car, ref taskInstance);
    }
    private static bool IsTaskProcessAtTarget(TaskInstanceProcess taskInstanceProcess, Car car)
    {
        Node? targetNode = GetTaskInstanceProcessTargetNode(taskInstanceProcess);
        return targetNode is not null && car.CurrNode == targetNode;
    }

    /// <summary>
    /// Re-runs the lifecycle handler only for a Faulting task, so a fault reached in this pass is
    /// finalized in the same pass.
    /// </summary>
    private void TryFinalizeFaultingTaskNoLock(Car car, ref TaskInstance taskInstance)
    {
        if (taskInstance.State == TaskInstance.Faulting)
        {
            _ = this.TryHandleTaskInstanceLifecycleState(car, ref taskInstance, out _);
        }
    }

    /// <summary>
    /// Same as for tasks: re-runs the process handler only for a Faulting process.
    /// </summary>
    private void TryFinalizeFaultingTaskProcessNoLock(Car car, ref TaskInstanceProcess taskInstanceProcess)
    {
        if (taskInstanceProcess.State == TaskInstanceProcess.Faulting)
        {
            _ = this.TryHandleTaskInstanceProcessLifecycleState(car, ref taskInstanceProcess, out _);
        }
    }

    /// <summary>
    /// Every core hook returns a nullable decision. Any non-null value vetoes the transition and
    /// the handler returns false; null lets it proceed. faultAttempted reports whether Faulting was
    /// seen before or after the execute hook, which can change the task through ref. Only a Running
    /// task passing its hook, or an unrecognised non-stop state, returns null.
    /// </summary>
    private bool? TryHandleTaskInstanceLifecycleState(Car car, ref TaskInstance task, out bool faultAttempted)
    {
        CoreService core = this.CarService.CoreService;
        DateTime now = Clock.Now;
        faultAttempted = task.State == TaskInstance.Faulting;
        if (task.State is TaskInstance.Running or TaskInstance.Resumed)
            task.TryMarkChildrenResuming();
        // 四个执行态在分发前先行判断动作是否仍可继续，避免动作已有其他状态时重复回调。
        if (task.State.IsTaskInstanceExecuteState())
        {
            // The execute hook runs before the per-state hook, and a decision here stops the
            // per-state hook from firing at all.
            bool? executeDecision = core.OnTryTaskInstanceExecute(car, ref task);
            if (executeDecision.HasValue)
                return false;
        }

        faultAttempted = faultAttempted || task.State == TaskInstance.Faulting;
        switch (task.State)
        {
            case TaskInstance.Distributed:
            {
                bool? distributionDecision = core.OnTryTaskInstanceDistributed(car, ref task);
                if (distributionDecision.HasValue)
                    return false;

                // Start time and interrupt are settled before the Running transition, so the task
                // is never Running without a start time.
                task.EnsureStarted(now);
                task.ClearInterrupt();
                task.TransitionTo(TaskInstance.Running);
                break;
            }

            case TaskInstance.Running:
            {
                bool? runningDecision = core.OnTryTaskInstanceRunning(car, ref task);
                if (runningDecision.HasValue)
                    return false;

                task.ClearInterrupt();
                task.EnsureStarted(now);
                return null;
            }

            case TaskInstance.Pausing:
            {
                bool? pausingDecision = core.OnTryTaskInstancePausing(car, ref task);
                if (pausingDecision.HasValue)
                    return false;

                task.MarkChildrenPausing();
                task.TransitionTo(TaskInstance.Paused);
                task.MarkChildrenPaused();
                break;
            }

            // The paused hook's decision is ignored. The task stays Paused either way, and the
            // handler returns false.
            case TaskInstance.Paused:
                _ = core.OnTryTaskInstancePaused(car, ref task);
                break;

            case TaskInstance.Resuming:
            {
                bool? resumingDecision = core.OnTryTaskInstanceResuming(car, ref task);
                if (resumingDecision.HasValue)
                    return false;

                task.TryMarkChildrenResuming();
                task.TransitionTo(TaskInstance.Resumed);
                task.MarkChildrenResumed();
                break;
            }

            case TaskInstance.Resumed:
                // A task resumed without ever starting first goes through the distributed hook and
                // records its start time, then the resumed hook.
                if (task.StartTime is null)
                {
                    bool? startedDecision = core.OnTryTaskInstanceDistributed(car, ref task);
                    if (startedDecision.HasValue)
                        return false;

                    task.EnsureStarted(now);
                }

                bool? resumedDecision = core.OnTryTaskInstanceResumed(car, ref task);
                if (resumedDecision.HasValue)
                    return false;

                task.ClearInterrupt();
                task.TransitionTo(TaskInstance.Running);
                break;

            case TaskInstance.Completing:
            {
                bool? completingDecision = core.OnTryTaskInstanceCompleting(car, ref task);
                if (completingDecision.HasValue)
                    return false;

                // 完成态每次都重新查询子进程；仍有停止中的子对象时继续等待事件，进入终态后再发布完成事实。
                _ = task.TryAdvanceByChildren();
                if (task.State != TaskInstance.Completing || task.TaskInstanceProcesses.Exists(process => !process.State.IsTaskInstanceProcessStopState()) ||
                    core.OnTryTaskInstanceCompleted(car, ref task) is not null || core.OnTryTaskInstanceStop(car, ref task) is not null)
                {
                    return false;
                }

                task.FinalizeCompleted(now);
                break;
            }

            case TaskInstance.Canceling:
                // All three hooks must return null, in order, before the whole tree is finalized
                // as canceled. Any veto leaves the task Canceling for a later pass.
                if (core.OnTryTaskInstanceCanceling(car, ref task) is null &&
                    core.OnTryTaskInstanceCanceled(car, ref task) is null &&
                    core.OnTryTaskInstanceStop(car, ref task) is null)
                {
                    task.FinalizeCanceledTree(now);
                    break;
                }
                return false;

            case TaskInstance.Faulting:
                // Same chain as canceling. Any veto leaves the task Faulting, and
                // TryFinalizeFaultingTaskNoLock retries it.
                if (core.OnTryTaskInstanceFaulting(car, ref task) is null &&
                    core.OnTryTaskInstanceFaulted(car, ref task) is null &&
                    core.OnTryTaskInstanceStop(car, ref task) is null)
                {
                    task.FinalizeFaultedTree(now);
                    break;
                }
                return false;

            default:
                // Stop states return false. Unrecognised live states return null, so the caller
                // falls through to child-driven advancement.
                return task.State.IsTaskInstanceStopState() ? false : null;
        }

        return false;
    }

    /// <summary>
    /// Mirrors the task handler with the same veto rule and the same false or null results.
    /// Released moves straight to Distributed without a hook.
    /// </summary>
    private bool? TryHandleTaskInstanceProcessLifecycleState(Car car, ref TaskInstanceProcess process, out bool faultAttempted)
    {
        CoreService core = this.CarService.CoreService;
        DateTime now = Clock.Now;
        faultAttempted = process.State == TaskInstanceProcess.Faulting;
        if (process.State is TaskInstanceProcess.Running or TaskInstanceProcess.Resumed)
            process.TryMarkChildrenResuming();
        // 四个执行态在分发前先行判断动作是否仍可继续，避免动作已有其他状态时重复回调。
        if (process.State.IsTaskInstanceProcessExecuteState())
        {
            bool? executeDecision = core.OnTryTaskInstanceProcessExecute(car, ref process);
            if (executeDecision.HasValue)
                return false;
        }

        faultAttempted = faultAttempted || process.State == TaskInstanceProcess.Faulting;
        switch (process.State)
        {
            // No hook is consulted for Released. The process simply becomes Distributed and its
            // hook runs on the next pass.
            case TaskInstanceProcess.Released:
                process.TransitionTo(TaskInstanceProcess.Distributed);
                break;

            case TaskInstanceProcess.Distributed:
            {
                bool? distributionDecision = core.OnTryTaskInstanceProcessDistributed(car, ref process);
                if (distributionDecision.HasValue)
                    return false;

                process.EnsureStarted(now);
                process.TransitionTo(TaskInstanceProcess.Running);
                break;
            }

            case TaskInstanceProcess.Running:
            {
                bool? runningDecision = core.OnTryTaskInstanceProcessRunning(car, ref process);
                if (runningDecision.HasValue)
                    return false;

                process.EnsureStarted(now);
                return null;
            }

            case TaskInstanceProcess.Pausing:
            {
                bool? pausingDecision = core.OnTryTaskInstanceProcessPausing(car, ref process);
                if (pausingDecision.HasValue)
                    return false;

                process.MarkChildrenPausing();
                process.TransitionTo(TaskInstanceProcess.Paused);
                process.MarkChildrenPaused();
                break;
            }

            case TaskInstanceProcess.Paused:
                _ = core.OnTryTaskInstanceProcessPaused(car, ref process);
                break;

            case TaskInstanceProcess.Resuming:
            {
                bool? resumingDecision = core.OnTryTaskInstanceProcessResuming(car, ref process);
                if (resumingDecision.HasValue)
                    return false;

                process.TryMarkChildrenResuming();
                process.TransitionTo(TaskInstanceProcess.Resumed);
                break;
            }

            case TaskInstanceProcess.Resumed:
                // As for tasks, a process resumed without a start time runs the distributed hook
                // and records its start first.
                if (process.StartTime is null)
                {
                    bool? startedDecision = core.OnTryTaskInstanceProcessDistributed(car, ref process);
                    if (startedDecision.HasValue)
                        return false;

                    process.EnsureStarted(now);
                }

                bool? resumedDecision = core.OnTryTaskInstanceProcessResumed(car, ref process);
                if (resumedDecision.HasValue)
                    return false;

                process.TransitionTo(TaskInstanceProcess.Running);
                break;

            case TaskInstanceProcess.Completing:
            {
                bool? completingDecision = core.OnTryTaskInstanceProcessCompleting(car, ref process);
                if (completingDecision.HasValue)
                    return false;

                // 完成态每次都重新查询动作；仍有停止中的动作时继续等待事件，进入终态后再发布完成事实。
                _ = process.TryAdvanceByChildren(allowComplete: true);
                if (process.State != TaskInstanceProcess.Completing ||
                    process.TaskInstanceActions.Exists(action => !action.State.IsTaskInstanceActionStopState()) ||
                    core.OnTryTaskInstanceProcessCompleted(car, ref process) is not null || core.OnTryTaskInstanceProcessStop(car, ref process) is not null)
                {
                    return false;
                }

                process.FinalizeCompleted(now);
                break;
            }

            case TaskInstanceProcess.Canceling:
                if (core.OnTryTaskInstanceProcessCanceling(car, ref process) is null &&
                    core.OnTryTaskInstanceProcessCanceled(car, ref process) is null &&
                    core.OnTryTaskInstanceProcessStop(car, ref process) is null)
                {
                    process.FinalizeCanceledTree(now);
                    break;
                }
                return false;

            case TaskInstanceProcess.Faulting:
                if (core.OnTryTaskInstanceProcessFaulting(car, ref process) is null &&
                    core.OnTryTaskInstanceProcessFaulted(car, ref process) is null &&
                    core.OnTryTaskInstanceProcessStop(car, ref process) is null)
                {
                    // The process's Remark is passed into fault finalization, so the fault reason
                    // is carried into the finalized tree.
                    process.FinalizeFaultedTree(now, process.Remark);
                    break;
                }
                return false;

            default:
                return process.State.IsTaskInstanceProcessStopState() ? false : null;
        }

        return false;
    }

    /// <summary>
    /// Mirrors the process handler for actions, which have no children. Completing finalizes
    /// directly once the completing, completed and stop hooks all return null.
    /// </summary>
    private bool? TryHandleTaskInstanceActionLifecycleState(Car car, ref TaskInstanceAction action)
    {
        CoreService core = this.CarService.CoreService;
        DateTime now = Clock.Now;
        // 四个执行态在分发前先行判断动作是否仍可继续，避免动作已有其他状态时重复回调。
        if (action.State.IsTaskInstanceActionExecuteState())
        {
            bool? executeDecision = core.OnTryTaskInstanceActionExecute(car, ref action);
            if (executeDecision.HasValue)
                return false;
        }

        switch (action.State)
        {
            case TaskInstanceAction.Released:
                action.TransitionTo(TaskInstanceAction.Distributed);
                break;

            case TaskInstanceAction.Distributed:
            {
                bool? distributionDecision = core.OnTryTaskInstanceActionDistributed(car, ref action);
                if (distributionDecision.HasValue)
                    return false;

                action.EnsureStarted(now);
                action.TransitionTo(TaskInstanceAction.Running);
                break;
            }

            case TaskInstanceAction.Running:
            {
                bool? runningDecision = core.OnTryTaskInstanceActionRunning(car, ref action);
                if (runningDecision.HasValue)
                    return false;

                action.EnsureStarted(now);
                return null;
            }

            case TaskInstanceAction.Pausing:
            {
                bool? pausingDecision = core.OnTryTaskInstanceActionPausing(car, ref action);
                if (pausingDecision.HasValue)
                    return false;

                action.TransitionTo(TaskInstanceAction.Paused);
                break;
            }

            case TaskInstanceAction.Paused:
                _ = core.OnTryTaskInstanceActionPaused(car, ref action);
                break;

            case TaskInstanceAction.Resuming:
            {
                bool? resumingDecision = core.OnTryTaskInstanceActionResuming(car, ref action);
                if (resumingDecision.HasValue)
                    return false;

                action.TransitionTo(TaskInstanceAction.Resumed);
                break;
            }

            case TaskInstanceAction.Resumed:
                if (action.StartTime is null)
                {
                    bool? startedDecision = core.OnTryTaskInstanceActionDistributed(car, ref action);
                    if (startedDecision.HasValue)
                        return false;

                    action.EnsureStarted(now);
                }

                bool? resumedDecision = core.OnTryTaskInstanceActionResumed(car, ref action);
                if (resumedDecision.HasValue)
                    return false;

                action.TransitionTo(TaskInstanceAction.Running);
                break;

            case TaskInstanceAction.Completing:
                if (core.OnTryTaskInstanceActionCompleting(car, ref action) is null &&
                    core.OnTryTaskInstanceActionCompleted(car, ref action) is null &&
                    core.OnTryTaskInstanceActionStop(car, ref action) is null)
                {
                    action.FinalizeCompleted(now);
                    break;
                }
                return false;

            case TaskInstanceAction.Canceling:
                if (core.OnTryTaskInstanceActionCanceling(car, ref action) is null &&
                    core.OnTryTaskInstanceActionCanceled(car, ref action) is null &&
                    core.OnTryTaskInstanceActionStop(car, ref action) is null)
                {
                    action.FinalizeCanceled(now);
                    break;
                }
                return false;

            case TaskInstanceAction.Faulting:
                if (core.OnTryTaskInstanceActionFaulting(car, ref action) is null &&
                    core.OnTryTaskInstanceActionFaulted(car, ref action) is null &&
                    core.OnTryTaskInstanceActionStop(car, ref action) is null)
                {
                    action.FinalizeFaulted(now, action.Remark);
                    break;
                }
                return false;

            default:
                return action.State.IsTaskInstanceActionStopState() ? false : null;
        }

        return false;
    }

    /// <summary>
    /// Memo entry: route and execution versions, a weak reference to the static snapshot, the
    /// locked (edge id, edge flag, node flag) steps, and the policy it was made under.
    /// </summary>
    private sealed record LockedRoute(
        long Version,
        object Execution,
        WeakReference<object> Topology,
        HashSet<(string Id, bool Edge, bool Node)> Steps,
        (Delegate, Delegate, Delegate, Delegate, Delegate, Delegate) Policy);

    /// <summary>
    /// Result of planning outside the lock. Edges is null when no usable route was found. Topology
    /// and Version are compared by reference when applying. Input and CheckedEdges are the filter
    /// copies, and Locked holds per-edge lock flags aligned with Edges. Reuse marks a plan that
    /// keeps the existing route.
    /// </summary>
    private readonly record struct PlannedCarRoute(
        string StartNodeId,
        string EndNodeId,
        Edge[]? Edges,
        IReadOnlyDictionary<string, IReadOnlyList<Edge>>? Topology,
        object Version,
        Car? Input = null,
        Edge[]? CheckedEdges = null,
        bool Reuse = false,
        (Delegate, Delegate, Delegate, Delegate, Delegate, Delegate) Policy = default,
        bool[]? Locked = null);
}
