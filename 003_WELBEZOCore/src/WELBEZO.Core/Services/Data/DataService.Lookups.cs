/*
 * Keeps the data service's secondary in-memory indexes in step with its primary collections. These
 * cover car lookups by id, code and serial number, per-car owner groups of task instances and
 * instant actions, active instant counts per car and action type, and flat id lookups from
 * processes, actions and parameters back to their parents. Upserts write the id map first and then
 * re-sync each derived index by removing old entries before adding new ones. Removals clear every
 * derived index for the id. Child lookups remember, per owner id, which child ids they added, so
 * removal deletes exactly those keys.
 */
using Common.Service;

using WELBEZO.Core.Extensions;
using WELBEZO.Core.Models;
using WELBEZO.Data;
using WELBEZO.Data.Models.Base;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Flow;
using WELBEZO.Data.Models.Instant;

using BaseModel = Common.Service.Models.BaseModel;
using SyncModel = Common.Service.Models.SyncModel;

namespace WELBEZO.Core.Services.Data;

/// <summary>
/// 数据服务
/// </summary>
internal sealed partial class DataService {
    /// <summary>
    /// Drops any existing owner entry first, so a task that moved cars or lost its car id does not
    /// stay under the old car. For example, task T moving from car A to car B leaves A's list and
    /// joins B's, and TaskCarIdByTaskId[T] becomes B. A blank car id leaves the task out of the
    /// owner index entirely.
    /// </summary>
    private void SyncTaskInstanceOwnerIndexNoLock(TaskInstance taskInstance) {
        RemoveTaskInstanceOwnerIndexNoLock(taskInstance.Id);

        if (string.IsNullOrWhiteSpace(taskInstance.CarId)) return;

        GetOrAddList(TaskInstancesByCarId, taskInstance.CarId).Add(taskInstance);
        // Records the owning car per task id, alongside the entry added to the per-car list.
        TaskCarIdByTaskId[taskInstance.Id] = taskInstance.CarId;
    }

    private void RemoveTaskFromOwnerIndexByCarId(string carId, string taskId) {
        RemoveOwnerGroupItem(TaskInstancesByCarId, carId, taskId);
    }

    private void RemoveTaskFromExecuteIndexByCarId(string carId, string taskId) {
        // Unlike the owner-index removal above, this passes _dirtyExecuteTaskOwners to the shared
        // helper along with the car and task ids.
        RemoveOwnerGroupItem(ExecuteTaskInstancesByCarId, carId, taskId, _dirtyExecuteTaskOwners);
    }

    /// <summary>
    /// Builds the execute-state instant index lazily, once, and returns at once while the
    /// initialized flag is set.
    /// </summary>
    private void EnsureExecuteCarInstantActionIndexNoLock() {
        if (IsExecuteCarInstantActionIndexInitialized) return;

        // Capacity hint only, e.g. 10 cars and 3 actions gives 3.
        ExecuteCarInstantActionsByCarId = new Dictionary<string, List<CarInstantAction>>(Math.Min(Cars.Count, CarInstantActions.Count), StringComparer.Ordinal);
        // Capacity is at least DirtyOccupyTrafficFullRefreshThreshold even when few actions exist.
        ExecuteCarInstantOwnerByActionId = new Dictionary<string, string>(Math.Max(DirtyOccupyTrafficFullRefreshThreshold, CarInstantActions.Count), StringComparer.Ordinal);

        // Groups only actions whose state is an execute state, by car id, passing the create-time
        // ordering as the comparer.
        InitializeOwnerIndexNoLock(
            CarInstantActionById.Values,
            ExecuteCarInstantActionsByCarId,
            ExecuteCarInstantOwnerByActionId,
            static action => action.Id,
            static action => action.CarId,
            static action => action.State.IsCarInstantActionExecuteState(),
            CompareCarInstantActionExecutionOrder);
        // Every group has just been built from scratch, so dirty owners recorded before this build
        // are discarded.
        _dirtyExecuteInstantOwners.Clear();
        IsExecuteCarInstantActionIndexInitialized = true;
    }

    /// <summary>
    /// Appends at the end of the car's group regardless of execution order and records the car in
    /// _dirtyExecuteInstantOwners.
    /// </summary>
    private void AddActionToExecuteIndexByCarId(string carId, CarInstantAction action) {
        GetOrAddList(ExecuteCarInstantActionsByCarId, carId).Add(action);
        _dirtyExecuteInstantOwners.Add(carId);
    }

    private void RemoveActionFromExecuteIndexByCarId(string carId, string actionId) {
        RemoveOwnerGroupItem(ExecuteCarInstantActionsByCarId, carId, actionId, _dirtyExecuteInstantOwners);
    }

    /// <summary>
    /// True only for a known car that is disabled; blank or unknown car ids give false.
    /// </summary>
    private bool IsDisabledCarRuntimeOwnerNoLock(string carId) {
        return !string.IsNullOrWhiteSpace(carId)
            && CarById.TryGetValue(carId, out var car)
            && !car.IsEnable;
    }

    /// <summary>
    /// Like the check above, but a locked car also counts as unavailable; unknown cars are never
    /// unavailable.
    /// </summary>
    private bool IsUnavailableDistributeTaskOwnerNoLock(string carId) {
        return !string.IsNullOrWhiteSpace(carId)
            && CarById.TryGetValue(carId, out var car)
            && (!car.IsEnable || car.IsLock);
    }

    /// <summary>
    /// Higher priority sorts first because right is compared to left; ties fall back to older
    /// CreateAt, then ordinal id. For example, priorities 5 and 3 give 3.CompareTo(5) = -1, so the
    /// priority-5 task comes first.
    /// </summary>
    private static int CompareTaskExecutionOrder(TaskInstance left, TaskInstance right) {
        var priority = right.GetPriority().CompareTo(left.GetPriority());
        return priority != 0
            ? priority
            : left.CreateAt.CompareTo(right.CreateAt) switch { 0 => string.CompareOrdinal(left.Id, right.Id), var value => value };
    }

    /// <summary>
    /// Oldest action first, with ordinal id as the tie-break so equal timestamps still give a fixed
    /// order.
    /// </summary>
    private static int CompareCarInstantActionExecutionOrder(CarInstantAction left, CarInstantAction right) {
        var createTime = left.CreateAt.CompareTo(right.CreateAt);
        return createTime != 0 ? createTime : string.CompareOrdinal(left.Id, right.Id);
    }

    /// <summary>
    /// Only sets the flag; no re-sort happens here.
    /// </summary>
    private void TouchActiveTrafficSortNoLock() {
        IsActiveTrafficByPriorityDirty = true;
    }

    /// <summary>
    /// Builds outgoing adjacency keyed by start node id, so each edge appears only under its start
    /// node.
    /// </summary>
    private Dictionary<string, IReadOnlyList<Edge>> BuildEdgeOutByNodeId(List<Edge> edges) {
        var edgeOutByNodeId = new Dictionary<string, List<Edge>>(Math.Max(DirtyOccupyTrafficFullRefreshThreshold, NodeById.Count), StringComparer.Ordinal);
        foreach (var edge in edges) {
            // Skips edges with missing endpoints, blank node ids or nodes not present in NodeById,
            // so every key and target in the result is a known node.
            if (edge == null || edge.StartNode == null || edge.EndNode == null) continue;
            if (string.IsNullOrWhiteSpace(edge.StartNode.Id) || string.IsNullOrWhiteSpace(edge.EndNode.Id)) continue;
            if (!NodeById.ContainsKey(edge.StartNode.Id) || !NodeById.ContainsKey(edge.EndNode.Id)) continue;
            GetOrAddList(edgeOutByNodeId, edge.StartNode.Id).Add(edge);
        }

        // Turns the List values into the IReadOnlyList-valued dictionary the method returns.
        return FreezeLookup(edgeOutByNodeId);
    }

    internal void UpsertCarLookupNoLock(Car car) {
        // Reads the code and serial number stored at the last upsert. For a new car the tuple is
        // default, its fields are null, and no old key is removed.
        _carKeys.TryGetValue(car.Id, out var previous);
        CarById[car.Id] = car;
        // If a code changes from C1 to C2, C1 is removed only if it still maps to this car object,
        // and then C2 is set.
        SyncCarKey(CarByCode, car, car.Code, previous.Code);
        SyncCarKey(CarBySerialNumber, car, car.SerialNumber, previous.SerialNumber);
        _carKeys[car.Id] = (car.Code, car.SerialNumber);
        MarkCarUpdateCaptureDirtyNoLock(car.Id);
    }

    private static void SyncCarKey(Dictionary<string, Car> lookup, Car car, string key, string previous) {
        // A blank new key is never written; the old key is removed only when it differs, so an
        // unchanged key is just overwritten.
        if (!string.Equals(previous, key, StringComparison.Ordinal)) RemoveCarKey(lookup, car, previous);
        if (!string.IsNullOrWhiteSpace(key)) lookup[key] = car;
    }

    private static void RemoveCarKey(Dictionary<string, Car> lookup, Car car, string key) {
        // The reference check keeps another car that now owns the same code or serial number from
        // losing its mapping.
        if (!string.IsNullOrWhiteSpace(key) && lookup.TryGetValue(key, out var current) && ReferenceEquals(current, car))
            _ = lookup.Remove(key);
    }

    internal void RemoveCarLookupNoLock(Car car) {
        // Execution state is invalidated before the car leaves CarById.
        InvalidateCarExecutionNoLock(car.Id);
        _ = CarById.Remove(car.Id);
        // Keys are removed using the values stored at the last upsert rather than the car's
        // current fields.
        if (_carKeys.Remove(car.Id, out var previous)) {
            RemoveCarKey(CarByCode, car, previous.Code);
            RemoveCarKey(CarBySerialNumber, car, previous.SerialNumber);
        }

        RemoveCarUpdateCaptureStateNoLock(car.Id);
    }

    internal void UpsertTaskInstanceLookupNoLock(TaskInstance taskInstance) => TaskInstanceById[taskInstance.Id] = taskInstance;

    /// <summary>
    /// Clears every per-task index (interrupt, owner, reserved avoid, constraint, id map, child
    /// lookups and capture state) for the id.
    /// </summary>
    internal void RemoveTaskInstanceLookupNoLock(string taskInstanceId) {
        CoreService.CarService.CarDataService.RemoveInterrupt(taskInstanceId);
        RemoveTaskInstanceOwnerIndexNoLock(taskInstanceId);
        RemoveTaskInstanceReservedAvoidIndexNoLock(taskInstanceId);
        RemoveTaskConstraintIndexNoLock(taskInstanceId);
        _ = TaskInstanceById.Remove(taskInstanceId);
        RemoveTaskInstanceChildLookupNoLock(taskInstanceId);
        RemoveTaskInstanceCaptureStateNoLock(taskInstanceId);
    }

    /// <summary>
    /// Replaces the action in the id map and rebuilds its parameter entries so parameters dropped
    /// from the action disappear.
    /// </summary>
    internal void UpsertCarInstantActionLookupNoLock(CarInstantAction action) {
        CarInstantActionById[action.Id] = action;
        SyncCarInstantParameterLookupNoLock(action);
        MarkCarInstantActionUpdateCaptureDirtyNoLock(action.Id);
    }

    internal void RemoveCarInstantActionLookupNoLock(string actionId) {
        _ = CarInstantActionById.Remove(actionId);
        // Also withdraws the action's contribution to the active instant counts.
        RemoveActiveInstantNoLock(actionId);
        RemoveCarInstantParameterLookupNoLock(actionId);
        RemoveCarInstantActionCaptureStateNoLock(actionId);
    }

    /// <summary>
    /// A key is present only while its count is at least 1, because removal deletes it when the
    /// count would reach zero.
    /// </summary>
    internal bool HasActiveCarInstantActionNoLock(string carId, string actionType) =>
        _activeInstantCounts.ContainsKey((carId, actionType));

    /// <summary>
    /// _activeInstantKeys remembers the car and type each action was counted under. For example, if
    /// action A1 for (car1, pick) moves to car2, (car1, pick) drops from 1 and is deleted, then
    /// (car2, pick) becomes 1. Stopping A1 removes it only.
    /// </summary>
    private void SyncActiveInstantNoLock(CarInstantAction action) {
        var key = (action.CarId, action.ActionType);
        var active = !action.State.IsCarInstantActionStopState();
        // Still active under the same key means already counted, so returning here avoids counting
        // twice.
        if (_activeInstantKeys.TryGetValue(action.Id, out var previous)
            && active
            && previous == key)
            return;

        RemoveActiveInstantNoLock(action.Id);
        if (!active) return;

        _activeInstantKeys[action.Id] = key;
        _ = _activeInstantCounts.TryGetValue(key, out var current);
        _activeInstantCounts[key] = current + 1;
    }

    private void RemoveActiveInstantNoLock(string actionId) {
        if (!_activeInstantKeys.Remove(actionId, out var key)) return;
        // The indexer relies on every key in _activeInstantKeys having a count of at least 1 in
        // _activeInstantCounts.
        var count = _activeInstantCounts[key];
        if (count == 1) _ = _activeInstantCounts.Remove(key);
        else _activeInstantCounts[key] = count - 1;
    }

    /// <summary>
    /// Each TryGet method reads one flat child lookup, returns the recorded parents with the child,
    /// and sets every out value to null on a miss.
    /// </summary>
    internal bool TryGetCarInstantParameterNoLock(string keyValue, out CarInstantAction action, out CarInstantParameter parameter) {
        if (CarInstantParameterById.TryGetValue(keyValue, out var entry)) {
            action = entry.Action;
            parameter = entry.Parameter;
            return true;
        }

        action = null;
        parameter = null;
        return false;
    }

    internal bool TryGetTaskInstanceProcessNoLock(string keyValue, out TaskInstance taskInstance, out TaskInstanceProcess process) {
        if (TaskInstanceProcessById.TryGetValue(keyValue, out var entry)) {
            taskInstance = entry.TaskInstance;
            process = entry.Process;
            return true;
        }

        taskInstance = null;
        process = null;
        return false;
    }

    internal bool TryGetTaskInstanceActionNoLock(string keyValue, out TaskInstance taskInstance, out TaskInstanceProcess process, out TaskInstanceAction action) {
        if (TaskInstanceActionById.TryGetValue(keyValue, out var entry)) {
            taskInstance = entry.TaskInstance;
            process = entry.Process;
            action = entry.Action;
            return true;
        }

        taskInstance = null;
        process = null;
        action = null;
        return false;
    }

    internal bool TryGetTaskInstanceParameterNoLock(string keyValue, out TaskInstance taskInstance, out TaskInstanceAction action, out TaskInstanceParameter parameter) {
        if (TaskInstanceParameterById.TryGetValue(keyValue, out var entry)) {
            taskInstance = entry.TaskInstance;
            action = entry.Action;
            parameter = entry.Parameter;
            return true;
        }

        taskInstance = null;
        action = null;
        parameter = null;
        return false;
    }

    private void RebuildRuntimeChildLookupNoLock() {
        RebuildCarInstantParameterLookupNoLock();
        RebuildTaskInstanceChildLookupNoLock();
    }

    private void RebuildCarInstantParameterLookupNoLock() {
        // Fresh dictionaries replace the old ones, so stale entries from removed actions cannot
        // survive a rebuild.
        CarInstantParameterById = new Dictionary<string, CarInstantParameterIndexEntry>(StringComparer.Ordinal);
        CarInstantParameterIdsByActionId = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        for (var actionIndex = 0; actionIndex < CarInstantActions.Count; actionIndex++) AddCarInstantParameterLookupNoLock(CarInstantActions[actionIndex]);
    }

    private void RebuildTaskInstanceChildLookupNoLock() {
        TaskInstanceProcessById = new Dictionary<string, TaskInstanceProcessIndexEntry>(StringComparer.Ordinal);
        TaskInstanceActionById = new Dictionary<string, TaskInstanceActionIndexEntry>(StringComparer.Ordinal);
        TaskInstanceParameterById = new Dictionary<string, TaskInstanceParameterIndexEntry>(StringComparer.Ordinal);
        TaskProcessIdsByTaskId = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        TaskActionIdsByTaskId = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        TaskParameterIdsByTaskId = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        for (var taskIndex = 0; taskIndex < TaskInstances.Count; taskIndex++) AddTaskInstanceChildLookupNoLock(TaskInstances[taskIndex]);
    }

    private void SyncCarInstantParameterLookupNoLock(CarInstantAction action) {
        RemoveCarInstantParameterLookupNoLock(action.Id);
        AddCarInstantParameterLookupNoLock(action);
    }

    /// <summary>
    /// Actions with blank ids and parameters with blank ids are skipped. The id set is created on
    /// the first indexed parameter, so an action with none gets no entry. If two actions share a
    /// parameter id, the later one owns the lookup key and removing either action deletes it.
    /// </summary>
    private void AddCarInstantParameterLookupNoLock(CarInstantAction action) {
        if (string.IsNullOrWhiteSpace(action.Id)) return;

        HashSet<string> ids = null;
        var parameters = action.CarInstantParameters;
        for (var index = 0; index < parameters.Count; index++) {
            var parameter = parameters[index];
            if (string.IsNullOrWhiteSpace(parameter.Id)) continue;
            CarInstantParameterById[parameter.Id] = new CarInstantParameterIndexEntry(action, parameter);
            (ids ??= GetOrAddSet(CarInstantParameterIdsByActionId, action.Id)).Add(parameter.Id);
        }
    }

    private void RemoveCarInstantParameterLookupNoLock(string actionId) {
        RemoveLookupIds(CarInstantParameterById, CarInstantParameterIdsByActionId, actionId);
    }

    private void SyncTaskInstanceChildLookupNoLock(TaskInstance taskInstance) {
        RemoveTaskInstanceChildLookupNoLock(taskInstance.Id);
        AddTaskInstanceChildLookupNoLock(taskInstance);
    }

    /// <summary>
    /// Walks tasks, then processes, actions and parameters. A process with a blank id is not
    /// indexed but its actions still are. Parameter entries record the task and action but not the
    /// process.
    /// </summary>
    private void AddTaskInstanceChildLookupNoLock(TaskInstance taskInstance) {
        if (string.IsNullOrWhiteSpace(taskInstance.Id)) return;

        HashSet<string> processIds = null;
        HashSet<string> actionIds = null;
        HashSet<string> parameterIds = null;
        var processes = taskInstance.TaskInstanceProcesses;
        for (var processIndex = 0; processIndex < processes.Count; processIndex++) {
            var process = processes[processIndex];
            if (!string.IsNullOrWhiteSpace(process.Id)) {
                TaskInstanceProcessById[process.Id] = new TaskInstanceProcessIndexEntry(taskInstance, process);
                (processIds ??= GetOrAddSet(TaskProcessIdsByTaskId, taskInstance.Id)).Add(process.Id);
            }

            var actions = process.TaskInstanceActions;
            for (var actionIndex = 0; actionIndex < actions.Count; actionIndex++) {
                var action = actions[actionIndex];
                if (!string.IsNullOrWhiteSpace(action.Id)) {
                    TaskInstanceActionById[action.Id] = new TaskInstanceActionIndexEntry(taskInstance, process, action);
                    (actionIds ??= GetOrAddSet(TaskActionIdsByTaskId, taskInstance.Id)).Add(action.Id);
                }

                var parameters = action.TaskInstanceParameters;
                for (var parameterIndex = 0; parameterIndex < parameters.Count; parameterIndex++) {
                    var parameter = parameters[parameterIndex];
                    if (string.IsNullOrWhiteSpace(parameter.Id)) continue;
                    TaskInstanceParameterById[parameter.Id] = new TaskInstanceParameterIndexEntry(taskInstance, action, parameter);
                    (parameterIds ??= GetOrAddSet(TaskParameterIdsByTaskId, taskInstance.Id)).Add(parameter.Id);
                }
            }
        }
    }

    private void RemoveTaskInstanceChildLookupNoLock(string taskInstanceId) {
        RemoveLookupIds(TaskInstanceProcessById, TaskProcessIdsByTaskId, taskInstanceId);
        RemoveLookupIds(TaskInstanceActionById, TaskActionIdsByTaskId, taskInstanceId);
        RemoveLookupIds(TaskInstanceParameterById, TaskParameterIdsByTaskId, taskInstanceId);
    }

    private static void RemoveLookupIds<TValue>(Dictionary<string, TValue> lookup, Dictionary<string, HashSet<string>> idsByOwnerId, string ownerId) {
        // A blank owner id or one with no recorded set is a no-op; otherwise the owner's set is
        // removed first and then each child key it lists.
        if (string.IsNullOrWhiteSpace(ownerId) || !idsByOwnerId.Remove(ownerId, out var ids)) return;
        foreach (var id in ids) _ = lookup.Remove(id);
    }

    /// <summary>
    /// When an id is given and differs from the object's id, including a null object, returns a
    /// placeholder CarType with that id and an empty code. Otherwise returns carType unchanged,
    /// possibly null.
    /// </summary>
    private static CarType ResolveCarType(string carTypeId, CarType carType) => !string.IsNullOrWhiteSpace(carTypeId) && carType?.Id != carTypeId
        ? new CarType { Id = carTypeId, Code = string.Empty }
        : carType;

    private static TValue ResolveLookupValue<TValue>(Dictionary<string, TValue> lookup, string id) where TValue : class =>
        string.IsNullOrWhiteSpace(id) ? null : lookup.GetValueOrDefault(id);

    /// <summary>
    /// Tries the id as an id, then as a code, then the object's id and code. For example, "N5"
    /// stored only as a code misses the first lookup and hits the second.
    /// </summary>
    private Node ResolveNodeReference(string nodeId, Node node) =>
        ResolveLookupValue(NodeById, nodeId)
        ?? ResolveLookupValue(NodeByCode, nodeId)
        ?? ResolveLookupValue(NodeById, node?.Id)
        ?? ResolveLookupValue(NodeByCode, node?.Code);

    private Edge ResolveEdgeReference(string edgeId, Edge edge) =>
        ResolveLookupValue(EdgeById, edgeId)
        ?? ResolveLookupValue(EdgeByCode, edgeId)
        ?? ResolveLookupValue(EdgeById, edge?.Id)
        ?? ResolveLookupValue(EdgeByCode, edge?.Code);

    /// <summary>
    /// Trims each entry, drops blank ones, keeps "-" and "#" literally, and otherwise uses the
    /// resolved id or the trimmed text. Null or empty input is returned as is, and the same array
    /// is returned when nothing changes.
    /// </summary>
    internal static string[] NormalizeRouteRefs<TRef>(string[] refs, Func<string, TRef> resolve) where TRef : SyncModel {
        if (refs == null || refs.Length == 0) return refs;

        List<string> normalized = null;
        for (var index = 0; index < refs.Length; index++) {
            var value = refs[index]?.Trim();
            string normalizedValue = value switch {
                null or "" => null,
                "-" or "#" => value,
                _ => resolve(value)?.Id ?? value
            };
            if (normalized == null) {
                // The list is allocated only at the first entry that changes or is dropped, then
                // earlier entries are copied. For example, ["A", " B", ""] with B resolving to b1
                // gives ["A", "b1"].
                if (normalizedValue != null && string.Equals(normalizedValue, refs[index], StringComparison.Ordinal)) continue;
                normalized = new List<string>(refs.Length);
                for (var copyIndex = 0; copyIndex < index; copyIndex++) normalized.Add(refs[copyIndex]);
            }

            if (normalizedValue != null) normalized.Add(normalizedValue);
        }

        return normalized != null ? normalized.ToArray() : refs;
    }

    /// <summary>
    /// Charge, standby and avoid references resolve by id only, with no code fallback.
    /// </summary>
    private Charge ResolveChargeReference(string chargeId, Charge charge) =>
        ResolveLookupValue(ChargeById, chargeId) ?? ResolveLookupValue(ChargeById, charge?.Id);

    private Standby ResolveStandbyReference(string standbyId, Standby standby) =>
        ResolveLookupValue(StandbyById, standbyId) ?? ResolveLookupValue(StandbyById, standby?.Id);

    private Avoid ResolveAvoidReference(string avoidId, Avoid avoid) =>
        ResolveLookupValue(AvoidById, avoidId) ?? ResolveLookupValue(AvoidById, avoid?.Id);

    /// <summary>
    /// Compacts the list in place, keeping order. Nulls and items whose id is not in dict are
    /// dropped, and kept items become the dict's instance. For example, [a, b, c] with only a and c
    /// in dict gives [a', c'] and RemoveRange(2, 1).
    /// </summary>
    private static void ReplaceById<T>(List<T> items, Dictionary<string, T> dict, Func<T, string> idSelector) {
        var keep = 0;
        for (var i = 0; i < items.Count; i++) {
            var current = items[i];
            if (current != null && dict.TryGetValue(idSelector(current), out var latest))
                items[keep++] = latest;
        }

        items.RemoveRange(keep, items.Count - keep);
    }
}
