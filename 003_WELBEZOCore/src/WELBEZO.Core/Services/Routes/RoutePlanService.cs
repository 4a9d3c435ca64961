/*
 * Plans a car's route between two nodes. It runs a best-first search over a static read snapshot
 * of the graph, ranking paths first by how many locked edges or nodes they enter and then by total
 * length. The public entry points first offer the request to CoreService hooks, and only run the
 * search when no hook handles it. Each thread reuses its own scratch buffers between searches.
 * Slow read locks, slow plans and budget overruns are counted under one lock, logged as a periodic
 * summary, and exposed through GetHealthSnapshot.
 */
using Common.NETCore.Helpers;
using WELBEZO.Core.Helpers;
using WELBEZO.Core.Models.Routes;
using WELBEZO.Core.Services.Data;
using WELBEZO.Data.Models.Base;
using WELBEZO.Data.Models.Data;
using Microsoft.Extensions.Logging;
using System.Diagnostics;

namespace WELBEZO.Core.Services.Routes
{
    internal sealed class RoutePlanService
    {
        /// <summary>
        /// Upper bound for the clamp on the requested scratch capacity. A scratch buffer is dropped
        /// only when its capacity hint exceeds this value.
        /// </summary>
        private const int RoutePlanScratchRetainCapacity = 16384;
        /// <summary>
        /// A retained scratch is discarded only when its hint exceeds both the retain capacity and
        /// this many times the new request. For example, a request of 5000 gives a threshold of
        /// 20000, so a hint of 20001 is dropped but a hint of 18000 is kept.
        /// </summary>
        private const int RoutePlanScratchTrimRatio = 4;
        /// <summary>
        /// The timestamp is read only every 256 probes. Dequeues and edge visits advance the same
        /// counter.
        /// </summary>
        private const int RoutePlanBudgetCheckInterval = 256;
        private const int RoutePlanSlowLogThresholdMilliseconds = 100;
        /// <summary>
        /// Searches running longer than this are abandoned, except while a debugger is attached.
        /// </summary>
        private const int RoutePlanHardLimitMilliseconds = 500;
        private const int RoutePlanWarningSummaryIntervalMilliseconds = 5000;
        private const int ReadLockSlowLogThresholdMilliseconds = 50;
        /// <summary>
        /// Converts the 5000 ms summary interval into Stopwatch ticks. For example, with a
        /// Frequency of 10,000,000 this gives 50,000,000 ticks.
        /// </summary>
        private static readonly long RoutePlanWarningSummaryIntervalTicks = (long)(RoutePlanWarningSummaryIntervalMilliseconds * (Stopwatch.Frequency / 1_000.0));
        /// <summary>
        /// Each thread has its own slot. RentScratch empties the slot while a search holds the
        /// buffer, so a reentrant call on the same thread gets a fresh instance instead of sharing
        /// one.
        /// </summary>
        [ThreadStatic]
        private static RoutePlanScratch? _routePlanScratch;
        /// <summary>
        /// Incremented with Interlocked and read with Volatile.Read, so these counters need no
        /// lock.
        /// </summary>
        private long _noPathCount;
        private long _overrideRejectCount;
        /// <summary>
        /// The three diagnostics track slow plans, slow read locks and budget overruns. Their
        /// fields are only mutated under _healthWindowLock.
        /// </summary>
        private readonly Diagnostic _plan;
        private readonly Diagnostic _read;
        private readonly Diagnostic _budget;
        /// <summary>
        /// Stopwatch timestamp until which the Window counters count as current. RecordDiagnostic
        /// moves it forward.
        /// </summary>
        private long _healthWindowUntil;
        /// <summary>
        /// Earliest timestamp at which the next summary may be logged. It starts at 0, so the first
        /// recorded diagnostic logs at once with counts of 1.
        /// </summary>
        private long _nextWarningSummaryTicks;
        private readonly object _healthWindowLock;

        internal RouteService RouteService { get; }

        public RoutePlanService(RouteService routeService)
        {
            _plan = new Diagnostic();
            _read = new Diagnostic();
            _budget = new Diagnostic();
            _healthWindowLock = new object();
            RouteService = routeService;
        }

        /// <summary>
        /// Reads all diagnostics under the same lock that updates them, so the values are
        /// consistent. Window counts are reported as 0 once the window has expired, even though
        /// nothing has reset them yet.
        /// </summary>
        internal RoutePlanHealthSnapshot GetHealthSnapshot()
        {
            lock (_healthWindowLock)
            {
                var healthWindowVisible = Stopwatch.GetTimestamp() < _healthWindowUntil;
                return new RoutePlanHealthSnapshot(
                    _plan.Total,
                    _read.Total,
                    _budget.Total,
                    _budget.Total,
                    Volatile.Read(ref _noPathCount),
                    Volatile.Read(ref _overrideRejectCount),
                    healthWindowVisible ? _plan.Window : 0,
                    healthWindowVisible ? _read.Window : 0,
                    healthWindowVisible ? _budget.Window : 0,
                    _plan.Max,
                    _read.Max);
            }
        }

        /// <summary>
        /// Follows parent indices from endIndex back to the root, whose EdgeFromParent is null, so
        /// the edges are collected end to start. It then enqueues them in reverse. For example,
        /// with route 1 reached by e1 from 0 and route 2 reached by e2 from 1, endIndex 2 gives
        /// Path [e2, e1] and a queue of e1 then e2.
        /// </summary>
        private static Queue<Edge> BuildRouteQueue(RoutePlanScratch scratch, int endIndex)
        {
            var edges = scratch.Path;
            var currentIndex = endIndex;
            while (true)
            {
                var edge = scratch.Routes[currentIndex].EdgeFromParent;
                if (edge is null) break;
                edges.Add(edge);
                currentIndex = scratch.Routes[currentIndex].Parent;
            }

            var route = new Queue<Edge>(edges.Count);
            for (var i = edges.Count - 1; i >= 0; i--)
                route.Enqueue(edges[i]);
            return route;
        }

        /// <summary>
        /// A width of 0 or less means the edge has no width limit. Missing node positions reject
        /// the edge. Otherwise the car's footprint is projected across the angle between the edge
        /// direction and the edge's Orientation. A relative angle of 0 needs car.Width, and 90°
        /// needs car.Length.
        /// </summary>
        private static bool GetNextEnvelope(Car car, Edge nextEdge)
        {
            if (nextEdge.Width <= 0.0) return true;
            if (nextEdge.StartNode?.NodePosition is not { } startPosition
                || nextEdge.EndNode?.NodePosition is not { } endPosition)
            {
                return false;
            }

            var deltaX = endPosition.X - startPosition.X;
            var edgeAngle = Math.Atan2(endPosition.Y - startPosition.Y, deltaX);
            var carAngle = MathHelper.DegreeToRadian(nextEdge.Orientation);
            var relative = Math.Abs(MathHelper.NormalizeRadian(edgeAngle - carAngle));
            var requiredWidth = Math.Abs(car.Width * Math.Cos(relative)) + Math.Abs(car.Length * Math.Sin(relative));
            return nextEdge.Width >= requiredWidth;
        }

        /// <summary>
        /// Copies the static snapshot reference while holding CoreService's read lock. A wait
        /// longer than 50 ms is recorded as a slow read lock.
        /// </summary>
        private StaticReadSnapshotSegment CapturePlanContext()
        {
            var started = Stopwatch.GetTimestamp();
            var context = RouteService.CoreService.ReadLock(RouteService.CoreService.DataService,
                static data => data.GetReadSnapshotNoLock().Static);
            LogSlowReadLock(GetElapsedMilliseconds(started));
            return context;
        }

        private bool TryGetRouteInternal(Car car, Node startNode, Node endNode, bool avoid, out Queue<Edge>? result)
        {
            // The context is captured once, so every lookup in this search sees the same graph.
            var context = CapturePlanContext();
            result = null;
            // The out arguments replace the callers' nodes with the snapshot instances that share
            // their Ids. This makes the reference comparison with endNode below match snapshot
            // objects.
            if (startNode is null
                || endNode is null
                || !context.NodeById.TryGetValue(startNode.Id, out startNode!)
                || !context.NodeById.TryGetValue(endNode.Id, out endNode!)
                || !CarStateHelper.CanPlan(startNode)
                || !CarStateHelper.CanPlan(endNode))
            {
                return false;
            }

            // With no route-decision hooks, the fast path reads snapshot adjacency directly. It
            // skips every hook call and the identity checks against the snapshot.
            var noRoutingDecisions = !RouteService.CoreService.HasRouteDecisions;
            // The buffer size follows the node count, clamped to between 64 and 16384. For
            // example, 10 nodes request 64 and 100,000 request 16384.
            var scratch = RentScratch(Math.Clamp(context.Nodes.Count, 64, RoutePlanScratchRetainCapacity));
            try
            {
                var openRoutes = scratch.OpenRoutes;
                var bestByNode = scratch.BestByNode;
                var routes = scratch.Routes;
                // Index 0 is the root. It has no parent edge and a parent of -1, G 0 and 0 locks,
                // and BuildRouteQueue stops there.
                routes.Add(new AStarRoute(startNode, null, -1, 0.0, 0));
                var started = Stopwatch.GetTimestamp();
                var boundedProbeCount = 0;
                var elapsedMilliseconds = 0L;
                // Tuple priorities compare element by element, so a path with fewer locked entries
                // always wins over a shorter path with more locks.
                openRoutes.Enqueue(0, (0, 0.0));
                bestByNode[startNode.Id] = 0;
                while (openRoutes.TryDequeue(out var currentIndex, out _))
                {
                    var currentRoute = routes[currentIndex];
                    if (++boundedProbeCount % RoutePlanBudgetCheckInterval == 0
                        && HasExceededBudget(started))
                    {
                        return false;
                    }

                    var currNode = currentRoute.Node;
                    var currNodeId = currNode.Id;
                    // Entries are never removed when a better route to the same node appears. A
                    // dequeued index that is no longer the node's best is stale and is skipped
                    // here.
                    if (bestByNode[currNodeId] != currentIndex) continue;
                    if (currNode == endNode)
                    {
                        // The budget is checked again, so a path found after the hard limit is
                        // still reported as a failure. The final answer then depends on
                        // RouteService.TryAcceptRoute.
                        if (HasExceededBudget(started)) return false;
                        elapsedMilliseconds = GetElapsedMilliseconds(started);
                        LogSlowRoutePlan(elapsedMilliseconds);
                        return RouteService.TryAcceptRoute(
                            context,
                            startNode,
                            endNode,
                            BuildRouteQueue(scratch, currentIndex),
                            out result);
                    }

                    // Picks where the neighbours come from: raw adjacency, or the plan or avoid
                    // hooks. A failure means the node has no outgoing edges or a hook rejected it.
                    if (noRoutingDecisions
                            ? !context.EdgeOutByNodeId.TryGetValue(currNodeId, out var fastNextEdges)
                            : (avoid
                                ? !TryGetAvoidPlanNextEdgesCore(context, car, currNode, out fastNextEdges)
                                : !TryGetPlanNextEdgesCore(context, car, currNode, out fastNextEdges)))
                    {
                        continue;
                    }

                    for (var nextEdgeIndex = 0; nextEdgeIndex < fastNextEdges.Count; nextEdgeIndex++)
                    {
                        if (++boundedProbeCount % RoutePlanBudgetCheckInterval == 0
                            && HasExceededBudget(started))
                        {
                            return false;
                        }

                        var nextEdge = fastNextEdges[nextEdgeIndex];
                        if (nextEdge is null) continue;
                        var nextEdgeEndNode = nextEdge.EndNode;
                        if (nextEdgeEndNode is null) continue;
                        if (noRoutingDecisions)
                        {
                            // G is monotonic on this route. A state already reached
                            // with no greater lock cost has a dominant child path.
                            if (bestByNode.TryGetValue(nextEdgeEndNode.Id, out var existingIndex))
                            {
                                if (routes[existingIndex].Locks < currentRoute.Locks) continue;
                                if (routes[existingIndex].Locks == currentRoute.Locks
                                    && routes[existingIndex].G <= currentRoute.G + nextEdge.Length)
                                {
                                    continue;
                                }
                            }
                        }

                        // Hooks may return a different edge through the out argument. The checks
                        // below confirm that the substitute still belongs to this step.
                        if (!noRoutingDecisions)
                        {
                            if (!(avoid
                                ? TryGetAvoidPlanNextEdge(car, nextEdge, out nextEdge)
                                : TryGetPlanNextEdge(car, nextEdge, out nextEdge))) continue;
                            if (nextEdge is null) continue;
                        }

                        // Plain edges are checked before the envelope test. On the hook path, the
                        // edge the envelope hook returns is checked again below.
                        if (!CarStateHelper.CanPlan(nextEdge)) continue;
                        if (noRoutingDecisions
                                ? !GetNextEnvelope(car, nextEdge)
                                : !(avoid
                                    ? TryGetAvoidPlanNextEnvelope(car, nextEdge, out nextEdge)
                                    : TryGetPlanNextEnvelope(car, nextEdge, out nextEdge)))
                        {
                            continue;
                        }
                        if (nextEdge is null) continue;
                        if (!noRoutingDecisions && !CarStateHelper.CanPlan(nextEdge)) continue;

                        // The edge must leave the current node. This rejects a substitute edge
                        // that starts elsewhere.
                        if (nextEdge.StartNodeId != currNodeId) continue;
                        if (!noRoutingDecisions)
                        {
                            if (!ReferenceEquals(nextEdge.StartNode, currNode)) continue;
                            // A substitute must be the snapshot's own instance when the snapshot
                            // has that Id. Edges that are absent from the snapshot pass this test.
                            if (context.EdgeById.TryGetValue(nextEdge.Id, out var snapshotEdge)
                                && !ReferenceEquals(snapshotEdge, nextEdge))
                            {
                                continue;
                            }
                        }
                        // NaN, infinite and negative lengths are rejected, so G never decreases
                        // along a path and stays finite.
                        if (!double.IsFinite(nextEdge.Length) || nextEdge.Length < 0.0) continue;

                        var nextNode = nextEdge.EndNode;
                        if (nextNode is null) continue;
                        if (noRoutingDecisions)
                        {
                            if (nextNode.Id != nextEdge.EndNodeId) continue;
                        }
                        else
                        {
                            if (!(avoid
                                ? TryGetAvoidPlanNextNode(car, nextNode, out nextNode)
                                : TryGetPlanNextNode(car, nextNode, out nextNode))) continue;
                            if (nextNode is null || nextNode.Id != nextEdge.EndNodeId) continue;
                        }
                        if (!noRoutingDecisions)
                        {
                            // The node must be plannable, must be the snapshot instance for its
                            // Id, and must be the same object as the edge's EndNode.
                            if (!CarStateHelper.CanPlan(nextNode)
                                || !context.NodeById.TryGetValue(nextNode.Id, out var snapshotNode)
                                || !ReferenceEquals(snapshotNode, nextNode)
                                || !ReferenceEquals(nextEdge.EndNode, nextNode))
                            {
                                continue;
                            }
                        }

                        var nextNodeId = nextNode.Id;
                        var nextG = currentRoute.G + nextEdge.Length;
                        if (!double.IsFinite(nextG)) continue;
                        // A step adds one lock if either the edge or the node is locked for entry.
                        // For example, current Locks 1 and G 10 with a locked edge of length 5
                        // give nextG 15 and nextLocks 2.
                        var nextLocks = currentRoute.Locks + (CarStateHelper.IsLockedForEntry(car, nextEdge)
                            || CarStateHelper.IsLockedForEntry(car, nextNode) ? 1 : 0);

                        // The existing route is kept if it has fewer locks, or the same locks and
                        // a G no greater than the new one. On an exact tie the earlier route wins.
                        if (bestByNode.TryGetValue(nextNodeId, out var existingRouteIndex))
                        {
                            if (routes[existingRouteIndex].Locks < nextLocks) continue;
                            if (routes[existingRouteIndex].Locks == nextLocks
                                && routes[existingRouteIndex].G <= nextG)
                            {
                                continue;
                            }
                        }

                        // The new route is appended, never overwritten, so older indices stay
                        // valid as parents. Their queue entries simply become stale.
                        var nextRouteIndex = routes.Count;
                        routes.Add(new AStarRoute(nextNode, nextEdge, currentIndex, nextG, nextLocks));
                        bestByNode[nextNodeId] = nextRouteIndex;
                        openRoutes.Enqueue(nextRouteIndex, (nextLocks, nextG));
                    }
                }

                // The queue is exhausted. A search past the limit counts as a budget overrun;
                // otherwise it counts as no path.
                if (HasExceededBudget(started)) return false;
                elapsedMilliseconds = GetElapsedMilliseconds(started);
                LogSlowRoutePlan(elapsedMilliseconds);
                Interlocked.Increment(ref _noPathCount);
                return false;
            }
            finally
            {
                // Runs on every return and on exceptions, so the thread slot always gets its
                // buffer back.
                ReleaseScratch(scratch);
            }
        }

        /// <summary>
        /// Takes the thread's cached buffer and drops it if it is oversized for this request, then
        /// grows each collection to the capacity.
        /// </summary>
        private static RoutePlanScratch RentScratch(int capacity)
        {
            var scratch = _routePlanScratch;
            _routePlanScratch = null;
            if (scratch is not null
                && scratch.CapacityHint > RoutePlanScratchRetainCapacity
                && scratch.CapacityHint > capacity * RoutePlanScratchTrimRatio)
            {
                scratch = null;
            }
            scratch ??= new RoutePlanScratch();
            scratch.Routes.EnsureCapacity(capacity);
            scratch.OpenRoutes.EnsureCapacity(capacity);
            scratch.BestByNode.EnsureCapacity(capacity);
            return scratch;
        }

        /// <summary>
        /// EnsureCapacity(0) reports current capacity without growing, so the hint records the
        /// largest buffer used. The collections are cleared but keep their storage for the next
        /// rental.
        /// </summary>
        private static void ReleaseScratch(RoutePlanScratch scratch)
        {
            scratch.CapacityHint = Math.Max(
                scratch.OpenRoutes.EnsureCapacity(0),
                Math.Max(scratch.Routes.Capacity,
                    Math.Max(scratch.Path.Capacity, scratch.BestByNode.EnsureCapacity(0))));
            scratch.Routes.Clear();
            scratch.Path.Clear();
            scratch.OpenRoutes.Clear();
            scratch.BestByNode.Clear();
            _routePlanScratch = scratch;
        }

        private static long GetElapsedMilliseconds(long startTimestamp) =>
            (long)Stopwatch.GetElapsedTime(startTimestamp).TotalMilliseconds;

        /// <summary>
        /// An overrun is recorded with 0 ms, so it never raises the maximum times.
        /// </summary>
        private bool HasExceededBudget(long started)
        {
            if (Debugger.IsAttached
                || GetElapsedMilliseconds(started) <= RoutePlanHardLimitMilliseconds)
            {
                return false;
            }
            RecordDiagnostic(_budget, 0);
            return true;
        }

        private void LogSlowRoutePlan(long elapsedMilliseconds)
        {
            if (!Debugger.IsAttached && elapsedMilliseconds > RoutePlanSlowLogThresholdMilliseconds)
                RecordDiagnostic(_plan, elapsedMilliseconds);
        }

        private void LogSlowReadLock(long elapsedMilliseconds)
        {
            if (!Debugger.IsAttached && elapsedMilliseconds > ReadLockSlowLogThresholdMilliseconds)
                RecordDiagnostic(_read, elapsedMilliseconds);
        }

        /// <summary>
        /// Resets all Window counters when the health window has expired, then bumps this
        /// diagnostic's counters. Only the call that reaches _nextWarningSummaryTicks takes the
        /// summary and zeroes the summary counters, so at most one summary is logged per interval.
        /// The log call runs after the lock is released.
        /// </summary>
        private void RecordDiagnostic(Diagnostic diagnostic, long elapsedMilliseconds)
        {
            var now = Stopwatch.GetTimestamp();
            WarningSummary summary;
            lock (_healthWindowLock)
            {
                if (now >= _healthWindowUntil)
                {
                    _plan.Window = _read.Window = _budget.Window = 0;
                    _healthWindowUntil = now + RoutePlanWarningSummaryIntervalTicks;
                }
                diagnostic.Total++;
                diagnostic.Window++;
                diagnostic.Summary++;
                diagnostic.Max = Math.Max(diagnostic.Max, elapsedMilliseconds);
                diagnostic.SummaryMax = Math.Max(diagnostic.SummaryMax, elapsedMilliseconds);
                if (now < _nextWarningSummaryTicks) return;
                _nextWarningSummaryTicks = now + RoutePlanWarningSummaryIntervalTicks;
                summary = new WarningSummary(_plan.Summary, _read.Summary, _budget.Summary,
                    _plan.SummaryMax, _read.SummaryMax);
                _plan.Summary = _read.Summary = _budget.Summary = 0;
                _plan.SummaryMax = _read.SummaryMax = _budget.SummaryMax = 0;
            }

            RouteService.CoreService.Logger.Log(
                Debugger.IsAttached ? LogLevel.Debug : LogLevel.Warning,
                "路径规划慢调用汇总：窗口[{Window}ms] 慢规划[{SlowPlanCount}] 慢读锁[{SlowReadLockCount}] 超预算[{BudgetCount}] 最慢规划[{MaxPlanElapsed}ms] 最慢读锁[{MaxReadLockElapsed}ms]。",
                RoutePlanWarningSummaryIntervalMilliseconds, summary.Plans, summary.Reads,
                summary.Budgets, summary.MaxPlan, summary.MaxRead);
        }


        /// <summary>
        /// A hook result with a value means the hook handled the request. That route must still
        /// pass TryAcceptOverrideRoute, and each rejection is counted. A hook that returns null
        /// falls through to the search.
        /// </summary>
        internal bool TryGetPlanRoute(Car car, Node startNode, Node endNode, out Queue<Edge>? result)
        {
            result = null;
            var handled = RouteService.CoreService.OnTryGetPlanRouteExecute(car, startNode, endNode, ref result);
            if (handled.HasValue)
            {
                var accepted = RouteService.TryAcceptOverrideRoute(startNode, endNode, handled.Value, ref result);
                TrackOverrideReject(accepted);
                return accepted;
            }

            return TryGetRouteInternal(car, startNode, endNode, avoid: false, out result);
        }

        /// <summary>
        /// Captures a fresh snapshot on each call, unlike the search, which reuses one snapshot
        /// throughout.
        /// </summary>
        internal bool TryGetPlanNextEdges(Car car, Node currNode, out IReadOnlyList<Edge>? result)
        {
            var context = CapturePlanContext();
            return TryGetPlanNextEdgesCore(context, car, currNode, out result);
        }

        /// <summary>
        /// The hook may supply both the answer and the list. Otherwise a node with no entry in the
        /// adjacency map yields an empty list and false.
        /// </summary>
        private bool TryGetPlanNextEdgesCore(
            StaticReadSnapshotSegment context,
            Car car,
            Node currNode,
            out IReadOnlyList<Edge>? result)
        {
            result = Array.Empty<Edge>();
            var handled = RouteService.CoreService.OnTryGetPlanNextEdgesExecute(car, currNode, ref result);
            if (handled.HasValue)
            {
                return handled.Value;
            }

            bool hit = context.EdgeOutByNodeId.TryGetValue(currNode.Id, out var directNextEdges);
            result = hit ? directNextEdges : Array.Empty<Edge>();
            return hit;
        }

        internal bool TryGetPlanNextEdge(Car car, Edge nextEdge, out Edge? result)
        {
            result = nextEdge;
            var handled = RouteService.CoreService.OnTryGetPlanNextEdgeExecute(car, nextEdge, ref result);
            // When the hook returns null, the answer depends on whether the original edge can be
            // planned, whatever the hook wrote to result.
            return handled ?? CarStateHelper.CanPlan(nextEdge);
        }

        internal bool TryGetPlanNextNode(Car car, Node nextNode, out Node? result)
        {
            result = nextNode;
            var handled = RouteService.CoreService.OnTryGetPlanNextNodeExecute(car, nextNode, ref result);
            return handled ?? CarStateHelper.CanPlan(nextNode);
        }

        internal bool TryGetPlanNextEnvelope(Car car, Edge nextEdge, out Edge? result)
        {
            result = nextEdge;
            var handled = RouteService.CoreService.OnTryGetPlanNextEnvelopeExecute(car, nextEdge, ref result);
            // Falls back to the geometric width test when no hook decides.
            return handled ?? GetNextEnvelope(car, nextEdge);
        }

        internal bool TryGetAvoidPlanRoute(Car car, Node startNode, Node endNode, out Queue<Edge>? result)
        {
            result = null;
            var handled = RouteService.CoreService.OnTryGetAvoidPlanRouteExecute(car, startNode, endNode, ref result);
            if (handled.HasValue)
            {
                var accepted = RouteService.TryAcceptOverrideRoute(startNode, endNode, handled.Value, ref result);
                TrackOverrideReject(accepted);
                return accepted;
            }

            return TryGetRouteInternal(car, startNode, endNode, avoid: true, out result);
        }

        private void TrackOverrideReject(bool accepted)
        {
            if (!accepted) Interlocked.Increment(ref _overrideRejectCount);
        }

        internal bool TryGetAvoidPlanNextEdges(Car car, Node currNode, out IReadOnlyList<Edge>? result)
        {
            var context = CapturePlanContext();
            return TryGetAvoidPlanNextEdgesCore(context, car, currNode, out result);
        }

        /// <summary>
        /// Avoid variants run the plan rules first, then let the avoid hook narrow the result. A
        /// null from that hook accepts it.
        /// </summary>
        private bool TryGetAvoidPlanNextEdgesCore(
            StaticReadSnapshotSegment context,
            Car car,
            Node currNode,
            out IReadOnlyList<Edge>? result)
        {
            if (!TryGetPlanNextEdgesCore(context, car, currNode, out result)) return false;
            return RouteService.CoreService.OnTryGetAvoidPlanNextEdgesExecute(car, currNode, ref result)
                ?? true;
        }

        internal bool TryGetAvoidPlanNextEdge(Car car, Edge nextEdge, out Edge? result)
        {
            if (!TryGetPlanNextEdge(car, nextEdge, out result) || result is null) return false;
            // The plan-level result is both the input and the ref, so the avoid hook sees any
            // plan-level substitution.
            return RouteService.CoreService.OnTryGetAvoidPlanNextEdgeExecute(car, result, ref result) ?? true;
        }

        internal bool TryGetAvoidPlanNextNode(Car car, Node nextNode, out Node? result)
        {
            if (!TryGetPlanNextNode(car, nextNode, out result) || result is null) return false;
            return RouteService.CoreService.OnTryGetAvoidPlanNextNodeExecute(car, result, ref result) ?? true;
        }

        internal bool TryGetAvoidPlanNextEnvelope(Car car, Edge nextEdge, out Edge? result)
        {
            if (!TryGetPlanNextEnvelope(car, nextEdge, out result) || result is null) return false;
            return RouteService.CoreService.OnTryGetAvoidPlanNextEnvelopeExecute(car, result, ref result) ?? true;
        }

        /// <summary>
        /// Total and Max cover the whole lifetime. Window covers the current health window. Summary
        /// and SummaryMax cover the time since the last logged summary.
        /// </summary>
        private sealed class Diagnostic
        {
            internal long Total;
            internal long Window;
            internal long Summary;
            internal long Max;
            internal long SummaryMax;
        }

        private readonly record struct WarningSummary(
            long Plans, long Reads, long Budgets, long MaxPlan, long MaxRead);
        /// <summary>
        /// One instance is reused per thread and cleared after each search.
        /// </summary>
        private sealed class RoutePlanScratch
        {
            internal List<AStarRoute> Routes { get; } = new();
            internal List<Edge> Path { get; } = new();
            /// <summary>
            /// Holds route indices ranked by the (Locks, G) tuple.
            /// </summary>
            internal PriorityQueue<int, (int Locks, double G)> OpenRoutes { get; } = new();
            /// <summary>
            /// Maps a node Id, compared ordinally, to the index of its best known route.
            /// </summary>
            internal Dictionary<string, int> BestByNode { get; } = new(StringComparer.Ordinal);
            /// <summary>
            /// Set only by ReleaseScratch. It is the largest capacity among the four collections
            /// when the buffer was returned.
            /// </summary>
            internal int CapacityHint { get; set; }
        }
    }
}
