/*
 * Keeps DataService's in-memory indexes in step as cars, traffic and tasks change. It covers node
 * and edge occupancy, active traffic per car, route references per node and edge, per-car task and
 * instant-action lists, and sorted dispatchable-car lookups. Members ending in NoLock take no lock
 * themselves and change shared dictionaries and lists in place. Car removal clears occupancy on
 * the node or edge model, drops lookup entries, finishes traffic, marks finished traffic as
 * capture-dirty and touches the traffic snapshot. Dispatchable lookups hold arrays that are
 * replaced rather than edited, and they keep the relative order of DispatchableCars.
 */
using WELBEZO.Core.Extensions;
using WELBEZO.Core.Helpers;
using WELBEZO.Data.Models.Base;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Flow;
using WELBEZO.Data.Models.Instant;
using Common.Service.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace WELBEZO.Core.Services.Data;

/// <summary>
/// 資料服務。
/// </summary>
internal sealed partial class DataService
{
    /// <summary>
    /// Swaps in three empty ordinal dictionaries and clears the initialized flag, so anything
    /// checking IsCarRouteReferenceIndexInitialized sees the index as not built.
    /// </summary>
    internal void ResetCarRouteReferenceIndexNoLock()
    {
        CarRouteReferenceByNodeId = new(StringComparer.Ordinal);
        CarRouteReferenceByEdgeId = new(StringComparer.Ordinal);
        CarRouteReferenceStateByCarId = new(StringComparer.Ordinal);
        IsCarRouteReferenceIndexInitialized = false;
    }

    /// <summary>
    /// GetValueRefOrAddDefault finds or inserts the key in one hash lookup. A newly added slot
    /// holds null, which ??= replaces with a new list written back through the ref, so the caller
    /// and the dictionary share that list.
    /// </summary>
    private static List<TItem> GetOrAddList<TKey, TItem>(Dictionary<TKey, List<TItem>> lookup, TKey key)
    {
        ref var existing = ref CollectionsMarshal.GetValueRefOrAddDefault(lookup, key, out _);
        return existing ??= [];
    }

    /// <summary>
    /// Works the same way as GetOrAddList, but a new slot gets an ordinal HashSet.
    /// </summary>
    private static HashSet<string> GetOrAddSet<TKey>(Dictionary<TKey, HashSet<string>> lookup, TKey key)
    {
        ref var existing = ref CollectionsMarshal.GetValueRefOrAddDefault(lookup, key, out _);
        return existing ??= new HashSet<string>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Blank or whitespace ids are ignored. Otherwise the id leaves both the state map and the
    /// dirty set, and an id missing from either is a no-op.
    /// </summary>
    private static void RemoveCaptureStateNoLock<TState>(
        string id,
        Dictionary<string, TState> states,
        HashSet<string> dirtyIds)
    {
        if (string.IsNullOrWhiteSpace(id))
            return;

        _ = states.Remove(id);
        _ = dirtyIds.Remove(id);
    }

    /// <summary>
    /// Builds a new dictionary with the source's count as capacity and the same comparer, so key
    /// lookups behave as in the source. Each value passes through SnapshotHelper.FreezeList.
    /// </summary>
    private static Dictionary<TKey, IReadOnlyList<TItem>> FreezeLookup<TKey, TItem>(Dictionary<TKey, List<TItem>> source)
        where TItem : class
    {
        var frozen = new Dictionary<TKey, IReadOnlyList<TItem>>(source.Count, source.Comparer);

        foreach (var item in source)
            frozen[item.Key] = SnapshotHelper.FreezeList(item.Value);

        return frozen;
    }

    /// <summary>
    /// Drops every model for which ShouldRemoveDelayedModel(model, time) holds and calls onRemoved
    /// for each one before it goes. The callback runs inside the RemoveAll predicate, so it must
    /// not change the models list. Returns true when at least one model was removed.
    /// </summary>
    private static bool RemoveDelayedModelsNoLock<TModel>(List<TModel> models, DateTime time, Action<TModel> onRemoved = null)
        where TModel : SyncModel
    {
        return models.RemoveAll(model =>
        {
            if (!ShouldRemoveDelayedModel(model, time))
                return false;

            onRemoved?.Invoke(model);
            return true;
        }) > 0;
    }

    /// <summary>
    /// Maps node id and edge id to the car on it. Blank node ids and null or empty edge ids are
    /// skipped. When two cars report the same id, the later car in enabledCars wins because the
    /// indexer overwrites.
    /// </summary>
    private static TrafficOccupyLookup BuildTrafficOccupyLookup(IReadOnlyList<Car> enabledCars)
    {
        var nodeOccupyLookup = new Dictionary<string, Car>(enabledCars.Count, StringComparer.Ordinal);
        var edgeOccupyLookup = new Dictionary<string, Car>(enabledCars.Count, StringComparer.Ordinal);

        foreach (var car in enabledCars)
        {
            if (!string.IsNullOrWhiteSpace(car.CurrNodeId))
                nodeOccupyLookup[car.CurrNodeId] = car;

            var currentEdgeId = GetCurrentOccupyEdgeId(car);
            if (currentEdgeId is { Length: > 0 })
                edgeOccupyLookup[currentEdgeId] = car;
        }

        return new TrafficOccupyLookup(nodeOccupyLookup, edgeOccupyLookup);
    }

    /// <summary>
    /// The initializer's result counts as a change. Removing the current key inside foreach is
    /// allowed for Dictionary on .NET Core 3.0 and later. A node or edge is cleared only while it
    /// still names this car, but the lookup entry is dropped either way.
    /// </summary>
    private bool RemoveCarOccupyNoLock(Car car, DateTime now)
    {
        var removed = EnsureOccupyLookupInitializedNoLock();

        foreach (var pair in OccupyNodeLookup)
        {
            if (pair.Value.Id != car.Id)
                continue;

            if (NodeById.TryGetValue(pair.Key, out var node) && node.OccupyCarId == car.Id)
                ClearNodeOccupy(node, now);

            _ = OccupyNodeLookup.Remove(pair.Key);
            removed = true;
        }

        foreach (var pair in OccupyEdgeLookup)
        {
            if (pair.Value.Id != car.Id)
                continue;

            if (EdgeById.TryGetValue(pair.Key, out var edge) && edge.OccupyCarId == car.Id)
                ClearEdgeOccupy(edge, now);

            _ = OccupyEdgeLookup.Remove(pair.Key);
            removed = true;
        }

        return removed;
    }

    /// <summary>
    /// Runs the shared helper once for nodes and once for edges; |= makes sure both passes run even
    /// after the first has removed something.
    /// </summary>
    private bool RemoveCarsOccupyNoLock(HashSet<string> carIds, DateTime now)
    {
        var removed = false;

        removed |= RemoveCarsOccupyLookupNoLock(
            OccupyNodeLookup,
            carIds,
            NodeById,
            static node => node.OccupyCarId,
            static node => node.OccupyCar,
            ClearNodeOccupy,
            now);

        removed |= RemoveCarsOccupyLookupNoLock(
            OccupyEdgeLookup,
            carIds,
            EdgeById,
            static edge => edge.OccupyCarId,
            static edge => edge.OccupyCar,
            ClearEdgeOccupy,
            now);

        return removed;
    }

    /// <summary>
    /// Each lookup entry whose car is in carIds is removed. The resource itself is cleared only
    /// when its own occupant, by id or by car object, is also in the set, so a resource already
    /// taken by another car keeps that car.
    /// </summary>
    private static bool RemoveCarsOccupyLookupNoLock<TResource>(
        Dictionary<string, Car> occupyLookup,
        HashSet<string> carIds,
        IReadOnlyDictionary<string, TResource> resourcesById,
        Func<TResource, string> carIdSelector,
        Func<TResource, Car> carSelector,
        Action<TResource, DateTime> clearOccupy,
        DateTime now)
        where TResource : class
    {
        var removed = false;

        foreach (var pair in occupyLookup)
        {
            if (!carIds.Contains(pair.Value.Id))
                continue;

            if (resourcesById.TryGetValue(pair.Key, out var resource) &&
                IsOccupyCarInSet(carIds, carIdSelector(resource), carSelector(resource)))
            {
                clearOccupy(resource, now);
            }
            _ = occupyLookup.Remove(pair.Key);
            removed = true;
        }

        return removed;
    }

    /// <summary>
    /// Checks the id string first, then the car object's Id; blank values never match. For example,
    /// carId "" with car.Id "A" and set {A} returns true.
    /// </summary>
    private static bool IsOccupyCarInSet(HashSet<string> carIds, string carId, Car car)
    {
        if (!string.IsNullOrWhiteSpace(carId) && carIds.Contains(carId))
            return true;

        return !string.IsNullOrWhiteSpace(car?.Id) && carIds.Contains(car.Id);
    }

    /// <summary>
    /// Returns false without touching the snapshot when the car has no index entry.
    /// </summary>
    private bool RemoveCarTrafficEntriesNoLock(Car car, DateTime now)
    {
        var removed = false;

        EnsureTrafficLookupInitializedNoLock();

        if (!ActiveTrafficByCarId.TryGetValue(car.Id, out var trafficEntries))
        {
            return false;
        }

        // Walks the list backward and acts only on entries where the car is FromCarId or ToCarId.
        // Each match leaves the index, and only when TryFinishTraffic reports true is its id
        // marked capture-dirty.
        for (var index = trafficEntries.Count - 1; index >= 0; index--)
        {
            var trafficEntry = trafficEntries[index];
            if (!string.Equals(trafficEntry.FromCarId, car.Id, StringComparison.Ordinal)
                && !string.Equals(trafficEntry.ToCarId, car.Id, StringComparison.Ordinal))
            {
                continue;
            }

            RemoveTrafficFromIndexNoLock(trafficEntry);
            if (TryFinishTraffic(trafficEntry, now))
                MarkCarTrafficUpdateCaptureDirtyNoLock(trafficEntry.Id);
            removed = true;
        }

        // The snapshot is touched once, after all removals, not per entry.
        if (removed)
            TouchTrafficSnapshotNoLock();

        return removed;
    }

    /// <summary>
    /// Unlike the single-car path, this does not call EnsureTrafficLookupInitializedNoLock, and it
    /// returns false at once when the index is empty. Matching entries are gathered first and
    /// removed in a second pass.
    /// </summary>
    private bool RemoveCarsTrafficEntriesNoLock(HashSet<string> carIds, DateTime now)
    {
        if (ActiveTrafficByCarId.Count == 0)
        {
            return false;
        }

        // Both collections are allocated only on first need. A null list at the end means no car
        // in the set had entries.
        List<CarTraffic> uniqueTrafficEntries = null;
        HashSet<string> processedTrafficIds = null;

        foreach (var indexEntry in ActiveTrafficByCarId)
        {
            if (!carIds.Contains(indexEntry.Key))
            {
                continue;
            }

            var trafficEntries = indexEntry.Value;
            for (var entryIndex = 0; entryIndex < trafficEntries.Count; entryIndex++)
            {
                var trafficEntry = trafficEntries[entryIndex];
                uniqueTrafficEntries ??= [];

                // An entry without an Id cannot be deduplicated, so it is added each time it is
                // reached.
                if (string.IsNullOrWhiteSpace(trafficEntry.Id))
                {
                    uniqueTrafficEntries.Add(trafficEntry);
                    continue;
                }

                // Deduplication by Id makes an entry reached through several car ids in the set
                // get finished and marked only once.
                processedTrafficIds ??= new HashSet<string>(StringComparer.Ordinal);
                if (processedTrafficIds.Add(trafficEntry.Id))
                {
                    uniqueTrafficEntries.Add(trafficEntry);
                }
            }
        }

        if (uniqueTrafficEntries == null)
        {
            return false;
        }

        for (var index = 0; index < uniqueTrafficEntries.Count; index++)
        {
            var trafficEntry = uniqueTrafficEntries[index];
            RemoveTrafficFromIndexNoLock(trafficEntry);
            if (TryFinishTraffic(trafficEntry, now))
                MarkCarTrafficUpdateCaptureDirtyNoLock(trafficEntry.Id);
        }
        // One snapshot touch covers the whole batch.
        TouchTrafficSnapshotNoLock();
        return true;
    }

    private void AddCarsReferencingNodeNoLock(
        HashSet<string> result,
        string nodeId)
    {
        AddCarsReferencingNoLock(result, nodeId, CarRouteReferenceByNodeId);
    }

    private void AddCarsReferencingEdgeNoLock(
        HashSet<string> result,
        string edgeId)
    {
        AddCarsReferencingNoLock(result, edgeId, CarRouteReferenceByEdgeId);
    }

    /// <summary>
    /// Unions into result the car ids recorded under the key, keeping only ids that resolve in
    /// CarById to an enabled car. A blank key or an unknown key adds nothing.
    /// </summary>
    private void AddCarsReferencingNoLock(
        HashSet<string> result,
        string id,
        Dictionary<string, HashSet<string>> lookup)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return;
        }

        if (!lookup.TryGetValue(id, out var carIds))
            return;

        foreach (var carId in carIds)
        {
            if (!CarById.TryGetValue(carId, out var car) || !car.IsEnable)
                continue;

            _ = result.Add(carId);
        }
    }

    /// <summary>
    /// Keeps the car's tasks in an execute state and sorts them with CompareTaskExecutionOrder.
    /// </summary>
    private List<TaskInstance> BuildExecuteTaskInstancesByCarIdNoLock(string carId)
        => BuildItemsByCarIdNoLock(
            TaskInstances,
            carId,
            static task => task.CarId,
            static task => task.State.IsTaskInstanceExecuteState(),
            CompareTaskExecutionOrder);

    /// <summary>
    /// Returns all of the car's tasks in TaskInstances order, with no filter and no sort.
    /// </summary>
    private List<TaskInstance> BuildTaskInstancesByCarIdNoLock(string carId)
        => BuildItemsByCarIdNoLock(
            TaskInstances,
            carId,
            static task => task.CarId);

    /// <summary>
    /// Works like the task variant, using instant-action execute states and
    /// CompareCarInstantActionExecutionOrder.
    /// </summary>
    private List<CarInstantAction> BuildExecuteCarInstantActionsByCarIdNoLock(string carId)
        => BuildItemsByCarIdNoLock(
            CarInstantActions,
            carId,
            static action => action.CarId,
            static action => action.State.IsCarInstantActionExecuteState(),
            CompareCarInstantActionExecutionOrder);

    /// <summary>
    /// Uses a linear scan with ordinal equality, so a null carId matches items whose car id is
    /// null. Initial capacity is capped by DirtyOccupyTrafficFullRefreshThreshold. List.Sort is
    /// unstable, so items the comparer ranks equal may change order.
    /// </summary>
    private static List<TItem> BuildItemsByCarIdNoLock<TItem>(
        IReadOnlyList<TItem> source,
        string carId,
        Func<TItem, string> carIdSelector,
        Func<TItem, bool> predicate = null,
        Comparison<TItem> comparer = null)
    {
        var result = new List<TItem>(Math.Min(source.Count, DirtyOccupyTrafficFullRefreshThreshold));

        for (var index = 0; index < source.Count; index++)
        {
            var item = source[index];
            if (!string.Equals(carIdSelector(item), carId, StringComparison.Ordinal))
                continue;

            if (predicate is not null && !predicate(item))
                continue;

            result.Add(item);
        }

        if (comparer is not null)
            result.Sort(comparer);

        return result;
    }

    /// <summary>
    /// Returns false when the owner index holds no tasks for the car.
    /// </summary>
    private bool SyncTaskIndexesForCarAvailabilityNoLock(string carId, bool isCarEnabled, bool isCarAvailable)
    {
        EnsureTaskOwnerIndexNoLock();

        return TaskInstancesByCarId.TryGetValue(carId, out var tasks)
            && SyncTaskIndexesForCarAvailabilityNoLock(tasks, isCarEnabled, isCarAvailable);
    }

    /// <summary>
    /// Incremental updates of the priority list are used only when it is not already dirty and the
    /// car has at most IncrementalDistributeTaskRefreshThreshold tasks. Otherwise any change just
    /// sets IsDistributeTaskInstancesDirty. The constraint index is synced for every task, but only
    /// tasks in a distribute state count as a change.
    /// </summary>
    private bool SyncTaskIndexesForCarAvailabilityNoLock(
        IReadOnlyList<TaskInstance> tasks,
        bool isCarEnabled,
        bool isCarAvailable)
    {
        var canSyncDistributeIndexIncrementally = !IsDistributeTaskInstancesDirty
            && tasks.Count <= IncrementalDistributeTaskRefreshThreshold;
        var changed = false;

        for (var index = 0; index < tasks.Count; index++)
        {
            var task = tasks[index];
            if (!SyncTaskIndexForCarEnableStateNoLock(task, isCarEnabled))
                continue;

            changed = true;
            if (canSyncDistributeIndexIncrementally)
                SyncDistributeTaskInstanceForCarAvailabilityNoLock(task, isCarAvailable);
        }

        if (!changed)
            return false;

        if (!canSyncDistributeIndexIncrementally)
            IsDistributeTaskInstancesDirty = true;

        return changed;
    }

    /// <summary>
    /// When the constraint index exists, an enabled car resyncs the task's entry and a disabled car
    /// removes it. The return value depends only on whether the task is in a distribute state.
    /// </summary>
    private bool SyncTaskIndexForCarEnableStateNoLock(TaskInstance task, bool isCarEnabled)
    {
        if (IsTaskConstraintIndexInitialized)
        {
            if (isCarEnabled)
                SyncTaskConstraintIndexNoLock(task);
            else
                RemoveTaskConstraintIndexCoreNoLock(task.Id);
        }

        return task.State.IsTaskInstanceDistributeState();
    }

    /// <summary>
    /// Removes every entry with the task's id, then, if the car is available, reinserts the task at
    /// its TaskOrder position. A negative BinarySearch result is complemented to get the insertion
    /// point. An exact match inserts at the matched slot. The list must already be sorted by
    /// TaskOrder.
    /// </summary>
    private void SyncDistributeTaskInstanceForCarAvailabilityNoLock(TaskInstance task, bool isCarAvailable)
    {
        var distributeTasks = DistributeTaskInstancesByPriority;
        _ = distributeTasks.RemoveAll(item => item.Id == task.Id);

        if (!isCarAvailable)
            return;

        var insertIndex = distributeTasks.BinarySearch(task, TaskOrder);
        distributeTasks.Insert(insertIndex < 0 ? ~insertIndex : insertIndex, task);
    }

    /// <summary>
    /// Rebuilds the priority list from DistributeTaskInstanceLookup, skipping tasks whose owner is
    /// unavailable, then sorts by execution order.
    /// </summary>
    private List<TaskInstance> BuildDistributeTaskInstancesByPriorityNoLock()
    {
        var result = new List<TaskInstance>(DistributeTaskInstanceLookup.Count);

        foreach (var task in DistributeTaskInstanceLookup.Values)
        {
            if (IsUnavailableDistributeTaskOwnerNoLock(task.CarId))
                continue;

            result.Add(task);
        }

        result.Sort(CompareTaskExecutionOrder);
        return result;
    }

    /// <summary>
    /// Counts enabled cars before carsIndex in Cars. This gives the car's slot in EnabledCars when
    /// that list keeps Cars' order. For example, with Cars [A on, B off, C on], carsIndex 2 returns
    /// 1.
    /// </summary>
    private int FindEnabledInsertIndexNoLock(int carsIndex)
    {
        var index = 0;

        for (var i = 0; i < carsIndex && i < Cars.Count; i++)
        {
            if (Cars[i].IsEnable)
                index++;
        }

        return index;
    }

    /// <summary>
    /// Does the same counting one level down: dispatchable cars before enabledIndex in EnabledCars.
    /// </summary>
    private int FindDispatchableInsertIndexNoLock(int enabledIndex)
    {
        var index = 0;

        for (var i = 0; i < enabledIndex && i < EnabledCars.Count; i++)
        {
            if (EnabledCars[i].IsDispatchable())
                index++;
        }

        return index;
    }

    /// <summary>
    /// A car without CurrNodeId gets no entries at all, even if it has a type. The type and
    /// node-type lookups also need CarTypeId.
    /// </summary>
    private void AddDispatchableCarLookupNoLock(Car car)
    {
        if (string.IsNullOrWhiteSpace(car.CurrNodeId))
        {
            return;
        }

        AddDispatchableCarLookupItemNoLock(DispatchableCarsByCurrNodeId, car.CurrNodeId, car);

        if (string.IsNullOrWhiteSpace(car.CarTypeId))
        {
            return;
        }

        AddDispatchableCarLookupItemNoLock(DispatchableCarsByCarTypeId, car.CarTypeId, car);
        AddDispatchableCarLookupItemNoLock(
            DispatchableCarsByCurrNodeIdAndCarTypeId,
            (car.CurrNodeId, car.CarTypeId),
            car);
    }

    private void RemoveDispatchableCarIndexNoLock(Car car, string previousCurrNodeId = null, string previousCarTypeId = null)
    {
        // The key stored in _dispatchableKeys overrides the passed previous ids, so entries filed
        // under the car's old node and type are found even after the car changed.
        if (_dispatchableKeys.Remove(car.Id, out var oldKey))
        {
            previousCurrNodeId = oldKey.Item2;
            previousCarTypeId = oldKey.Item3;
        }

        _ = RemoveIndexedCarNoLock(DispatchableCars, car.Id);
        RemoveDispatchableCarLookupNoLock(car, previousCurrNodeId, previousCarTypeId);
    }

    /// <summary>
    /// Copy-on-write: a new array replaces the stored value, and the old array is never edited, so
    /// holders of an earlier array see fixed contents. The same instance already in its slot is a
    /// no-op, and another instance with the same id is replaced in place.
    /// </summary>
    private void AddDispatchableCarLookupItemNoLock<TKey>(
        Dictionary<TKey, IReadOnlyList<Car>> lookup,
        TKey key,
        Car car)
    {
        var previousCars = lookup.TryGetValue(key, out var cars)
            ? cars
            : Array.Empty<Car>();
        var previousIndex = FindIndexedCarIndex(previousCars, car.Id);

        if (previousIndex >= 0 && ReferenceEquals(previousCars[previousIndex], car))
        {
            return;
        }

        var insertIndex = previousIndex >= 0
            ? previousIndex
            : FindDispatchableLookupInsertIndexNoLock(previousCars, car.Id);
        // The array grows by one only when the car was not already present. For example, [A, C]
        // with B inserted at 1 becomes A, B, C, with later items shifted by one.
        var nextCars = new Car[previousCars.Count + (previousIndex < 0 ? 1 : 0)];

        for (var i = 0; i < insertIndex; i++)
            nextCars[i] = previousCars[i];

        nextCars[insertIndex] = car;

        for (var i = insertIndex + 1; i < nextCars.Length; i++)
            nextCars[i] = previousCars[i - (previousIndex < 0 ? 1 : 0)];

        lookup[key] = nextCars;
    }

    /// <summary>
    /// Walks DispatchableCars in order and advances past each lookup car that appears there in the
    /// same order. On reaching carId it returns how many lookup cars precede it. For example,
    /// DispatchableCars [A, B, C], cars [A, C] and carId B give 1. An id not found appends at the
    /// end.
    /// </summary>
    private int FindDispatchableLookupInsertIndexNoLock(IReadOnlyList<Car> cars, string carId)
    {
        var index = 0;

        for (var i = 0; i < DispatchableCars.Count; i++)
        {
            var currentCarId = DispatchableCars[i].Id;
            if (string.Equals(currentCarId, carId, StringComparison.Ordinal))
            {
                return index;
            }

            if (index < cars.Count && string.Equals(cars[index].Id, currentCarId, StringComparison.Ordinal))
            {
                index++;
            }
        }

        return cars.Count;
    }

    private void RemoveDispatchableCarLookupNoLock(Car car, string previousCurrNodeId, string previousCarTypeId)
    {
        // Prefers the previous node and type ids so entries under old keys are removed after a
        // move or type change, and falls back to the current values.
        var currNodeId = string.IsNullOrWhiteSpace(previousCurrNodeId) ? car.CurrNodeId : previousCurrNodeId;
        if (string.IsNullOrWhiteSpace(currNodeId))
        {
            return;
        }

        RemoveDispatchableCarLookupItemNoLock(DispatchableCarsByCurrNodeId, currNodeId, car.Id);

        var carTypeId = string.IsNullOrWhiteSpace(previousCarTypeId) ? car.CarTypeId : previousCarTypeId;
        if (string.IsNullOrWhiteSpace(carTypeId))
        {
            return;
        }

        RemoveDispatchableCarLookupItemNoLock(DispatchableCarsByCarTypeId, carTypeId, car.Id);
        RemoveDispatchableCarLookupItemNoLock(
            DispatchableCarsByCurrNodeIdAndCarTypeId,
            (currNodeId, carTypeId),
            car.Id);
    }

    /// <summary>
    /// Copy-on-write removal that is a no-op for a missing key or car. Removing the last car
    /// deletes the key, so no empty arrays remain. For example, [A, B, C] without B copies slot 0
    /// to 0 and slot 2 to 1, giving [A, C].
    /// </summary>
    private static void RemoveDispatchableCarLookupItemNoLock<TKey>(
        Dictionary<TKey, IReadOnlyList<Car>> lookup,
        TKey key,
        string carId)
    {
        if (!lookup.TryGetValue(key, out var cars))
        {
            return;
        }

        var removeIndex = FindIndexedCarIndex(cars, carId);
        if (removeIndex < 0)
        {
            return;
        }

        if (cars.Count == 1)
        {
            _ = lookup.Remove(key);
            return;
        }

        var nextCars = new Car[cars.Count - 1];
        for (var i = 0; i < cars.Count; i++)
        {
            if (i == removeIndex)
            {
                continue;
            }

            nextCars[i < removeIndex ? i : i - 1] = cars[i];
        }

        lookup[key] = nextCars;
    }

    /// <summary>
    /// Removes only the first car with a matching id, and returns whether one was found.
    /// </summary>
    private static bool RemoveIndexedCarNoLock(List<Car> cars, string carId)
    {
        var index = FindIndexedCarIndex(cars, carId);
        if (index < 0)
        {
            return false;
        }

        cars.RemoveAt(index);
        return true;
    }

    /// <summary>
    /// Uses a linear ordinal search that returns the first match, or -1 when the id is absent.
    /// </summary>
    private static int FindIndexedCarIndex(IReadOnlyList<Car> cars, string carId)
    {
        for (var i = 0; i < cars.Count; i++)
        {
            if (string.Equals(cars[i].Id, carId, StringComparison.Ordinal))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Unlike GetActiveTrafficSnapshotNoLock, this does not ensure the lookup is initialized first.
    /// </summary>
    private List<CarTraffic> BuildActiveCarTrafficsByPriorityNoLock()
    {
        var result = ActiveTrafficLookup.Values.ToList();
        result.Sort(CompareActiveTrafficPriority);
        return result;
    }

    /// <summary>
    /// Returns a new unsorted list, so later changes to the lookup do not change its membership.
    /// </summary>
    private List<CarTraffic> GetActiveTrafficSnapshotNoLock()
    {
        EnsureTrafficLookupInitializedNoLock();
        return ActiveTrafficLookup.Values.ToList();
    }

    /// <summary>
    /// Earlier StartTime comes first, with CreateAt standing in when StartTime is null. Ties put
    /// the higher Count first because right is compared to left. For example, two entries starting
    /// together with counts 3 and 5 order the 5 first.
    /// </summary>
    private static int CompareActiveTrafficPriority(CarTraffic left, CarTraffic right)
    {
        var compare = (left.StartTime ?? left.CreateAt).CompareTo(right.StartTime ?? right.CreateAt);
        if (compare != 0)
        {
            return compare;
        }

        return right.Count.CompareTo(left.Count);
    }

    /// <summary>
    /// Keys use ordinal comparison, and a duplicate key keeps the last item's value. Capacity is at
    /// least DirtyOccupyTrafficFullRefreshThreshold even for a small source.
    /// </summary>
    private static Dictionary<string, TValue> BuildLookup<TItem, TValue>(
        IReadOnlyList<TItem> source,
        Func<TItem, string> keySelector,
        Func<TItem, TValue> valueSelector)
    {
        var result = new Dictionary<string, TValue>(Math.Max(DirtyOccupyTrafficFullRefreshThreshold, source.Count), StringComparer.Ordinal);

        for (var i = 0; i < source.Count; i++)
        {
            var item = source[i];
            result[keySelector(item)] = valueSelector(item);
        }

        return result;
    }
}
