/*
 * Wraps a runtime set batch with the time it was captured and can split it into smaller batches
 * whose weighted item counts stay within a limit. The weighted size counts each list entry once,
 * plus one for each nested parameter, action or process. Partition packs items greedily in a fixed
 * order. It keeps each routed car together with its route id, nodes and edges. It also keeps tasks
 * linked through AppendId in the same part.
 */
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Flow;
using WELBEZO.Data.Models.Instant;
using WELBEZO.Data.Models.Record;
using WELBEZO.Data.Models.RuntimeStore;

namespace WELBEZO.Boot.Services.Data.Models;

/// <summary>
/// 数据批次
/// </summary>
public sealed record DataBatch : RuntimeSetBatch
{
    /// <summary>
    /// 捕获时间
    /// </summary>
    public DateTime CaptureTime { get; }

    /// <summary>
    /// 初始化数据批次
    /// </summary>
    /// <param name="captureTime">捕获时间</param>
    /// <param name="batch">运行集合批次</param>
    public DataBatch(DateTime captureTime, RuntimeSetBatch batch)
        : this(
            captureTime,
            batch.Cars,
            batch.RouteCarIds,
            batch.CarNodes,
            batch.CarEdges,
            batch.CarDiarys,
            batch.CarAlarms,
            batch.CarInstantActions,
            batch.TaskInstances,
            batch.CarTraffics
        )
    {
        // The spread copies the deletion ids into new lists, so adding to this batch's lists does
        // not change the source batch's lists.
        DeletedTaskIds = [.. batch.DeletedTaskIds];
        DeletedInstantIds = [.. batch.DeletedInstantIds];
    }

    /// <summary>
    /// 初始化数据批次
    /// </summary>
    /// <param name="captureTime">捕获时间</param>
    /// <param name="cars">小车列表</param>
    /// <param name="routeCarIds">小车Id集合</param>
    /// <param name="carNodes">Agv节点列表</param>
    /// <param name="carEdges">Agv边列表</param>
    /// <param name="carDiarys">计划日志列表</param>
    /// <param name="carAlarms">警告纪录列表</param>
    /// <param name="carInstantActions">即时操作列表</param>
    /// <param name="taskInstances">显示任务实例列表</param>
    /// <param name="carTraffics">小车交通管制列表</param>
    public DataBatch(
        DateTime captureTime,
        List<Car> cars,
        List<string> routeCarIds,
        List<CarNode> carNodes,
        List<CarEdge> carEdges,
        List<Diary> carDiarys,
        List<Alarm> carAlarms,
        List<CarInstantAction> carInstantActions,
        List<TaskInstance> taskInstances,
        List<CarTraffic> carTraffics)
        : base(cars, routeCarIds, carNodes, carEdges, carDiarys, carAlarms, carInstantActions, taskInstances, carTraffics)
        => CaptureTime = captureTime;

    /// <summary>
    /// Returns a list holding only this batch when the total weighted size is within limit.
    /// Otherwise it returns new parts, all with the same CaptureTime.
    /// </summary>
    internal IReadOnlyList<DataBatch> Partition(int limit = 8192)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(limit);
        // Summed as long so that large lists cannot overflow int.
        var size = (long)Cars.Count +
                   RouteCarIds.Count +
                   CarNodes.Count +
                   CarEdges.Count +
                   CarDiarys.Count +
                   CarAlarms.Count +
                   CarTraffics.Count +
                   DeletedTaskIds.Count +
                   DeletedInstantIds.Count;
        if (size <= limit)
        {
            foreach (var a in CarInstantActions)
            {
                // Stops summing as soon as the limit is passed, because the exact total is then no
                // longer needed.
                if ((size += InstantSize(a)) > limit) break;
            }
        }
        if (size <= limit)
        {
            foreach (var task in TaskInstances)
            {
                if ((size += TaskSize(task)) > limit) break;
            }
        }
        // If the whole batch fits, no copy is made.
        if (size <= limit) return [this];

        var parts = new List<DataBatch>();
        DataBatch current = Empty();
        long used = 0;
        // Lookups return an empty sequence for a car id that has no nodes or edges.
        var nodes = CarNodes.ToLookup(item => item.CarId, StringComparer.Ordinal);
        var edges = CarEdges.ToLookup(item => item.CarId, StringComparer.Ordinal);
        // Removing an id from this set marks its route as already emitted. Duplicate route ids are
        // therefore emitted once.
        var directCarIds = RouteCarIds.ToHashSet(StringComparer.Ordinal);

        // Closes the current part when the next unit does not fit in what remains. For example,
        // with limit 10 and used 8, a count of 3 starts a new part with used 3. A unit larger than
        // limit still goes into an empty part, so such a part can exceed limit.
        void Add(long count)
        {
            if (used > 0 && count > limit - used)
            {
                parts.Add(current);
                current = Empty();
                used = 0;
            }
            used += count;
        }

        void AddCar(string id)
        {
            current.RouteCarIds.Add(id);
            current.CarNodes.AddRange(nodes[id]);
            current.CarEdges.AddRange(edges[id]);
        }

        foreach (var id in DeletedTaskIds)
        {
            Add(1);
            current.DeletedTaskIds.Add(id);
        }

        foreach (var id in DeletedInstantIds)
        {
            Add(1);
            current.DeletedInstantIds.Add(id);
        }

        foreach (var item in Cars)
        {
            // True only if this car's id was routed and not yet emitted. The car and its whole
            // route are then sized as one unit.
            var withRoute = directCarIds.Remove(item.Id);
            Add(1 + (withRoute ? 1 + nodes[item.Id].Count() + edges[item.Id].Count() : 0));
            current.Cars.Add(item);
            if (withRoute) AddCar(item.Id);
        }

        // Emits routes for ids that had no matching Car.
        foreach (var id in RouteCarIds)
        {
            if (!directCarIds.Remove(id)) continue;
            Add(1 + nodes[id].Count() + edges[id].Count());
            AddCar(id);
        }

        foreach (var action in CarInstantActions)
        {
            Add(InstantSize(action));
            current.CarInstantActions.Add(action);
        }

        // Union-find parent map, with every task starting as its own root. Duplicate task ids make
        // ToDictionary throw.
        var owners = TaskInstances.ToDictionary(task => task.Id, task => task.Id, StringComparer.Ordinal);

        // Finds the root, then points every id on the walked path directly at it, so later lookups
        // take a single step.
        string Find(string id)
        {
            string root = id;
            while (owners[root] != root) root = owners[root];
            while (owners[id] != id)
            {
                string parent = owners[id];
                owners[id] = root;
                id = parent;
            }
            return root;
        }

        foreach (var task in TaskInstances)
        {
            // An AppendId that refers to a task outside this batch leaves the task in its own
            // group.
            if (task.AppendId is { } appendId && owners.ContainsKey(appendId))
            {
                // Merges the two roots. Because both sides are roots at that moment, no cycle can
                // form.
                owners[Find(task.Id)] = Find(appendId);
            }
        }

        // Each append chain is added as one unit, so its tasks never span two parts.
        foreach (var tasks in TaskInstances.GroupBy(task => Find(task.Id), StringComparer.Ordinal))
        {
            Add(tasks.Sum(TaskSize));
            current.TaskInstances.AddRange(tasks);
        }

        foreach (var item in CarTraffics)
        {
            Add(1);
            current.CarTraffics.Add(item);
        }

        foreach (var item in CarAlarms)
        {
            Add(1);
            current.CarAlarms.Add(item);
        }

        foreach (var item in CarDiarys)
        {
            Add(1);
            current.CarDiarys.Add(item);
        }

        // Adds the last part unless it is empty.
        if (!current.IsEmpty) parts.Add(current);
        return parts;

        DataBatch Empty() => new(
            CaptureTime,
            [],
            [],
            [],
            [],
            [],
            [],
            [],
            [],
            []);

        // For example, a task with 2 processes, each with 3 actions that have 2 parameters apiece,
        // gives 1 + 2 × (1 + 3 × 3) = 21.
        static long TaskSize(TaskInstance task) => 1 + task.TaskInstanceProcesses.Sum(process =>
            1 + process.TaskInstanceActions.Sum(action =>
                1 + action.TaskInstanceParameters.Count));

        static long InstantSize(CarInstantAction action) => 1 + action.CarInstantParameters.Count;
    }
}
