/*
 * Keeps the service's derived state: cached per-car copies of diary and alarm records, sets of ids
 * whose update captures are stale, and lookup indexes that are reset empty and flagged dirty or
 * uninitialized so they can be rebuilt. Record snapshots are rebuilt only for cars marked dirty,
 * unless the all-dirty flag is set or the cache is empty. Owner indexes map an owner id to a
 * sorted item list, with a reverse map from item id to owner that sync and removal keep aligned.
 * None of these methods takes a lock; they read and write the partial class's shared fields
 * directly.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Common.Service.Models;
using WELBEZO.Core.Helpers;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Flow;
using WELBEZO.Data.Models.Instant;
using WELBEZO.Data.Models.Record;

namespace WELBEZO.Core.Services.Data;

internal sealed partial class DataService
{
    /// <summary>
    /// Walks the enabled cars in order and reuses each car's cached snapshot pair, capturing it
    /// again only when it is missing from CarRecordSnapshotByCarId. For example, with enabled cars
    /// A, B and C where only B is in DirtyCarRecordCarIds, the cached lists for A and C are reused
    /// and only B is captured again. The records are then concatenated in car order.
    /// </summary>
    private (IReadOnlyList<Diary> Diarys, IReadOnlyList<Alarm> Alarms) BuildCarRecordSnapshotsNoLock()
    {
        List<Car> cars = GetEnabledCarsNoLock();
        if (cars.Count == 0)
        {
            // With no enabled cars the whole cache and the dirty set are dropped, the all-dirty
            // flag ends false, and two empty arrays are returned.
            ResetCarRecordSnapshotStateNoLock(fullRefresh: false);
            return ([], []);
        }

        List<Diary>? diarys = null;
        List<Alarm>? alarms = null;
        // A full rebuild clears the cache; when the cache is already empty this branch only resets
        // the all-dirty flag.
        if (IsAllCarRecordSnapshotsDirty || CarRecordSnapshotByCarId.Count == 0)
        {
            CarRecordSnapshotByCarId.Clear();
            IsAllCarRecordSnapshotsDirty = false;
        }
        else
        {
            foreach (string carId in DirtyCarRecordCarIds)
            {
                CarRecordSnapshotByCarId.Remove(carId);
            }
        }

        // The dirty set is emptied on both branches. Cached entries for cars that are no longer
        // enabled stay in the dictionary but are never appended, because the loop visits enabled
        // cars only.
        DirtyCarRecordCarIds.Clear();
        for (int index = 0; index < cars.Count; index++)
        {
            Car car = cars[index];
            // On a cache hit the earlier snapshot is used as is, even if the car's lists changed,
            // unless its id was marked dirty before this call.
            if (!CarRecordSnapshotByCarId.TryGetValue(car.Id, out (IReadOnlyList<Diary> Diarys, IReadOnlyList<Alarm> Alarms) snapshots))
            {
                snapshots = CaptureCarRecordSnapshots(car);
                CarRecordSnapshotByCarId[car.Id] = snapshots;
            }

            AppendCarRecordSnapshots(ref diarys, snapshots.Diarys);
            AppendCarRecordSnapshots(ref alarms, snapshots.Alarms);
        }

        // The builders stay null when every car has empty lists, which yields empty arrays.
        // Otherwise ToArray hands out a copy, not the accumulating list.
        return (diarys?.ToArray() ?? [], alarms?.ToArray() ?? []);
    }
    private static (IReadOnlyList<Diary> Diarys, IReadOnlyList<Alarm> Alarms) CaptureCarRecordSnapshots(Car car)
    {
        return (
            CaptureCarRecordSnapshot(car.Diarys),
            CaptureCarRecordSnapshot(car.Alarms));
    }
    /// <summary>
    /// An empty source returns an empty collection without enumerating it. Otherwise null entries
    /// are dropped and the rest are copied, so later edits to the car's list do not show up in the
    /// snapshot.
    /// </summary>
    private static IReadOnlyList<TRecord> CaptureCarRecordSnapshot<TRecord>(List<TRecord> source) where TRecord : class
    {
        return source.Count == 0
            ? []
            : [.. source.Where(record => record is not null)];
    }
    /// <summary>
    /// Empty sources are skipped, so the target list is allocated only on the first non-empty
    /// source, sized to that source's count.
    /// </summary>
    private static void AppendCarRecordSnapshots<TRecord>(ref List<TRecord>? target, IReadOnlyList<TRecord> source) where TRecord : class
    {
        if (source.Count == 0)
        {
            return;
        }

        (target ??= new List<TRecord>(source.Count)).AddRange(source);
    }
    /// <summary>
    /// True when state shares at least one bit with flag.
    /// </summary>
    private static bool HasDirtyFlag(RuntimeReadSnapshotDirtyFlags state, RuntimeReadSnapshotDirtyFlags flag)
    {
        return (state & flag) != RuntimeReadSnapshotDirtyFlags.None;
    }
    /// <summary>
    /// Returns current unchanged when both lists have the same length and hold the same reference
    /// at every index. Otherwise it returns SnapshotHelper.FreezeList(source). For example, source
    /// [a, b] against current [a, b] returns current, while [a, c] or [a] produces a new result.
    /// Callers can therefore compare by reference to see whether anything changed.
    /// </summary>
    private static IReadOnlyList<T> FreezeIfChanged<T>(IReadOnlyList<T> source, IReadOnlyList<T> current) where T : class
    {
        if (source.Count != current.Count)
        {
            return SnapshotHelper.FreezeList(source);
        }

        for (int index = 0; index < source.Count; index++)
        {
            if (!ReferenceEquals(source[index], current[index]))
            {
                return SnapshotHelper.FreezeList(source);
            }
        }

        return current;
    }
    /// <summary>
    /// Same idea keyed by id: equal counts, and every source key found in current holding the same
    /// reference, means the key sets match, so current is returned. Any missing key or different
    /// reference yields SnapshotHelper.FreezeDictionary(source).
    /// </summary>
    private static IReadOnlyDictionary<string, T> FreezeIfChanged<T>(Dictionary<string, T> source, IReadOnlyDictionary<string, T> current) where T : class
    {
        if (source.Count != current.Count)
        {
            return SnapshotHelper.FreezeDictionary(source);
        }

        foreach (var (id, item) in source)
        {
            if (!current.TryGetValue(id, out T? currentItem) || !ReferenceEquals(item, currentItem))
            {
                return SnapshotHelper.FreezeDictionary(source);
            }
        }

        return current;
    }
    /// <summary>
    /// Empties the snapshot cache and dirty ids. When fullRefresh is true, the next build treats
    /// every car as dirty.
    /// </summary>
    private void ResetCarRecordSnapshotStateNoLock(bool fullRefresh)
    {
        CarRecordSnapshotByCarId.Clear();
        DirtyCarRecordCarIds.Clear();
        IsAllCarRecordSnapshotsDirty = fullRefresh;
    }
    /// <summary>
    /// Rebuilds every update-capture lookup from the current collections, then clears all dirty id
    /// sets and refresh flags, because the captures now match the live objects. The captures are
    /// built before the clearing, so no pending mark is lost.
    /// </summary>
    private void ResetUpdateCaptureStateNoLock()
    {
        // _pendingRecordCars is refilled with the ids of cars that currently hold at least one
        // diary or alarm.
        _pendingRecordCars.Clear();
        foreach (Car car in Cars)
        {
            if (car.Diarys.Count > 0 || car.Alarms.Count > 0)
            {
                _pendingRecordCars.Add(car.Id);
            }
        }

        // Runtime and route captures are kept in separate lookups so a car can be marked dirty
        // without its route, as includeRoute allows.
        CarCaptureById = BuildLookup(Cars, static car => car.Id, TaskInstanceHelper.CaptureRuntime);
        RouteCaptureById = BuildLookup(Cars, static car => car.Id, static car => TaskInstanceHelper.CaptureRoute(car));
        ResetCarExecutionCacheNoLock();
        InstantCaptureById = BuildLookup(CarInstantActions, static action => action.Id, TaskInstanceHelper.Capture);
        TaskCaptureById = BuildLookup(TaskInstances, static task => task.Id, TaskInstanceHelper.Capture);
        TrafficCaptureById = BuildLookup(CarTraffics, static traffic => traffic.Id, TaskInstanceHelper.CaptureTraffic);
        DirtyRuntimeCarIds.Clear();
        DirtyRouteCarIds.Clear();
        DirtyCarInstantActionIds.Clear();
        DirtyTaskInstanceIds.Clear();
        DirtyCarTrafficIds.Clear();
        UpdateCaptureRefreshFlags = UpdateCaptureDirtyFlags.None;
    }
    private bool HasUpdateCaptureRefreshFlagNoLock(UpdateCaptureDirtyFlags flag)
    {
        return (UpdateCaptureRefreshFlags & flag) != UpdateCaptureDirtyFlags.None;
    }
    /// <summary>
    /// Null, empty and whitespace ids are ignored; a repeated id collapses into the single HashSet
    /// entry.
    /// </summary>
    private static void AddDirtyIdNoLock(HashSet<string> dirtyIds, string? id)
    {
        if (!string.IsNullOrWhiteSpace(id))
        {
            dirtyIds.Add(id);
        }
    }
    /// <summary>
    /// With includeRoute false, only the runtime capture is marked stale and the route capture is
    /// left as it was.
    /// </summary>
    internal void MarkCarUpdateCaptureDirtyNoLock(string? carId, bool includeRoute = true)
    {
        AddDirtyIdNoLock(DirtyRuntimeCarIds, carId);
        if (includeRoute)
        {
            AddDirtyIdNoLock(DirtyRouteCarIds, carId);
        }
    }
    internal void MarkCarUpdateCaptureDirtyNoLock(IEnumerable<Car> cars, bool includeRoute = true)
    {
        foreach (Car car in cars)
        {
            MarkCarUpdateCaptureDirtyNoLock(car.Id, includeRoute);
        }
    }
    internal void MarkCarInstantActionUpdateCaptureDirtyNoLock(string? actionId)
    {
        AddDirtyIdNoLock(DirtyCarInstantActionIds, actionId);
    }
    internal void MarkTaskInstanceUpdateCaptureDirtyNoLock(string? taskInstanceId)
    {
        // The health version is bumped on every call, even when the id is blank and nothing is
        // added to the dirty set.
        _taskHealthVersion++;
        AddDirtyIdNoLock(DirtyTaskInstanceIds, taskInstanceId);
    }
    internal void MarkCarTrafficUpdateCaptureDirtyNoLock(string? trafficId)
    {
        AddDirtyIdNoLock(DirtyCarTrafficIds, trafficId);
    }
    /// <summary>
    /// Removal drops both the stored capture and any pending dirty mark for the id, so a later
    /// refresh does not look for it.
    /// </summary>
    private void RemoveCarUpdateCaptureStateNoLock(string carId, bool includeRoute = true)
    {
        RemoveCaptureStateNoLock(carId, CarCaptureById, DirtyRuntimeCarIds);
        if (includeRoute)
        {
            RemoveCaptureStateNoLock(carId, RouteCaptureById, DirtyRouteCarIds);
        }
    }
    private void RemoveCarInstantActionCaptureStateNoLock(string actionId)
    {
        RemoveCaptureStateNoLock(actionId, InstantCaptureById, DirtyCarInstantActionIds);
    }
    private void RemoveTaskInstanceCaptureStateNoLock(string taskInstanceId)
    {
        RemoveCaptureStateNoLock(taskInstanceId, TaskCaptureById, DirtyTaskInstanceIds);
    }
    private void RemoveCarTrafficCaptureStateNoLock(string trafficId)
    {
        RemoveCaptureStateNoLock(trafficId, TrafficCaptureById, DirtyCarTrafficIds);
        // Traffic removal also deletes the entry from CarTrafficById, which the other removal
        // helpers do not touch.
        RemoveLookupItemNoLock(CarTrafficById, trafficId);
    }
    /// <summary>
    /// Resets the runtime indexes one after another and rebuilds the update captures last.
    /// </summary>
    private void ResetRuntimeIndexNoLock()
    {
        ResetEnabledCarIndexNoLock();
        RebuildRuntimeChildLookupNoLock();
        ResetDistributeTaskInstanceIndexNoLock();
        // This call runs after ResetDistributeTaskInstanceIndexNoLock has emptied
        // TaskInstancesByCarId and TaskCarIdByTaskId and cleared IsTaskOwnerIndexInitialized.
        EnsureTaskOwnerIndexNoLock();
        ResetExecuteTaskIndexNoLock();
        ResetExecuteCarInstantActionIndexNoLock();
        ResetTaskConstraintIndexNoLock();
        ResetOccupyIndexNoLock();
        ResetTrafficIndexNoLock();
        ResetUpdateCaptureStateNoLock();
    }
    private void ResetEnabledCarIndexNoLock()
    {
        EnabledCars = [];
        IsEnabledCarsDirty = true;
        // The dispatchable index is reset together with the enabled-car list.
        ResetDispatchableCarIndexNoLock();
    }
    private void ResetDistributeTaskInstanceIndexNoLock()
    {
        // Each index is replaced with a new dictionary using ordinal comparison, and its
        // initialized flag is cleared or its dirty flag set.
        DistributeTaskInstanceLookup = new Dictionary<string, TaskInstance>(StringComparer.Ordinal);
        DistributeTaskInstancesByPriority = [];
        IsDistributeTaskInstanceLookupInitialized = false;
        IsDistributeTaskInstancesDirty = true;
        TaskInstancesByCarId = new Dictionary<string, List<TaskInstance>>(StringComparer.Ordinal);
        TaskCarIdByTaskId = new Dictionary<string, string>(StringComparer.Ordinal);
        IsTaskOwnerIndexInitialized = false;
    }
    private void ResetExecuteTaskIndexNoLock()
    {
        _dirtyExecuteTaskOwners.Clear();
        ExecuteTaskInstancesByCarId = new Dictionary<string, List<TaskInstance>>(StringComparer.Ordinal);
        ExecuteTaskOwnerByTaskId = new Dictionary<string, string>(StringComparer.Ordinal);
        IsExecuteTaskIndexInitialized = false;
        ReservedAvoidEntryByTaskId = new Dictionary<string, ReservedAvoidIndexEntry>(StringComparer.Ordinal);
        ReservedAvoidTasksByNode = new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        IsReservedAvoidIndexInitialized = false;
    }
    private void ResetExecuteCarInstantActionIndexNoLock()
    {
        _dirtyExecuteInstantOwners.Clear();
        ExecuteCarInstantActionsByCarId = new Dictionary<string, List<CarInstantAction>>(StringComparer.Ordinal);
        ExecuteCarInstantOwnerByActionId = new Dictionary<string, string>(StringComparer.Ordinal);
        IsExecuteCarInstantActionIndexInitialized = false;
    }
    private void ResetOccupyIndexNoLock()
    {
        OccupyNodeLookup = new Dictionary<string, Car>(StringComparer.Ordinal);
        OccupyEdgeLookup = new Dictionary<string, Car>(StringComparer.Ordinal);
        // Resetting occupancy also resets the car route reference index, and
        // IsOccupyTrafficApplied goes false until FinalizeOccupyAndTrafficRefreshNoLock runs.
        ResetCarRouteReferenceIndexNoLock();
        DirtyOccupyTrafficCarIds = new HashSet<string>(StringComparer.Ordinal);
        OccupyTrafficRefreshFlags = OccupyTrafficRefreshState.None;
        IsOccupyTrafficApplied = false;
        IsOccupyLookupInitialized = false;
    }
    private void ResetTrafficIndexNoLock()
    {
        ActiveTrafficLookup = [];
        ActiveTrafficByCarId = new Dictionary<string, List<CarTraffic>>(StringComparer.Ordinal);
        ActiveTrafficByPriority = [];
        IsActiveTrafficByPriorityDirty = true;
        IsTrafficLookupInitialized = false;
    }
    /// <summary>
    /// Clear leaves the execution cache empty, whereas ResetCarExecutionCacheNoLock refills it with
    /// CaptureExecution for every car in Cars.
    /// </summary>
    private void ClearCarExecutionCacheNoLock()
    {
        CarExecutionById = new Dictionary<string, TaskInstanceHelper.ExecutionState>(StringComparer.Ordinal);
    }
    private void ResetCarExecutionCacheNoLock()
    {
        CarExecutionById = BuildLookup(
            Cars,
            static car => car.Id,
            static car => TaskInstanceHelper.CaptureExecution(car));
    }
    private void ClearOccupyTrafficDirtyStateNoLock()
    {
        DirtyOccupyTrafficCarIds.Clear();
        OccupyTrafficRefreshFlags = OccupyTrafficRefreshState.None;
    }
    private bool HasOccupyTrafficRefreshStateNoLock(OccupyTrafficRefreshState state)
    {
        return (OccupyTrafficRefreshFlags & state) != OccupyTrafficRefreshState.None;
    }
    private void MarkOccupyTrafficRefreshStateNoLock(OccupyTrafficRefreshState state)
    {
        // Flags accumulate by OR until ClearOccupyTrafficDirtyStateNoLock resets them to None.
        OccupyTrafficRefreshFlags |= state;
    }
    private void TouchOccupyTrafficVersionNoLock()
    {
        OccupyTrafficVersion++;
    }
    /// <summary>
    /// Builds the route reference index once, from every car in Cars, and returns early on later
    /// calls while the initialized flag stays set.
    /// </summary>
    private void EnsureCarRouteReferenceIndexNoLock()
    {
        if (IsCarRouteReferenceIndexInitialized)
        {
            return;
        }

        ResetCarRouteReferenceIndexNoLock();
        for (int index = 0; index < Cars.Count; index++)
        {
            SyncCarRouteReferenceIndexCoreNoLock(Cars[index]);
        }

        IsCarRouteReferenceIndexInitialized = true;
    }
    /// <summary>
    /// Compares the car's current node and edge ids with the stored state and returns if they are
    /// equal. Otherwise it removes the old references and adds the new ones. For example, a car
    /// moving from node N1 to N2 loses its entry under N1 and gains one under N2. A disabled car
    /// ends up with no stored state and no references.
    /// </summary>
    private void SyncCarRouteReferenceIndexCoreNoLock(Car car)
    {
        CarRouteReferenceState current = CreateCarRouteReferenceState(car);
        if (CarRouteReferenceStateByCarId.TryGetValue(car.Id, out CarRouteReferenceState previous) && previous.Equals(current))
        {
            return;
        }

        RemoveCarRouteReferenceIndexCoreNoLock(car.Id);
        if (!car.IsEnable)
        {
            return;
        }

        CarRouteReferenceStateByCarId[car.Id] = current;
        AddCarRouteReferenceNoLock(CarRouteReferenceByNodeId, car.Id, current.CurrNodeId);
        AddCarRouteReferenceNoLock(CarRouteReferenceByNodeId, car.Id, current.NextNodeId);
        AddCarRouteReferenceNoLock(CarRouteReferenceByEdgeId, car.Id, current.CurrEdgeId);
        AddCarRouteReferenceNoLock(CarRouteReferenceByEdgeId, car.Id, current.NextEdgeId);
    }
    /// <summary>
    /// Does nothing for a car with no stored state; otherwise removes each of its four references
    /// and then the state itself.
    /// </summary>
    private void RemoveCarRouteReferenceIndexCoreNoLock(string carId)
    {
        if (!CarRouteReferenceStateByCarId.TryGetValue(carId, out CarRouteReferenceState previous))
        {
            return;
        }

        RemoveCarRouteReferenceNoLock(CarRouteReferenceByNodeId, carId, previous.CurrNodeId);
        RemoveCarRouteReferenceNoLock(CarRouteReferenceByNodeId, carId, previous.NextNodeId);
        RemoveCarRouteReferenceNoLock(CarRouteReferenceByEdgeId, carId, previous.CurrEdgeId);
        RemoveCarRouteReferenceNoLock(CarRouteReferenceByEdgeId, carId, previous.NextEdgeId);
        CarRouteReferenceStateByCarId.Remove(carId);
    }
    private static CarRouteReferenceState CreateCarRouteReferenceState(Car car)
    {
        return new CarRouteReferenceState(car.CurrNodeId, car.NextNodeId, car.CurrEdgeId, car.NextEdgeId);
    }
    /// <summary>
    /// Blank route ids are skipped; the set of car ids for a node or edge is created on its first
    /// reference.
    /// </summary>
    private static void AddCarRouteReferenceNoLock(Dictionary<string, HashSet<string>> lookup, string carId, string? routeId)
    {
        if (string.IsNullOrWhiteSpace(routeId))
        {
            return;
        }

        if (!lookup.TryGetValue(routeId, out HashSet<string>? carIds))
        {
            carIds = new HashSet<string>(StringComparer.Ordinal);
            lookup[routeId] = carIds;
        }

        carIds.Add(carId);
    }
    private static void RemoveCarRouteReferenceNoLock(Dictionary<string, HashSet<string>> lookup, string carId, string? routeId)
    {
        if (string.IsNullOrWhiteSpace(routeId) || !lookup.TryGetValue(routeId, out HashSet<string>? carIds))
        {
            return;
        }

        carIds.Remove(carId);
        // An emptied set is removed, so every key left in the lookup has at least one car.
        if (carIds.Count == 0)
        {
            lookup.Remove(routeId);
        }
    }
    /// <summary>
    /// Makes sure the reference index exists, then adds to result the ids of cars that reference
    /// any of the four given node or edge ids.
    /// </summary>
    private void AddCarsReferencingRouteNoLock(HashSet<string> result, string? currNodeId, string? nextNodeId, string? currEdgeId, string? nextEdgeId)
    {
        EnsureCarRouteReferenceIndexNoLock();
        AddCarsReferencingNodeNoLock(result, currNodeId);
        AddCarsReferencingNodeNoLock(result, nextNodeId);
        AddCarsReferencingEdgeNoLock(result, currEdgeId);
        AddCarsReferencingEdgeNoLock(result, nextEdgeId);
    }
    /// <summary>
    /// Starts from a copy of the dirty ids so the original set can be enumerated while the copy
    /// grows. Each dirty car found in CarById pulls in every car sharing one of its nodes or edges.
    /// For example, dirty car A on node N and car B whose next node is N give {A, B}. Dirty ids
    /// missing from CarById stay in the result but are not expanded.
    /// </summary>
    private HashSet<string> ExpandDirtyOccupyTrafficCarIdsNoLock()
    {
        HashSet<string> carIds = new(DirtyOccupyTrafficCarIds, StringComparer.Ordinal);
        foreach (string carId in DirtyOccupyTrafficCarIds)
        {
            if (CarById.TryGetValue(carId, out Car? dirtyCar))
            {
                AddCarsReferencingRouteNoLock(carIds, dirtyCar.CurrNodeId, dirtyCar.NextNodeId, dirtyCar.CurrEdgeId, dirtyCar.NextEdgeId);
            }
        }

        return carIds;
    }
    /// <summary>
    /// Marks the refresh as applied and bumps the version only when something changed, then clears
    /// the dirty ids and flags. It returns changed unchanged.
    /// </summary>
    private bool FinalizeOccupyAndTrafficRefreshNoLock(bool changed)
    {
        IsOccupyTrafficApplied = true;
        if (changed)
        {
            TouchOccupyTrafficVersionNoLock();
        }

        ClearOccupyTrafficDirtyStateNoLock();
        return changed;
    }
    /// <summary>
    /// Groups the tracked items that have a non-blank owner, records each item's owner by item id,
    /// and sorts every group in itemsByOwnerId with comparer. If two items share an id, both are
    /// appended and the later one's owner wins in ownerByItemId.
    /// </summary>
    private static void InitializeOwnerIndexNoLock<TItem>(
        IEnumerable<TItem> source,
        Dictionary<string, List<TItem>> itemsByOwnerId,
        Dictionary<string, string> ownerByItemId,
        Func<TItem, string> idSelector,
        Func<TItem, string?> ownerIdSelector,
        Func<TItem, bool> shouldTrack,
        Comparison<TItem> comparer)
    {
        foreach (TItem item in source)
        {
            string? ownerId = ownerIdSelector(item);
            if (!shouldTrack(item) || string.IsNullOrWhiteSpace(ownerId))
            {
                continue;
            }

            GetOrAddList(itemsByOwnerId, ownerId).Add(item);
            ownerByItemId[idSelector(item)] = ownerId;
        }

        foreach (List<TItem> group in itemsByOwnerId.Values)
        {
            group.Sort(comparer);
        }
    }
    private static void SyncOwnerIndexItemNoLock<TItem>(
        string itemId,
        string? ownerId,
        bool shouldTrack,
        TItem item,
        Dictionary<string, string> ownerByItemId,
        Action<string, string> removeItem,
        Action<string, TItem> addItem)
    {
        // The old mapping is always removed first, so a change of owner moves the item. An
        // untracked item, or one with a blank owner, is left out of the index.
        RemoveOwnerIndexItemNoLock(itemId, ownerByItemId, removeItem);
        if (!shouldTrack || string.IsNullOrWhiteSpace(ownerId))
        {
            return;
        }

        addItem(ownerId, item);
        ownerByItemId[itemId] = ownerId;
    }
    private static void RemoveOwnerIndexItemNoLock(string itemId, Dictionary<string, string> ownerByItemId, Action<string, string> removeItem)
    {
        // removeItem is called only when the item had a recorded owner.
        if (ownerByItemId.Remove(itemId, out string? ownerId))
        {
            removeItem(ownerId, itemId);
        }
    }
    private static void RemoveOwnerGroupItem<TItem>(Dictionary<string, List<TItem>> lookup, string ownerId, string itemId, HashSet<string>? dirtyOwners = null)
        where TItem : SyncModel
    {
        if (!lookup.TryGetValue(ownerId, out List<TItem>? group))
        {
            return;
        }

        // Removes every entry with a matching Id. An emptied group is deleted, and its owner is
        // dropped from dirtyOwners when that set is given.
        group.RemoveAll(item => item.Id == itemId);
        if (group.Count == 0)
        {
            lookup.Remove(ownerId);
            dirtyOwners?.Remove(ownerId);
        }
    }
    private static int RemoveStaleOwnerIndexItemsNoLock<TItem>(
        List<TItem> items,
        string ownerId,
        Func<TItem, string> idSelector,
        Func<TItem, bool> shouldKeep,
        Dictionary<string, string> ownerByItemId,
        Action<string, string> removeItem)
    {
        // Removes the items that fail shouldKeep, calls removeItem for each one, and returns how
        // many were removed. The reverse mapping is deleted only while it still points to this
        // owner, so an item already moved to another owner keeps its mapping.
        return items.RemoveAll(item =>
        {
            if (shouldKeep(item))
            {
                return false;
            }

            string itemId = idSelector(item);
            removeItem(ownerId, itemId);
            if (ownerByItemId.TryGetValue(itemId, out string? currentOwnerId) && string.Equals(currentOwnerId, ownerId, StringComparison.Ordinal))
            {
                ownerByItemId.Remove(itemId);
            }

            return true;
        });
    }
    private static string? TryGetOwnerIdNoLock(Dictionary<string, string> ownerByItemId, string itemId)
    {
        return ownerByItemId.TryGetValue(itemId, out string? ownerId) ? ownerId : null;
    }
    /// <summary>
    /// The previous owner is always invalidated; the current owner is invalidated too only when its
    /// id differs, so the same owner is not invalidated twice.
    /// </summary>
    private void InvalidateExecutionOwnersNoLock(string? previousOwnerId, string? currentOwnerId = null)
    {
        InvalidateCarExecutionNoLock(previousOwnerId);
        if (!string.Equals(previousOwnerId, currentOwnerId, StringComparison.Ordinal))
        {
            InvalidateCarExecutionNoLock(currentOwnerId);
        }
    }
    /// <summary>
    /// Returns a new list, so callers can change it without touching the index. An unknown owner
    /// gives an empty list.
    /// </summary>
    private static List<T> CopyOwnerItems<T>(Dictionary<string, List<T>> index, string ownerId)
    {
        return index.TryGetValue(ownerId, out List<T>? items)
            ? [.. items]
            : [];
    }
    /// <summary>
    /// Empties the dispatchable list, its key set and its three lookups, and marks the dispatchable
    /// cars dirty.
    /// </summary>
    private void ResetDispatchableCarIndexNoLock()
    {
        DispatchableCars = [];
        _dispatchableKeys.Clear();
        DispatchableCarsByCurrNodeId = new Dictionary<string, IReadOnlyList<Car>>(StringComparer.Ordinal);
        DispatchableCarsByCarTypeId = new Dictionary<string, IReadOnlyList<Car>>(StringComparer.Ordinal);
        DispatchableCarsByCurrNodeIdAndCarTypeId = [];
        IsDispatchableCarsDirty = true;
    }
}
