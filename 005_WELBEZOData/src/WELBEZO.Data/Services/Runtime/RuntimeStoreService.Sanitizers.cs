/*
 * Cleans a runtime write batch and runs its database work under a retry policy.
 * LoadRuntimeRefsAsync gathers every node, edge, car, car type, task template and task instance id
 * the batch mentions and resolves each kind through LoadIdsAsync into a RuntimeRefs. The
 * sanitizers then edit the batch lists in place against those sets. They trim ids, drop blank or
 * duplicate records, clear or drop references that did not resolve, and rewrite child foreign keys
 * to their parents. RuntimeWriteStrategy re-runs a whole delegate after transient DbExceptions and
 * logs each retry and the final outcome.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Common.Mapping;
using System.Data.Common;
using Common.Service.Entities;
using Common.Service.Models;
using WELBEZO.Data.Entities.Base;
using WELBEZO.Data.Entities.Data;
using WELBEZO.Data.Entities.Flow;
using WELBEZO.Data.Models;
using WELBEZO.Data.Models.Base;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Flow;
using WELBEZO.Data.Models.Instant;
using WELBEZO.Data.Models.RuntimeStore;
using WELBEZO.Data.Services.Runtime.Interfaces;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace WELBEZO.Data.Services.Runtime;

public sealed partial class RuntimeStoreService :
    IRuntimeStoreService, IResourceStateStoreService
{
    /// <summary>
    /// A DbException whose IsTransient is always true, so wrapping a broken-connection error in it
    /// makes ShouldRetryOn retry the whole batch.
    /// </summary>
    private sealed class RuntimeConnectionException(Exception innerException)
        : DbException(
            "运行态写入连接在事务完成前断开，批量清理使用了已失效事务。",
            innerException)
    {
        public override bool IsTransient
            => true;
    }

    /// <summary>
    /// 运行态写入重试策略。
    /// <para>重试仅对数据库驱动判定为暂时失效（死锁、超时、连接失效）的异常生效。</para>
    /// </summary>
    private sealed class RuntimeWriteStrategy(
        DbContext context,
        ILogger? logger = null,
        Guid operationId = default)
        : ExecutionStrategy(context, 3, TimeSpan.FromMilliseconds(200))
    {
        /// <summary>
        /// Falls back to NullLogger so the logging calls below need no null checks.
        /// </summary>
        private readonly ILogger _log = logger ?? NullLogger.Instance;
        /// <summary>
        /// Appears only in log messages, so every retry of one operation shares the same id.
        /// </summary>
        private readonly Guid _operationId = operationId;

        /// <summary>
        /// Walks the InnerException chain recursively and retries if any level is a transient
        /// DbException. For example, an InvalidOperationException wrapping a
        /// RuntimeConnectionException returns true at the second level.
        /// </summary>
        protected override bool ShouldRetryOn(Exception exception)
        {
            if (exception is DbException { IsTransient: true })
            {
                return true;
            }

            return exception.InnerException is { } inner && ShouldRetryOn(inner);
        }

        protected override void OnRetry()
        {
            base.OnRetry();

            // The exception that triggered this retry is the last one recorded, and the count of
            // recorded exceptions is the retry number shown in the log.
            var error = ExceptionsEncountered[^1];
            var databaseError = FindDatabaseError(error);
            var sqlState = databaseError?.SqlState;
            // SQLSTATE 40001 (serialization failure) and 40P01 (deadlock detected) are logged with
            // a null exception, so these routine conflicts produce no stack trace. Any other error
            // is logged in full.
            _log.LogWarning(
                sqlState is "40001" or "40P01" ? null : error,
                "运行态事务暂时失败，整批重试：操作[{OperationId}] 重试[{Retry}/3] SQLSTATE[{SqlState}]。",
                _operationId,
                ExceptionsEncountered.Count,
                sqlState);
        }

        /// <summary>
        /// ExecuteAsync may invoke the operation several times: up to 3 retries with a 200 ms base
        /// delay, as set in the constructor. The delegate must therefore be able to start over from
        /// nothing on each attempt. An information line is written only when success came after at
        /// least one retry.
        /// </summary>
        internal async Task<T> RunAsync<T>(
            Func<CancellationToken, Task<T>> operation, CancellationToken token)
        {
            try
            {
                var result = await this.ExecuteAsync(operation, token)
                    .ConfigureAwait(false);
                if (ExceptionsEncountered.Count > 0)
                {
                    _log.LogInformation(
                        "运行态事务重试已完成：操作[{OperationId}] 重试[{Retries}] 结果[已提交或已完成一致性读取]。",
                        _operationId,
                        ExceptionsEncountered.Count);
                }

                return result;
            }
            catch (Exception error)
            {
                // The final failure is logged only when a DbException sits somewhere in the chain;
                // other errors are rethrown without logging here.
                var databaseError = FindDatabaseError(error);
                if (databaseError is not null)
                {
                    _log.LogError(
                        error,
                        "运行态事务最终失败：操作[{OperationId}] 重试[{Retries}] SQLSTATE[{SqlState}]；未完成批次交回调用方恢复。",
                        _operationId,
                        Math.Min(ExceptionsEncountered.Count, MaxRetryCount),
                        databaseError.SqlState);
                }

                // Bare throw keeps the original stack trace for the caller.
                throw;
            }
        }

        /// <summary>
        /// Returns the first DbException found walking inward through InnerException, or null when
        /// the chain has none.
        /// </summary>
        private static DbException? FindDatabaseError(Exception error)
        {
            return error switch
            {
                DbException exception => exception,
                _ when error.InnerException is { } inner => FindDatabaseError(inner),
                _ => null
            };
        }
    }

    private sealed partial record RuntimeRefs(
        IReadOnlySet<string> NodeIds,
        IReadOnlySet<string> EdgeIds,
        IReadOnlySet<string> CarIds,
        IReadOnlySet<string> CarTypeIds,
        IReadOnlySet<string> TaskTemplateIds,
        IReadOnlySet<string> TaskInstanceIds);

    private static readonly DiagnosticListener Diagnostics = new("WELBEZO.RuntimeStore");

    /// <summary>
    /// Compacts the list in place, keeping first-occurrence order. It trims each entry and drops
    /// blanks, ids missing from validCarIds, and ordinal duplicates. Example: [" c1", "c2", "c1",
    /// "x"] with valid {c1, c2} becomes [c1, c2], and the returned set is {c1, c2}.
    /// </summary>
    private static HashSet<string> NormalizeRouteCarIds(List<string> routeCarIds,
        IReadOnlySet<string> validCarIds)
    {
        var normalized = new HashSet<string>(Math.Max(16, routeCarIds.Count), StringComparer.Ordinal);
        var write = 0;
        for (var read = 0; read < routeCarIds.Count; read++)
        {
            var carId = routeCarIds[read]?.Trim();
            if (string.IsNullOrWhiteSpace(carId) ||
                !validCarIds.Contains(carId) ||
                !normalized.Add(carId)) continue;
            // write never passes read, so this only overwrites slots that have already been read.
            routeCarIds[write++] = carId;
        }

        // Cuts off the leftover tail after compaction.
        routeCarIds.RemoveRange(write, routeCarIds.Count - write);
        return normalized;
    }

    /// <summary>
    /// Removes items whose trimmed car id is not in the route set or whose trimmed reference id is
    /// not valid, and writes the trimmed values back on the items it keeps. Duplicate pairs are not
    /// removed here.
    /// </summary>
    private static void FilterRouteItems<TItem>(List<TItem> source,
        HashSet<string> routeCarIds,
        IReadOnlySet<string> validRefIds,
        Func<TItem, string> getCarId,
        Func<TItem, string> getRefId,
        Action<TItem, string> setCarId,
        Action<TItem, string> setRefId)
    {
        source.RemoveAll(item =>
        {
            var carId = getCarId(item)?.Trim();
            var refId = getRefId(item)?.Trim();
            if (string.IsNullOrWhiteSpace(carId) ||
                string.IsNullOrWhiteSpace(refId) ||
                !routeCarIds.Contains(carId) ||
                !validRefIds.Contains(refId)) return true;
            setCarId(item, carId);
            setRefId(item, refId);
            return false;
        });
    }

    /// <summary>
    /// Returns the trimmed id only if it is known, otherwise null. An unresolved optional reference
    /// is therefore cleared rather than causing the record to be dropped.
    /// </summary>
    private static string? NormalizeRef(string? refId, IReadOnlySet<string> validIds)
    {
        var value = refId?.Trim();
        return !string.IsNullOrWhiteSpace(value) && validIds.Contains(value) ? value : null;
    }

    /// <summary>
    /// Task ids are normalized first, so blank and duplicate tasks are gone before taskIds is
    /// built. taskIds combines the batch's tasks with instances resolved from the database, so
    /// AppendId may point to either. The process, action and parameter id sets are shared across
    /// all tasks, so an id repeated in two tasks survives only in the first. CountTaskChildren
    /// supplies their capacities.
    /// </summary>
    private static void SanitizeTasks(List<TaskInstance> tasks, RuntimeRefs refs)
    {
        NormalizeIds(tasks, task => task.Id, (task, id) => task.Id = id);
        var taskIds = tasks.Select(task => task.Id).ToHashSet(StringComparer.Ordinal);
        taskIds.UnionWith(refs.TaskInstanceIds);
        var (processCount, actionCount, parameterCount) = CountTaskChildren(tasks);
        var processIds = CreateUniqueIdSet(processCount);
        var actionIds = CreateUniqueIdSet(actionCount);
        var parameterIds = CreateUniqueIdSet(parameterCount);
        for (var index = 0; index < tasks.Count; index++)
        {
            var task = tasks[index];
            task.TaskTemplateId = NormalizeRef(task.TaskTemplateId, refs.TaskTemplateIds);
            task.CarId = NormalizeRef(task.CarId, refs.CarIds);
            task.CarTypeId = NormalizeRef(task.CarTypeId, refs.CarTypeIds);
            task.AppendId = NormalizeRef(task.AppendId, taskIds);
            // FilterResourceIds keeps the literal "#" and "-" entries as well as known ids.
            task.Nodes = FilterResourceIds(task.Nodes, refs.NodeIds);
            task.Edges = FilterResourceIds(task.Edges, refs.EdgeIds);
            SanitizeTaskProcesses(task, processIds, actionIds, parameterIds, refs);
        }
    }

    private static void SanitizeTaskProcesses(
        TaskInstance task,
        HashSet<string> processIds,
        HashSet<string> actionIds,
        HashSet<string> parameterIds,
        RuntimeRefs refs)
    {
        var processes = task.TaskInstanceProcesses;
        // Process ids must be unique across the whole batch through the shared set. Each surviving
        // process then has its TaskInstanceId rewritten to the trimmed id of the task that
        // contains it.
        NormalizeIds(processes, process => process.Id, (process, id) => process.Id = id, processIds);
        for (var index = 0; index < processes.Count; index++)
        {
            var process = processes[index];
            process.TaskInstanceId = task.Id;
            process.NodeId = NormalizeRef(process.NodeId, refs.NodeIds);
            process.EdgeId = NormalizeRef(process.EdgeId, refs.EdgeIds);
            SanitizeTaskActions(process, actionIds, parameterIds);
        }
    }

    private static void SanitizeTaskActions(TaskInstanceProcess process,
        HashSet<string> actionIds,
        HashSet<string> parameterIds)
    {
        var actions = process.TaskInstanceActions;
        // Same as for processes: ids must be unique across the batch, and TaskInstanceProcessId is
        // reset to the containing process.
        NormalizeIds(actions, action => action.Id, (action, id) => action.Id = id, actionIds);
        for (var index = 0; index < actions.Count; index++)
        {
            var action = actions[index];
            action.TaskInstanceProcessId = process.Id;
            // Parameter keys must be unique per action, ignoring case. Parameter ids must be
            // unique across every task in the batch.
            SanitizeParameters(action.TaskInstanceParameters, action.Id, parameterIds,
                parameter => parameter.Id,
                (parameter, id) => parameter.Id = id,
                parameter => parameter.Key,
                (parameter, key) => parameter.Key = key,
                (parameter, parentId) => parameter.ActionId = parentId);
        }
    }

    /// <summary>
    /// Action ids are deduplicated first. An action whose car is blank or unknown is then dropped
    /// together with its parameters. One parameter id set spans all actions in the list.
    /// </summary>
    private static void SanitizeActions(List<CarInstantAction> actions, IReadOnlySet<string> carIds)
    {
        NormalizeIds(actions, action => action.Id, (action, id) => action.Id = id);
        var parameterIds = CreateUniqueIdSet(CountInstantParameters(actions));
        actions.RemoveAll(action =>
        {
            var carId = action.CarId?.Trim();
            if (string.IsNullOrWhiteSpace(carId) || !carIds.Contains(carId)) return true;
            action.CarId = carId;
            SanitizeParameters(action.CarInstantParameters, action.Id, parameterIds,
                parameter => parameter.Id,
                (parameter, id) => parameter.Id = id,
                parameter => parameter.Key,
                (parameter, key) => parameter.Key = key,
                (parameter, parentId) => parameter.ActionId = parentId);
            return false;
        });
    }

    /// <summary>
    /// After deduplicating ids, a traffic record survives only if both its from-car and its to-car
    /// are known cars.
    /// </summary>
    private static void SanitizeTraffics(List<CarTraffic> traffics, IReadOnlySet<string> carIds)
    {
        NormalizeIds(traffics, traffic => traffic.Id, (traffic, id) => traffic.Id = id);
        traffics.RemoveAll(traffic =>
        {
            var fromId = traffic.FromCarId?.Trim();
            var toId = traffic.ToCarId?.Trim();
            if (string.IsNullOrWhiteSpace(fromId) || string.IsNullOrWhiteSpace(toId) ||
                !carIds.Contains(fromId) || !carIds.Contains(toId)) return true;
            traffic.FromCarId = fromId;
            traffic.ToCarId = toId;
            return false;
        });
    }

    /// <summary>
    /// Compacts parameters in place. A parameter is dropped when its id or key is blank, when its
    /// key was already seen for this action ignoring case, or when its id is already used in the
    /// shared set. The key check runs before the id is claimed. Example: [(p1,"Speed"),
    /// (p2,"speed"), (p1,"dir")] keeps only (p1,"Speed"). p2 is dropped by key, and the third is
    /// dropped because p1 is taken.
    /// </summary>
    private static void SanitizeParameters<TParameter>(
        List<TParameter> parameters,
        string actionId,
        HashSet<string> parameterIds,
        Func<TParameter, string?> getId,
        Action<TParameter, string> setId,
        Func<TParameter, string?> getKey,
        Action<TParameter, string?> setKey,
        Action<TParameter, string> setActionId)
    {
        // Skips allocating the key set for actions with no parameters.
        if (parameters.Count == 0) return;
        var keys = new HashSet<string>(parameters.Count, StringComparer.OrdinalIgnoreCase);
        var write = 0;
        for (var read = 0; read < parameters.Count; read++)
        {
            var parameter = parameters[read];
            var id = getId(parameter)?.Trim();
            var key = getKey(parameter)?.Trim();
            if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(key) ||
                keys.Contains(key) || !parameterIds.Add(id)) continue;
            keys.Add(key);
            setId(parameter, id);
            setKey(parameter, key);
            setActionId(parameter, actionId);
            parameters[write++] = parameter;
        }

        parameters.RemoveRange(write, parameters.Count - write);
    }

    /// <summary>
    /// Removes models whose trimmed id is blank, missing from validIds when that set is given, or
    /// already in seenIds. Kept models get their trimmed id written back. Passing a shared seenIds
    /// extends the uniqueness check across several calls.
    /// </summary>
    private static void NormalizeIds<TModel>(
        List<TModel> models,
        Func<TModel, string?> getId,
        Action<TModel, string> setId,
        HashSet<string>? seenIds = null,
        IReadOnlySet<string>? validIds = null)
    {
        seenIds ??= CreateUniqueIdSet(models.Count);
        models.RemoveAll(model =>
        {
            var id = getId(model)?.Trim();
            if (string.IsNullOrWhiteSpace(id) || (validIds is not null && !validIds.Contains(id)) ||
                !seenIds.Add(id)) return true;
            setId(model, id);
            return false;
        });
    }

    /// <summary>
    /// An empty ordinal set; with it, FilterResourceIds keeps only "#" and "-" entries.
    /// </summary>
    private static readonly IReadOnlySet<string> NoIds =
        new HashSet<string>(StringComparer.Ordinal);

    /// <summary>
    /// Null or empty input is returned unchanged. The same array instance is also returned when no
    /// entry is dropped or altered by trimming. A new list is started only at the first changed
    /// index and is seeded with the untouched prefix. Example: ["n1", " n2", "zz"] with valid {n1,
    /// n2} copies "n1", adds the trimmed "n2", drops "zz", and returns [n1, n2].
    /// </summary>
    internal static string[]? FilterResourceIds(string[]? ids, IReadOnlySet<string> validIds)
    {
        if (ids is not { Length: > 0 })
        {
            return ids;
        }

        List<string>? filtered = null;
        for (var index = 0; index < ids.Length; index++)
        {
            var id = ids[index]?.Trim();
            var keep = !string.IsNullOrWhiteSpace(id) &&
                       (id == "#" || id == "-" || validIds.Contains(id));
            if (filtered is null)
            {
                if (!keep || !string.Equals(id, ids[index], StringComparison.Ordinal))
                {
                    filtered = new List<string>(ids.Length);
                    for (var previous = 0; previous < index; previous++)
                    {
                        filtered.Add(ids[previous]);
                    }
                }
            }

            if (keep)
            {
                filtered?.Add(id!);
            }
        }

        return filtered?.ToArray() ?? ids;
    }

    /// <summary>
    /// Maps the Zone.Nodes and Node.Zones collections in both directions through the ZoneNodes join
    /// entities.
    /// </summary>
    private static readonly Action<MapOptions> ConfigureMapper = options => options
        .OverwriteNulls()
        .Configure<ZoneEntity, Zone>(config => config
            .Bridge(model => model.Nodes, entity => entity.ZoneNodes, model => model.Node))
        .Configure<NodeEntity, Node>(config => config
            .Bridge(model => model.Zones, entity => entity.ZoneNodes, model => model.Zone));

    /// <summary>
    /// Returns false only when all seven reference-bearing collections are empty. In that case
    /// there is nothing for the sanitizers to check against the database.
    /// </summary>
    private static bool RequiresRuntimeRefCheck(RuntimeSetBatch batch)
    {
        return batch.Cars.Count > 0 || batch.RouteCarIds.Count > 0 || batch.CarNodes.Count > 0 ||
               batch.CarEdges.Count > 0 || batch.CarInstantActions.Count > 0 ||
               batch.TaskInstances.Count > 0 || batch.CarTraffics.Count > 0;
    }

    /// <summary>
    /// Every id the batch mentions is collected through AddId, which trims each one and skips
    /// blanks and the "#"/"-" markers. The ids of the batch's own cars are included, so
    /// RuntimeRefs.CarIds holds whatever LoadIdsAsync returns for them as well.
    /// </summary>
    private async Task<RuntimeRefs> LoadRuntimeRefsAsync(
        RuntimeSetBatch batch, CancellationToken token)
    {
        var nodeIds = CreateUniqueIdSet(batch.CarNodes.Count);
        var edgeIds = CreateUniqueIdSet(batch.CarEdges.Count);
        // The counts are only capacity hints; the sets grow as needed.
        var carIds = CreateUniqueIdSet(batch.Cars.Count + batch.RouteCarIds.Count);
        var carTypeIds = CreateUniqueIdSet(batch.TaskInstances.Count);
        var taskTemplateIds = CreateUniqueIdSet(batch.TaskInstances.Count);
        var taskInstanceIds = CreateUniqueIdSet(batch.TaskInstances.Count);
        for (var index = 0; index < batch.Cars.Count; index++)
        {
            var car = batch.Cars[index];
            AddId(carIds, car.Id); AddId(nodeIds, car.PrevNodeId); AddId(nodeIds, car.CurrNodeId);
            AddId(nodeIds, car.NextNodeId); AddId(nodeIds, car.StartNodeId); AddId(nodeIds, car.EndNodeId);
            AddId(edgeIds, car.PrevEdgeId); AddId(edgeIds, car.CurrEdgeId); AddId(edgeIds, car.NextEdgeId);
            AddId(edgeIds, car.StartEdgeId); AddId(edgeIds, car.EndEdgeId);
        }

        AddIds(carIds, batch.RouteCarIds);
        for (var index = 0; index < batch.CarNodes.Count; index++)
        {
            AddId(carIds, batch.CarNodes[index].CarId); AddId(nodeIds, batch.CarNodes[index].NodeId);
        }

        for (var index = 0; index < batch.CarEdges.Count; index++)
        {
            AddId(carIds, batch.CarEdges[index].CarId); AddId(edgeIds, batch.CarEdges[index].EdgeId);
        }

        for (var index = 0; index < batch.CarInstantActions.Count; index++)
        {
            AddId(carIds, batch.CarInstantActions[index].CarId);
        }

        for (var index = 0; index < batch.TaskInstances.Count; index++)
        {
            var task = batch.TaskInstances[index];
            AddId(carIds, task.CarId); AddId(carTypeIds, task.CarTypeId);
            // AppendId is checked against stored task instances here. SanitizeTasks later adds the
            // batch's own task ids.
            AddId(taskTemplateIds, task.TaskTemplateId); AddId(taskInstanceIds, task.AppendId);
            AddIds(nodeIds, task.Nodes); AddIds(edgeIds, task.Edges);
            for (var processIndex = 0; processIndex < task.TaskInstanceProcesses.Count; processIndex++)
            {
                var process = task.TaskInstanceProcesses[processIndex];
                AddId(nodeIds, process.NodeId); AddId(edgeIds, process.EdgeId);
            }
        }

        for (var index = 0; index < batch.CarTraffics.Count; index++)
        {
            AddId(carIds, batch.CarTraffics[index].FromCarId);
            AddId(carIds, batch.CarTraffics[index].ToCarId);
        }

        // The lookups are awaited one after another, as one EF Core DbContext does not support
        // concurrent queries.
        var loadedNodeIds = await LoadIdsAsync<NodeEntity>(nodeIds, token).ConfigureAwait(false);
        var loadedEdgeIds = await LoadIdsAsync<EdgeEntity>(edgeIds, token).ConfigureAwait(false);
        var loadedCarIds = await LoadIdsAsync<CarEntity>(carIds, token).ConfigureAwait(false);
        var loadedCarTypeIds = await LoadIdsAsync<CarTypeEntity>(carTypeIds, token).ConfigureAwait(false);
        var loadedTaskTemplateIds = await LoadIdsAsync<TaskTemplateEntity>(taskTemplateIds, token).ConfigureAwait(false);
        var loadedTaskInstanceIds = await LoadIdsAsync<TaskInstanceEntity>(taskInstanceIds, token).ConfigureAwait(false);
        return new RuntimeRefs(loadedNodeIds, loadedEdgeIds, loadedCarIds,
            loadedCarTypeIds, loadedTaskTemplateIds, loadedTaskInstanceIds);
    }

    /// <summary>
    /// Used only to size the shared parameter id set in SanitizeActions.
    /// </summary>
    private static int CountInstantParameters(IReadOnlyList<CarInstantAction> actions)
    {
        var count = 0;
        for (var index = 0; index < actions.Count; index++)
        {
            count += actions[index].CarInstantParameters.Count;
        }

        return count;
    }

    /// <summary>
    /// Totals are used only as capacities for the batch-wide child id sets.
    /// </summary>
    private static (int Processes, int Actions, int Parameters) CountTaskChildren(
        IReadOnlyList<TaskInstance> tasks)
    {
        var processes = 0;
        var actions = 0;
        var parameters = 0;
        for (var taskIndex = 0; taskIndex < tasks.Count; taskIndex++)
        {
            var taskProcesses = tasks[taskIndex].TaskInstanceProcesses;
            processes += taskProcesses.Count;
            for (var processIndex = 0; processIndex < taskProcesses.Count; processIndex++)
            {
                var taskActions = taskProcesses[processIndex].TaskInstanceActions;
                actions += taskActions.Count;
                for (var actionIndex = 0; actionIndex < taskActions.Count; actionIndex++)
                {
                    parameters += taskActions[actionIndex].TaskInstanceParameters.Count;
                }
            }
        }

        return (processes, actions, parameters);
    }

    /// <summary>
    /// Uses ordinal comparison, so ids are case-sensitive, unlike parameter keys.
    /// </summary>
    private static HashSet<string> CreateUniqueIdSet(int count)
    {
        return new HashSet<string>(count, StringComparer.Ordinal);
    }

    private static void AddIds(HashSet<string> ids, IEnumerable<string>? values)
    {
        if (values is null) return;
        foreach (var value in values) AddId(ids, value);
    }

    private static void AddId(HashSet<string> ids, string? value)
    {
        var id = value?.Trim();
        // Blank entries and the "#"/"-" markers never reach a database lookup.
        if (string.IsNullOrWhiteSpace(id) || id == "#" || id == "-") return;
        ids.Add(id);
    }
}
