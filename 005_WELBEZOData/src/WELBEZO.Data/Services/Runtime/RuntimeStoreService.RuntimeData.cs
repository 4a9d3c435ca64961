/*
 * Reads runtime data for the runtime store and writes a runtime batch back. On the read side, task
 * templates come back as one nested include query. Task instances are read as four flat lists that
 * BuildTaskInstances links into a parent and child graph, and unfinished car traffics are read
 * with both cars. On the write side, SanitizeBatchAsync edits the batch lists in place, and
 * StoreRuntimeCoreAsync hands each nonempty collection to its own call and sums the counts those
 * calls return.
 */
using System.Threading;
using Common.Mapping;
using WELBEZO.Data.Entities.Data;
using WELBEZO.Data.Entities.Flow;
using WELBEZO.Data.Entities.Instant;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Flow;
using WELBEZO.Data.Models.RuntimeStore;
using WELBEZO.Data.Services.Runtime.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace WELBEZO.Data.Services.Runtime;

public sealed partial class RuntimeStoreService : IRuntimeStoreService, IResourceStateStoreService
{
    #region GetRuntimeData

    /// <summary>
    /// Each level of the template tree is included with its children ordered by SortNumber then Id,
    /// so the nested lists come back in a stable order, and the templates themselves are ordered by
    /// creation time.
    /// </summary>
    private Task<List<TaskTemplateEntity>> GetTaskTemplates(CancellationToken token) =>
        lx.Set<TaskTemplateEntity>()
            .AsNoTracking()
            .Include(e => e.TaskTemplateProcesses.OrderBy(e => e.SortNumber).ThenBy(e => e.Id))
            .ThenInclude(e => e.TaskTemplateActions.OrderBy(e => e.SortNumber).ThenBy(e => e.Id))
            .ThenInclude(e => e.TaskTemplateParameters.OrderBy(e => e.SortNumber).ThenBy(e => e.Id))
            .OrderBy(e => e.CreateAt)
            .ToListAsync(token);

    /// <summary>
    /// Loads the instance tree as four separate, untracked and unfiltered table reads rather than
    /// one include query. BuildTaskInstances relies on the ordering chosen here to fill each
    /// parent's child list in order.
    /// </summary>
    private async Task<(List<TaskInstanceEntity> Tasks, List<TaskInstanceProcessEntity> Processes, List<TaskInstanceActionEntity> Actions, List<TaskInstanceParameterEntity> Parameters)> GetTaskInstances(CancellationToken token)
    {
        List<TaskInstanceEntity> tasks = await lx.Set<TaskInstanceEntity>()
            .AsNoTracking()
            .OrderBy(e => e.TaskDate)
            .ThenBy(e => e.StartTime)
            .ThenBy(e => e.CreateAt)
            .ToListAsync(token).ConfigureAwait(false);
        // Each level is queried only when the level above is nonempty, so with no tasks all three
        // child lists are empty and no further query runs.
        List<TaskInstanceProcessEntity> taskProcesses = tasks.Count == 0 ? [] : await lx.Set<TaskInstanceProcessEntity>()
            .AsNoTracking()
            .OrderBy(e => e.SortNumber)
            .ThenBy(e => e.CreateAt)
            .ThenBy(e => e.Id)
            .ToListAsync(token).ConfigureAwait(false);
        List<TaskInstanceActionEntity> taskActions = taskProcesses.Count == 0 ? [] : await lx.Set<TaskInstanceActionEntity>()
            .AsNoTracking()
            .OrderBy(e => e.SortNumber)
            .ThenBy(e => e.CreateAt)
            .ThenBy(e => e.Id)
            .ToListAsync(token).ConfigureAwait(false);
        // Parameters are ordered by SortNumber then Id only, with no CreateAt key.
        List<TaskInstanceParameterEntity> taskParameters = taskActions.Count == 0 ? [] : await lx.Set<TaskInstanceParameterEntity>()
            .AsNoTracking()
            .OrderBy(e => e.SortNumber)
            .ThenBy(e => e.Id)
            .ToListAsync(token).ConfigureAwait(false);

        return (tasks, taskProcesses, taskActions, taskParameters);
    }

    /// <summary>
    /// Lookups use dictionary indexers, so a child whose parent id is not among the loaded rows
    /// throws KeyNotFoundException, and a duplicate id throws inside ToDictionary or Add.
    /// </summary>
    private static List<TaskInstance> BuildTaskInstances(
        (List<TaskInstanceEntity> Tasks, List<TaskInstanceProcessEntity> Processes, List<TaskInstanceActionEntity> Actions, List<TaskInstanceParameterEntity> Parameters) data)
    {
        List<TaskInstance> tasks = new(data.Tasks.Count);

        foreach (TaskInstanceEntity entity in data.Tasks)
        {
            TaskInstance task = entity.CopyValues<TaskInstanceEntity, TaskInstance>();

            // A null Nodes or Edges stays null; otherwise its items are copied into a new array.
            task.Nodes = entity.Nodes?.ToArray();
            task.Edges = entity.Edges?.ToArray();
            tasks.Add(task);
        }

        // GetTaskInstances loads no actions or parameters when there are no processes, so the
        // linking steps below are skipped.
        if (data.Processes.Count == 0)
        {
            return tasks;
        }

        // The comparison is ordinal, so ids match only when every character matches exactly, case
        // included.
        Dictionary<string, TaskInstance> tasksById = tasks.ToDictionary(task => task.Id, StringComparer.Ordinal);
        Dictionary<string, TaskInstanceProcess> processes = new(data.Processes.Count, StringComparer.Ordinal);

        foreach (TaskInstanceProcessEntity entity in data.Processes)
        {
            TaskInstanceProcess process = entity.CopyValues<TaskInstanceProcessEntity, TaskInstanceProcess>();

            // Processes are appended in the order of data.Processes, so each task's list follows
            // SortNumber, CreateAt, Id.
            process.TaskInstance = tasksById[process.TaskInstanceId];
            process.TaskInstance.TaskInstanceProcesses.Add(process);
            processes.Add(process.Id, process);
        }

        // The action index is only needed to resolve parameters, so it is not built when there are
        // none. Actions are still linked to their processes either way.
        Dictionary<string, TaskInstanceAction>? actions = data.Parameters.Count == 0 ? null : new Dictionary<string, TaskInstanceAction>(data.Actions.Count, StringComparer.Ordinal);

        foreach (TaskInstanceActionEntity entity in data.Actions)
        {
            TaskInstanceAction action = entity.CopyValues<TaskInstanceActionEntity, TaskInstanceAction>();

            action.TaskInstanceProcess = processes[action.TaskInstanceProcessId];
            action.TaskInstanceProcess.TaskInstanceActions.Add(action);
            actions?.Add(action.Id, action);
        }

        foreach (TaskInstanceParameterEntity entity in data.Parameters)
        {
            TaskInstanceParameter parameter = entity.CopyValues<TaskInstanceParameterEntity, TaskInstanceParameter>();

            // Using actions! is sound here because this loop only has work when Parameters is
            // nonempty, which is the same condition that created the dictionary. Parameters are
            // matched through their ActionId field.
            parameter.TaskInstanceAction = actions![parameter.ActionId];
            parameter.TaskInstanceAction.TaskInstanceParameters.Add(parameter);
        }

        return tasks;
    }

    /// <summary>
    /// Only traffics not marked finished are read. They are ordered by StartTime, falling back to
    /// CreateAt when StartTime is null, with Id breaking ties.
    /// </summary>
    private Task<List<CarTrafficEntity>> GetCarTraffics(CancellationToken token) =>
        lx.Set<CarTrafficEntity>()
            .AsNoTracking()
            .Include(e => e.FromCar)
            .Include(e => e.ToCar)
            .Where(e => !e.IsFinish)
            .OrderBy(e => e.StartTime ?? e.CreateAt)
            .ThenBy(e => e.Id)
            .ToListAsync(token);
    #endregion

    /// <summary>
    /// Calls run in a fixed order and each one is skipped when its collection is empty. If two
    /// calls return 3 and 2, the result is 5. An exception from any call propagates and the later
    /// calls do not run.
    /// </summary>
    private async Task<int> StoreRuntimeCoreAsync(RuntimeSetBatch batch, CancellationToken token)
    {
        int count = 0;

        if (batch.CarDiarys.Count > 0)
        {
            count += await mc.AddModelsAsync(batch.CarDiarys, token).ConfigureAwait(false);
        }

        if (batch.CarAlarms.Count > 0)
        {
            count += await md.AddModelsAsync(batch.CarAlarms, token).ConfigureAwait(false);
        }

        if (batch.CarInstantActions.Count > 0)
        {
            count += await lz.StoreRuntimeAsync(batch.CarInstantActions, token).ConfigureAwait(false);
        }

        if (batch.TaskInstances.Count > 0)
        {
            count += await ma.StoreRuntimeAsync(batch.TaskInstances, token).ConfigureAwait(false);
        }

        if (batch.CarTraffics.Count > 0)
        {
            count += await mb.StoreRuntimeAsync(batch.CarTraffics, token).ConfigureAwait(false);
        }

        // Route data is sent even when Cars is empty, as long as RouteCarIds has entries. Nodes
        // and edges with no route car ids are not passed on.
        if (batch.Cars.Count > 0 || batch.RouteCarIds.Count > 0)
        {
            count += await ly.StoreRuntimeAsync(batch.Cars, batch.RouteCarIds, batch.CarNodes, batch.CarEdges, token).ConfigureAwait(false);
        }

        return count;
    }

    /// <summary>
    /// 插入前修正快照里的悬挂引用，并按删除记录过滤已删除的任务和即时动作。
    /// </summary>
    private async Task SanitizeBatchAsync(RuntimeSetBatch batch, CancellationToken token)
    {
        // When this check reports nothing to verify, the batch is left exactly as it came in.
        if (!RequiresRuntimeRefCheck(batch))
        {
            return;
        }

        NormalizeIds(batch.TaskInstances, e => e.Id, (e, id) => e.Id = id, null, null);
        NormalizeIds(batch.CarInstantActions, e => e.Id, (e, id) => e.Id = id, null, null);

        // Deleted tasks and instant actions are removed before the references are loaded, so
        // LoadRuntimeRefsAsync receives only the surviving items.
        HashSet<string> deletedTasks = await GetDeletedRootsAsync<TaskInstanceEntity>(lx, batch.TaskInstances.Select(e => e.Id), token).ConfigureAwait(false);

        batch.TaskInstances.RemoveAll(e => deletedTasks.Contains(e.Id));
        HashSet<string> deletedInstants = await GetDeletedRootsAsync<CarInstantActionEntity>(lx, batch.CarInstantActions.Select(e => e.Id), token).ConfigureAwait(false);

        batch.CarInstantActions.RemoveAll(e => deletedInstants.Contains(e.Id));

        RuntimeRefs refs = await LoadRuntimeRefsAsync(batch, token).ConfigureAwait(false);

        // Cars and route entries are normalized against refs.CarIds, and instant actions and
        // traffics are checked against the same set.
        SanitizeCars(batch.Cars, refs);
        SanitizeRoute(batch.RouteCarIds, batch.CarNodes, batch.CarEdges, refs);
        SanitizeTasks(batch.TaskInstances, refs);
        SanitizeActions(batch.CarInstantActions, refs.CarIds);
        SanitizeTraffics(batch.CarTraffics, refs.CarIds);
    }

    /// <summary>
    /// 标准化 Car ID 并修正点/边引用字段。
    /// </summary>
    private static void SanitizeCars(List<Car> cars, RuntimeRefs refs)
    {
        NormalizeIds(cars, e => e.Id, (e, id) => e.Id = id, null, refs.CarIds);
        for (int i = 0; i < cars.Count; i++)
        {
            Car car = cars[i];

            // The five node references are checked against NodeIds and the five edge references
            // against EdgeIds, and each result is written back into the same field.
            car.PrevNodeId = NormalizeRef(car.PrevNodeId, refs.NodeIds);
            car.CurrNodeId = NormalizeRef(car.CurrNodeId, refs.NodeIds);
            car.NextNodeId = NormalizeRef(car.NextNodeId, refs.NodeIds);
            car.StartNodeId = NormalizeRef(car.StartNodeId, refs.NodeIds);
            car.EndNodeId = NormalizeRef(car.EndNodeId, refs.NodeIds);
            car.PrevEdgeId = NormalizeRef(car.PrevEdgeId, refs.EdgeIds);
            car.CurrEdgeId = NormalizeRef(car.CurrEdgeId, refs.EdgeIds);
            car.NextEdgeId = NormalizeRef(car.NextEdgeId, refs.EdgeIds);
            car.StartEdgeId = NormalizeRef(car.StartEdgeId, refs.EdgeIds);
            car.EndEdgeId = NormalizeRef(car.EndEdgeId, refs.EdgeIds);
        }
    }

    /// <summary>
    /// 标准化路径并过滤掉挂载在无效载具下的点/边记录。
    /// </summary>
    private static void SanitizeRoute(List<string> routeCarIds, List<CarNode> carNodes, List<CarEdge> carEdges, RuntimeRefs refs)
    {
        // When all three lists are empty, there is nothing to normalize or filter.
        if (routeCarIds.Count == 0 && carNodes.Count == 0 && carEdges.Count == 0)
        {
            return;
        }

        // The Count check below runs after normalization, so if routeCarIds ends up empty here,
        // every node and edge row is cleared.
        HashSet<string> carIds = NormalizeRouteCarIds(routeCarIds, refs.CarIds);

        if (routeCarIds.Count == 0)
        {
            // With no route car left, no node or edge row has a route to belong to, so both lists
            // are emptied.
            carNodes.Clear();
            carEdges.Clear();
            return;
        }

        // FilterRouteItems gets a getter and a setter for the car id and for the node id. It
        // checks each row against carIds and refs.NodeIds and can write normalized ids back. The
        // edge call does the same with EdgeIds.
        FilterRouteItems(carNodes, carIds, refs.NodeIds, item => item.CarId, item => item.NodeId, (item, id) => item.CarId = id, (item, id) => item.NodeId = id);
        FilterRouteItems(carEdges, carIds, refs.EdgeIds, item => item.CarId, item => item.EdgeId, (item, id) => item.CarId = id, (item, id) => item.EdgeId = id);
    }
}
