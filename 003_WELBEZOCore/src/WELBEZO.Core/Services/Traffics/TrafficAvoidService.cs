/*
 * Decides which car in a traffic conflict should receive an Avoid task instance, for three cases:
 * a pair where only the target car may yield, a pair where either car may yield, and a cycle of
 * blocked pairs. Each entry point reads car state under the core service's read lock, copies the
 * cars into snapshots, and evaluates them outside the lock. Task creation goes through the core
 * service, using the live car found by Id when one exists. The pair entry points first offer the
 * decision to a core-service hook and use the default rules only when the hook returns null. An
 * optional conflict-window check requires the two cars' estimated time windows to overlap and to
 * share at least one node or edge resource.
 */
using Common.NETCore.Timing;
using WELBEZO.Core.Extensions;
using WELBEZO.Core.Helpers;
using WELBEZO.Data.Models.Base;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Flow;

namespace WELBEZO.Core.Services.Traffics;

internal sealed class TrafficAvoidService
{
    /// <summary>
    /// Separate kinds keep a node and an edge with the same id string from matching each other
    /// inside a resource set.
    /// </summary>
    private const byte NodeResourceKind = 1;
    private const byte EdgeResourceKind = 2;
    /// <summary>
    /// Floors and clamps used by EstimateEdgeMilliseconds: the minimum speed avoids division by
    /// zero, and the minimum length gives zero-length edges a time.
    /// </summary>
    private const double MinCarSpeed = 0.2;
    private const double MinEdgeLength = 1;
    private const int MinWindowMilliseconds = 300;
    private const int MaxWindowMilliseconds = 10000;

    public TrafficAvoidService(TrafficService trafficService)
    {
        TrafficService = trafficService;
    }

    internal TrafficService TrafficService { get; }

    #region 单向避让

    /// <summary>
    /// The hook returns a three-state answer: true keeps the hook's result, false declines and
    /// clears it, and null falls through to the default rule. This path always requires a conflict
    /// window and uses no cached window context.
    /// </summary>
    internal bool TryExecuteTrafficAvoidUnilateral(CarTraffic carTraffic, out TaskInstance? result)
    {
        result = null;
        if (!CanEvaluateAvoid(carTraffic, true, null, out var fromCar, out var toCar))
            return false;

        var handled = TrafficService.CoreService.OnTryTrafficAvoidUnilateralExecute(carTraffic, ref result);
        // Clearing here ensures that a false or null answer never leaves a task instance from the
        // hook in the out parameter.
        if (handled != true)
            result = null;

        return handled ?? TryResolveTrafficAvoidUnilateralDefault(fromCar, toCar, out result);
    }

    /// <summary>
    /// Skips the hook entirely, letting the caller decide whether a conflict window is required and
    /// share one window context across many traffics.
    /// </summary>
    internal bool TryExecuteTrafficAvoidUnilateralDefault(CarTraffic carTraffic, bool requireConflictWindow, TrafficAvoidWindowContext? windowContext, out TaskInstance? result)
    {
        result = null;
        return CanEvaluateAvoid(carTraffic, requireConflictWindow, windowContext, out var fromCar, out var toCar)
            && TryResolveTrafficAvoidUnilateralDefault(fromCar, toCar, out result);
    }

    /// <summary>
    /// Only toCar can be chosen. It yields when it has no task, or when its task priority value is
    /// smaller than fromCar's. Otherwise avoidCar stays null, and TryResolveAvoidTaskInstance
    /// returns false.
    /// </summary>
    private bool TryResolveTrafficAvoidUnilateralDefault(Car fromCar, Car toCar, out TaskInstance? result)
    {
        result = null;
        if (!TrafficAvoidGuard.CanEnterAvoidFlow(toCar))
            return false;

        Car? avoidCar = null;
        var toTask = toCar.CurrTaskInstance;
        if (toTask is null)
        {
            avoidCar = toCar;
        }
        else if (fromCar.CurrTaskInstance is { } fromTask
            && toTask.GetPriority() < fromTask.GetPriority())
        {
            avoidCar = toCar;
        }

        // No fallback car is given, so fromCar is never asked to yield on this path.
        return TryResolveAvoidTaskInstance(avoidCar, null, out result);
    }

    #endregion

    #region 共同避让（Mutual 语义）

    internal bool TryExecuteTrafficAvoidMutual(CarTraffic carTraffic, out TaskInstance? result)
    {
        result = null;
        if (!CanEvaluateAvoid(carTraffic, true, null, out var fromCar, out var toCar))
            return false;

        var handled = TrafficService.CoreService.OnTryTrafficAvoidMutualExecute(carTraffic, ref result);
        if (handled != true)
            result = null;

        return handled ?? TryResolveTrafficAvoidMutualDefault(fromCar, toCar, out result);
    }

    internal bool TryExecuteTrafficAvoidMutualDefault(CarTraffic carTraffic, bool requireConflictWindow, TrafficAvoidWindowContext? windowContext, out TaskInstance? result)
    {
        result = null;
        return CanEvaluateAvoid(carTraffic, requireConflictWindow, windowContext, out var fromCar, out var toCar)
            && TryResolveTrafficAvoidMutualDefault(fromCar, toCar, out result);
    }

    /// <summary>
    /// Cases are checked in order: a taskless car yields first, a car already in an Avoid task
    /// blocks the whole pairing, a car that cannot enter the avoid flow pushes the other car to
    /// yield alone, and only then are priority and remaining route compared.
    /// </summary>
    private bool TryResolveTrafficAvoidMutualDefault(Car fromCar, Car toCar, out TaskInstance? result)
    {
        result = null;

        var fromCanEnter = TrafficAvoidGuard.CanEnterAvoidFlow(fromCar);
        var toCanEnter = TrafficAvoidGuard.CanEnterAvoidFlow(toCar);
        // When neither car may enter the avoid flow, there is nothing to resolve.
        if (!fromCanEnter && !toCanEnter)
            return false;

        Car? avoidCar = null;
        Car? cooperatingCar = null;
        var fromTask = fromCar.CurrTaskInstance;
        var toTask = toCar.CurrTaskInstance;
        if (toTask is null)
        {
            // The car without a task yields, and the busy car is kept as the fallback if the idle
            // car cannot get an Avoid task.
            avoidCar = toCar;
            cooperatingCar = fromCar;
        }
        else if (fromTask is null)
        {
            avoidCar = fromCar;
            cooperatingCar = toCar;
        }
        else if (fromTask.Type == "Avoid" || toTask.Type == "Avoid")
        {
            // 已在避让的小车不再进入新的避让组合；等待下一轮重新评估。
            return false;
        }
        else
        {
            // When one side is excluded by the guard, the other yields with no fallback, because
            // the excluded car would fail the guard in TryResolveAvoidTaskInstance anyway.
            if (!toCanEnter)
            {
                avoidCar = fromCar;
                cooperatingCar = null;
                return TryResolveAvoidTaskInstance(avoidCar, cooperatingCar, out result);
            }

            if (!fromCanEnter)
            {
                avoidCar = toCar;
                cooperatingCar = null;
                return TryResolveAvoidTaskInstance(avoidCar, cooperatingCar, out result);
            }

            // The smaller priority value yields. For example, toTask 3 and fromTask 5 give a
            // negative comparison, so toCar avoids and fromCar is the fallback.
            var priorityComparison = toTask.GetPriority().CompareTo(fromTask.GetPriority());
            if (priorityComparison < 0)
            {
                avoidCar = toCar;
                cooperatingCar = fromCar;
            }
            else if (priorityComparison > 0)
            {
                avoidCar = fromCar;
                cooperatingCar = toCar;
            }
            else
            {
                // On equal priority, the core service reports whether each car has an avoid route
                // and what edges that route still has left. The live car found by Id is preferred
                // over the snapshot.
                var toHasAvoid = TrafficService.CoreService.TryGetAvoid(TrafficService.CoreService.FindCarByKey(toCar.Id) ?? toCar, _ => 0, out _, out var toRemainingEdges);
                var fromHasAvoid = TrafficService.CoreService.TryGetAvoid(TrafficService.CoreService.FindCarByKey(fromCar.Id) ?? fromCar, _ => 0, out _, out var fromRemainingEdges);
                if (!toHasAvoid && !fromHasAvoid)
                    return false;

                // 相同优先级无法确定让行方向时，仍允许实际需要避让的小车
                // 使用另一方作为协作目标；另一方本身不会因此失去避让能力。
                if (!toHasAvoid || (fromHasAvoid && GetRouteLength(fromRemainingEdges) < GetRouteLength(toRemainingEdges)))
                {
                    // Reached when toCar has no avoid route, or when both have one and fromCar's
                    // remaining length is strictly shorter. For example, from 12 and to 20 makes
                    // fromCar avoid, with toCar as the fallback.
                    avoidCar = fromCar;
                    cooperatingCar = toHasAvoid ? toCar : null;
                }
                else
                {
                    // Equal remaining lengths also land here, so on a full tie toCar yields.
                    avoidCar = toCar;
                    cooperatingCar = fromHasAvoid ? fromCar : null;
                }
            }
        }

        return TryResolveAvoidTaskInstance(avoidCar, cooperatingCar, out result);
    }

    #endregion

    #region 环形避让

    /// <summary>
    /// 对环内车辆按优先级与等待时长重新排序后，依次尝试执行避让，直到有一辆可以成功创建 Avoid 任务为止。
    /// </summary>
    internal bool TryExecuteTrafficAvoidCycle(List<CarTraffic> cycleTraffics, out Car? avoidCar, out TaskInstance? result)
    {
        avoidCar = null;
        result = null;

        // An empty cycle has no candidates.
        if (cycleTraffics.Count == 0)
            return false;

        var core = TrafficService.CoreService;
        // 候选车辆的等待时间和任务优先级来自 Car 与 CarTraffic 运行态。
        // 先用全局读锁保存只读候选快照，再按快照逐车短暂持锁重验。
        var avoidCars = core.ReadLock(() => SelectCycleAvoidCarsNoLock(cycleTraffics));

        // Candidates are tried in ranked order, and the first car that gets an Avoid task ends the
        // loop.
        foreach (var snapshot in avoidCars)
        {
            // The snapshot may be stale by now. Under a fresh read lock, it is checked to still be
            // the current car and recopied. Otherwise null makes TryResolveAvoidTaskInstance fail,
            // and the loop moves to the next candidate.
            var targetCar = core.ReadLock(() => core.DataService.IsCurrentCarNoLock(snapshot)
                ? CopyAvoidCarNoLock(snapshot)
                : null);
            if (!TryResolveAvoidTaskInstance(targetCar, null, out result))
                continue;

            avoidCar = targetCar;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Must run under the caller's read lock. Each car appears once, keyed by Id. The ranking puts
    /// the smallest priority value first, then the longest wait, then the most traffics the car
    /// appears in, then the car code in ordinal order, so the order is deterministic.
    /// </summary>
    private static List<Car> SelectCycleAvoidCarsNoLock(List<CarTraffic> cycleTraffics)
    {
        var now = Clock.Now;
        var candidates = new Dictionary<string, (Car Car, int Count, long MaxWaitMilliseconds)>(StringComparer.Ordinal);

        for (var index = 0; index < cycleTraffics.Count; index++)
        {
            var traffic = cycleTraffics[index];
            // Traffics without both active cars contribute nothing.
            if (!TrafficAvoidGuard.TryGetActiveCars(traffic, out var fromCar, out var toCar))
                continue;

            AddCycleCarScore(fromCar, traffic, now, candidates);
            AddCycleCarScore(toCar, traffic, now, candidates);
        }

        return candidates.Values
            .Where(candidate => TrafficAvoidGuard.CanEnterAvoidFlow(candidate.Car))
            .OrderBy(candidate => candidate.Car.CurrTaskInstance.GetPriority())
            .ThenByDescending(candidate => candidate.MaxWaitMilliseconds)
            .ThenByDescending(candidate => candidate.Count)
            .ThenBy(candidate => candidate.Car.Code, StringComparer.Ordinal)
            .Select(candidate => candidate.Car)
            .ToList();
    }

    private static void AddCycleCarScore(Car car, CarTraffic traffic, DateTime now, Dictionary<string, (Car Car, int Count, long MaxWaitMilliseconds)> candidates)
    {
        // Disabled cars never become cycle candidates.
        if (!car.IsEnable)
            return;

        // Wait time counts from StartTime when it is set, otherwise from CreateAt. A future time
        // gives zero rather than a negative value.
        var startTime = traffic.StartTime ?? traffic.CreateAt;
        var waitMilliseconds = (long)Math.Max(0, (now - startTime).TotalMilliseconds);
        if (!candidates.TryGetValue(car.Id, out var candidate))
        {
            candidates[car.Id] = (car, 1, waitMilliseconds);
            return;
        }

        // A car seen in several traffics keeps its largest wait. For example, waits of 1200 and
        // 3000 give Count 2 and MaxWaitMilliseconds 3000.
        candidates[car.Id] = (car, candidate.Count + 1, Math.Max(candidate.MaxWaitMilliseconds, waitMilliseconds));
    }

    #endregion

    #region 通用能力

    /// <summary>
    /// 集中检查避让前置条件。
    /// </summary>
    private bool CanEvaluateAvoid(CarTraffic carTraffic, bool requireConflictWindow, TrafficAvoidWindowContext? windowContext, out Car? fromCar, out Car? toCar)
    {
        // 只在读锁内把必要状态复制出锁外，避让求值不持锁进行。
        var candidate = TrafficService.CoreService.ReadLock(() =>
        {
            // Returns both cars or neither, so callers can rely on both being non-null together.
            if (!TrafficAvoidGuard.TryGetActiveCars(carTraffic, out var currentFrom, out var currentTo))
                return (null, null);

            // At least one of the two cars must be enabled. The window check runs only when
            // requireConflictWindow is set.
            if (((currentFrom.IsEnable || currentTo.IsEnable)
                && (!requireConflictWindow || HasConflictWindow(currentFrom, currentTo, windowContext))))
            {
                return (CopyAvoidCarNoLock(currentFrom), CopyAvoidCarNoLock(currentTo));
            }

            return (null, null);
        });
        fromCar = candidate.Item1;
        toCar = candidate.Item2;

        return fromCar is not null && toCar is not null;
    }

    private static Car CopyAvoidCarNoLock(Car car)
    {
        // A car with no current node is copied by value only. Otherwise the decision snapshot is
        // taken with its current node, and its first item is the copied car.
        var currNode = car.CurrNode;
        if (currNode is null)
            return SnapshotHelper.CopyValues(car);

        return SnapshotHelper.CopyDecision(car, currNode, null).Item1;
    }

    /// <summary>
    /// 通过核心服务创建 Avoid 任务实例。
    /// </summary>
    private bool TryGetAvoidTaskInstance(Car car, out TaskInstance? result)
    {
        // Passes the live car when the core service can find it by Id, and otherwise falls back to
        // the snapshot it was given.
        return TrafficService.CoreService.TryGetAvoidTaskInstance(TrafficService.CoreService.FindCarByKey(car.Id) ?? car, _ => 0, out result);
    }

    /// <summary>
    /// 先为避让车辆创建 Avoid 任务，失败时再尝试备选车辆。
    /// </summary>
    private bool TryResolveAvoidTaskInstance(Car? avoidCar, Car? fallbackCar, out TaskInstance? result)
    {
        result = null;

        if (avoidCar is not null
            && TrafficAvoidGuard.CanEnterAvoidFlow(avoidCar)
            && TryGetAvoidTaskInstance(avoidCar, out result))
        {
            return true;
        }

        // The fallback is tried only after the primary fails, never when it is the same instance
        // as the primary, and only if it also passes the avoid-flow guard.
        if (fallbackCar is not null
            && !ReferenceEquals(fallbackCar, avoidCar)
            && TrafficAvoidGuard.CanEnterAvoidFlow(fallbackCar)
            && TryGetAvoidTaskInstance(fallbackCar, out result))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// A null route counts as length 0. Otherwise the edge lengths are summed.
    /// </summary>
    private static double GetRouteLength(IEnumerable<Edge>? edges)
    {
        if (edges is null)
            return 0;

        double length = 0;
        foreach (var edge in edges)
            length += edge.Length;
        return length;
    }

    /// <summary>
    /// Caches one window per car Id, so every conflict check within one pass sees the same window
    /// for a car, even if later calls pass a later time.
    /// </summary>
    internal sealed class TrafficAvoidWindowContext
    {
        private readonly Dictionary<string, TrafficWindow> _windows = new(StringComparer.Ordinal);

        internal TrafficWindow GetOrAdd(Car car, DateTime now)
        {
            if (_windows.TryGetValue(car.Id, out var window))
                return window;

            window = BuildWindow(car, now);
            _windows[car.Id] = window;
            return window;
        }
    }

    /// <summary>
    /// Start and End bound the estimated time a car spends on its edge. Resources holds the nodes
    /// and edges it occupies or is about to enter.
    /// </summary>
    internal readonly record struct TrafficWindow(DateTime Start, DateTime End, HashSet<TrafficResource> Resources);

    internal readonly record struct TrafficResource(byte Kind, string Id);

    /// <summary>
    /// Reads the cars straight from the traffic, without taking a snapshot under the lock.
    /// </summary>
    internal bool HasConflictWindow(CarTraffic carTraffic, TrafficAvoidWindowContext? windowContext)
    {
        return TrafficAvoidGuard.TryGetActiveCars(carTraffic, out var fromCar, out var toCar)
            && HasConflictWindow(fromCar, toCar, windowContext);
    }

    private static bool HasConflictWindow(Car fromCar, Car toCar, TrafficAvoidWindowContext? windowContext)
    {
        var now = Clock.Now;
        var fromWindow = ResolveWindow(fromCar, now, windowContext);
        var toWindow = ResolveWindow(toCar, now, windowContext);
        // Both conditions must hold: the times must overlap and at least one node or edge must be
        // shared.
        return IsTimeWindowOverlap(fromWindow, toWindow)
            && fromWindow.Resources.Overlaps(toWindow.Resources);
    }

    internal TrafficAvoidWindowContext CreateWindowContext()
    {
        return new TrafficAvoidWindowContext();
    }

    private static TrafficWindow ResolveWindow(Car car, DateTime now, TrafficAvoidWindowContext? context)
    {
        return context?.GetOrAdd(car, now) ?? BuildWindow(car, now);
    }

    private static TrafficWindow BuildWindow(Car car, DateTime now)
    {
        // The time is estimated from the current edge, falling back to the next edge and then to
        // MinEdgeLength when neither exists.
        var estimatedEdgeTime = EstimateEdgeMilliseconds(car, car.CurrEdge?.Length ?? car.NextEdge?.Length ?? MinEdgeLength);
        var end = now.AddMilliseconds(estimatedEdgeTime);
        var resources = new HashSet<TrafficResource>(4);

        AddResource(resources, NodeResourceKind, car.CurrNodeId);
        AddResource(resources, NodeResourceKind, car.NextNodeId);
        AddResource(resources, EdgeResourceKind, car.CurrEdgeId);
        AddResource(resources, EdgeResourceKind, car.NextEdgeId);

        // Besides the current and next ids, every node and edge whose Type is "Curr" is also
        // counted as occupied.
        foreach (var carNode in car.CarNodes)
        {
            if (string.Equals(carNode.Type, "Curr", StringComparison.Ordinal))
                AddResource(resources, NodeResourceKind, carNode.NodeId);
        }

        foreach (var carEdge in car.CarEdges)
        {
            if (string.Equals(carEdge.Type, "Curr", StringComparison.Ordinal))
                AddResource(resources, EdgeResourceKind, carEdge.EdgeId);
        }

        return new TrafficWindow(now, end, resources);
    }

    /// <summary>
    /// Length is divided by speed and scaled to milliseconds, then clamped to 300–10000. For
    /// example, length 5 and speed 2 give 2500, and length 100 at speed 1 clamps to 10000. A speed
    /// of 0 is raised to 0.2, and a non-finite input returns the maximum.
    /// </summary>
    internal static int EstimateEdgeMilliseconds(Car car, double length)
    {
        if (!double.IsFinite(car.Speed) || !double.IsFinite(length))
            return MaxWindowMilliseconds;

        return (int)Math.Clamp(Math.Round(Math.Max(MinEdgeLength, length) / Math.Max(MinCarSpeed, car.Speed) * 1000), MinWindowMilliseconds, MaxWindowMilliseconds);
    }

    private static void AddResource(HashSet<TrafficResource> resources, byte kind, string? id)
    {
        // Null or blank ids are skipped, so an unset position adds no resource.
        if (!string.IsNullOrWhiteSpace(id))
            resources.Add(new TrafficResource(kind, id));
    }

    private static bool IsTimeWindowOverlap(TrafficWindow fromWindow, TrafficWindow toWindow)
    {
        // Boundaries are inclusive, so windows that only touch at an endpoint still count as
        // overlapping.
        return fromWindow.Start <= toWindow.End && toWindow.Start <= fromWindow.End;
    }

    #endregion
}
