/*
 * Keeps a set of in-memory indexes over cars, task instances and instant actions, and tracks which
 * derived data is stale. The indexes are built lazily and updated item by item afterwards. Each
 * index has an initialized or dirty flag. Ensure methods build an index from the full collections
 * on first use. Sync and Remove methods then patch single items, but only once the index exists
 * and is not already marked for a full rebuild. Per-car getters re-sort buckets flagged by Add
 * methods, copy them, and prune entries whose state no longer qualifies. Mark methods collect
 * dirty car ids, which RefreshDirtyOccupyAndTrafficNoLock consumes either car by car or through a
 * full rebuild. None of the shown methods take a lock themselves.
 */
using WELBEZO.Data.Models.Base;
using WELBEZO.Data.Models.Data;
using System.Collections.Frozen;
using System.Collections.Concurrent;
using WELBEZO.Data.Models.Flow;
using WELBEZO.Data.Models.Instant;
using Common.Mapping;
using WELBEZO.Core.Extensions;
using WELBEZO.Core.Helpers;

namespace WELBEZO.Core.Services.Data;

/// <summary>
/// 表示 DataService。
/// </summary>
internal sealed partial class DataService
{
    /// <summary>
    /// 执行 GetExecuteTaskInstancesByCarIdNoLock 逻辑。
    /// </summary>
    /// <param name="carId">carId。</param>
    /// <returns>List of TaskInstance。</returns>
    internal List<TaskInstance> GetExecuteTaskInstancesByCarIdNoLock(string carId)
    {
        // A disabled car gets an empty list before its dirty flag is consumed, so any pending
        // re-sort of its bucket waits until the car is readable again.
        if (IsDisabledCarRuntimeOwnerNoLock(carId))
        {
            return [];
        }

        // AddTaskToExecuteIndexByCarId appends without ordering and marks the owner. Removing the
        // mark here sorts the bucket once per batch of adds, in place, so both the index and the
        // copy taken below follow CompareTaskExecutionOrder.
        if (_dirtyExecuteTaskOwners.Remove(carId) && ExecuteTaskInstancesByCarId.TryGetValue(carId, out var dirtyBucket))
        {
            dirtyBucket.Sort(CompareTaskExecutionOrder);
        }

        // Before the execute index exists, the list is built directly for this car and the index
        // is not initialized as a side effect.
        var result = IsExecuteTaskIndexInitialized
            ? CopyOwnerItems(ExecuteTaskInstancesByCarId, carId)
            : BuildExecuteTaskInstancesByCarIdNoLock(carId);

        // An empty result has nothing stale to check, so the pruning pass and owner invalidation
        // are skipped.
        if (result.Count == 0)
        {
            return result;
        }

        // The id selector, execute-state predicate, owner map and bucket remover are handed over
        // so entries that no longer pass the execute-state check can be dropped from the index.
        // The returned count decides whether owners must be invalidated.
        var removed = RemoveStaleOwnerIndexItemsNoLock(
            result,
            carId,
            task => task.Id,
            task => task.State.IsTaskInstanceExecuteState(),
            ExecuteTaskOwnerByTaskId,
            RemoveTaskFromExecuteIndexByCarId);

        if (removed > 0)
        {
            // Pruning changed this car's bucket, so derived execution data for the car is
            // invalidated.
            InvalidateExecutionOwnersNoLock(carId);
        }

        return result;
    }

    /// <summary>
    /// 执行 GetTaskInstancesByCarIdNoLock 逻辑。
    /// </summary>
    /// <param name="carId">carId。</param>
    /// <returns>List of TaskInstance。</returns>
    internal List<TaskInstance> GetTaskInstancesByCarIdNoLock(string carId)
    {
        // Without the owner index the list is assembled on demand, leaving the index
        // uninitialized.
        if (!IsTaskOwnerIndexInitialized)
        {
            return BuildTaskInstancesByCarIdNoLock(carId);
        }

        return CopyOwnerItems(TaskInstancesByCarId, carId);
    }

    /// <summary>
    /// 执行 MarkCarOccupyAndTrafficDirtyNoLock 逻辑。
    /// </summary>
    /// <param name="carId">carId。</param>
    internal void MarkCarOccupyAndTrafficDirtyNoLock(string carId)
    {
        // Blank ids are ignored and never enter the dirty set.
        if (string.IsNullOrWhiteSpace(carId))
        {
            return;
        }

        // Only a known, disabled car is skipped. An id missing from CarById is still recorded, and
        // the refresh later drops ids that do not resolve to a car.
        if (CarById.TryGetValue(carId, out var existingCar) && !existingCar.IsEnable)
        {
            return;
        }

        DirtyOccupyTrafficCarIds.Add(carId);
        // Keeping the route reference index current lets MarkCarsReferencingRouteDirtyNoLock find
        // this car under its new nodes and edges.
        if (IsCarRouteReferenceIndexInitialized &&
            CarById.TryGetValue(carId, out var car))
        {
            SyncCarRouteReferenceIndexNoLock(car);
        }
    }

    /// <summary>
    /// 执行 MarkCarsReferencingRouteDirtyNoLock 逻辑。
    /// </summary>
    /// <param name="currNodeId">currNodeId。</param>
    /// <param name="nextNodeId">nextNodeId。</param>
    /// <param name="currEdgeId">currEdgeId。</param>
    /// <param name="nextEdgeId">nextEdgeId。</param>
    /// <param name="allowFullRefresh">allowFullRefresh。</param>
    internal void MarkCarsReferencingRouteDirtyNoLock(
        string? currNodeId,
        string? nextNodeId,
        string? currEdgeId,
        string? nextEdgeId,
        bool allowFullRefresh = false)
    {
        // Once a full refresh is pending, every car is rebuilt anyway, so collecting individual
        // ids would be wasted work.
        if (HasOccupyTrafficRefreshStateNoLock(OccupyTrafficRefreshState.FullRefresh))
        {
            return;
        }

        // Ids of every car whose route references any of the given nodes or edges are added to the
        // same dirty set used by MarkCarOccupyAndTrafficDirtyNoLock.
        AddCarsReferencingRouteNoLock(
            DirtyOccupyTrafficCarIds,
            currNodeId,
            nextNodeId,
            currEdgeId,
            nextEdgeId);

        // The raw count is a cheap first check. The second count includes only ids still present
        // in CarById, so ids of deleted cars cannot force a full refresh. For example, ten dirty
        // ids with three unknown count as seven.
        if (allowFullRefresh &&
            DirtyOccupyTrafficCarIds.Count >= DirtyOccupyTrafficFullRefreshThreshold &&
            DirtyOccupyTrafficCarIds.Count(CarById.ContainsKey) >= DirtyOccupyTrafficFullRefreshThreshold)
        {
            MarkOccupyTrafficRefreshStateNoLock(OccupyTrafficRefreshState.FullRefresh);
        }
    }

    /// <summary>
    /// 执行 MarkCarRecordStateChangedNoLock 逻辑。
    /// </summary>
    /// <param name="carId">carId。</param>
    internal void MarkCarRecordStateChangedNoLock(string carId)
    {
        // A blank id escalates to marking every car that has records.
        if (string.IsNullOrWhiteSpace(carId))
        {
            MarkRuntimeRecordStateChangedNoLock();
            return;
        }

        // The car goes into both the pending record set and the per-car dirty set before the
        // record snapshot is invalidated.
        _pendingRecordCars.Add(carId);
        DirtyCarRecordCarIds.Add(carId);
        TouchCarRecordSnapshotNoLock();
    }

    /// <summary>
    /// 执行 MarkRuntimeRecordStateChangedNoLock 逻辑。
    /// </summary>
    internal void MarkRuntimeRecordStateChangedNoLock()
    {
        // Only cars that currently hold diaries or alarms are queued as pending.
        foreach (var car in Cars)
        {
            if (car.Diarys.Count > 0 || car.Alarms.Count > 0)
            {
                _pendingRecordCars.Add(car.Id);
            }
        }

        // The all-cars flag supersedes per-car tracking, so the per-car dirty set is cleared
        // instead of being filled with every id.
        IsAllCarRecordSnapshotsDirty = true;
        DirtyCarRecordCarIds.Clear();
        TouchCarRecordSnapshotNoLock();
    }

    /// <summary>
    /// 执行 TouchTrafficSnapshotNoLock 逻辑。
    /// </summary>
    private void TouchTrafficSnapshotNoLock()
    {
        // Both the full traffic snapshot and the active traffic snapshot are invalidated together.
        InvalidateRuntimeReadSnapshotNoLock(
            RuntimeReadSnapshotDirtyFlags.CarTraffics |
            RuntimeReadSnapshotDirtyFlags.ActiveCarTraffics);
    }

    /// <summary>
    /// 执行 TouchActiveTrafficSnapshotNoLock 逻辑。
    /// </summary>
    private void TouchActiveTrafficSnapshotNoLock()
    {
        // Only the active traffic snapshot is invalidated; the full traffic snapshot stays valid.
        InvalidateRuntimeReadSnapshotNoLock(RuntimeReadSnapshotDirtyFlags.ActiveCarTraffics);
    }

    /// <summary>
    /// 执行 TouchCarRuntimeSnapshotNoLock 逻辑。
    /// </summary>
    internal void TouchCarRuntimeSnapshotNoLock()
    {
        // A car change invalidates all four car-derived snapshots at once: the car list, enabled
        // cars, dispatchable cars and lookups.
        InvalidateRuntimeReadSnapshotNoLock(
            RuntimeReadSnapshotDirtyFlags.Cars |
            RuntimeReadSnapshotDirtyFlags.EnabledCars |
            RuntimeReadSnapshotDirtyFlags.DispatchableCars |
            RuntimeReadSnapshotDirtyFlags.CarLookups);
    }

    /// <summary>
    /// 执行 TouchTaskRuntimeSnapshotNoLock 逻辑。
    /// </summary>
    internal void TouchTaskRuntimeSnapshotNoLock()
    {
        // Invalidates both the task instance snapshot and the distribute task snapshot.
        InvalidateRuntimeReadSnapshotNoLock(
            RuntimeReadSnapshotDirtyFlags.TaskInstances |
            RuntimeReadSnapshotDirtyFlags.DistributeTaskInstances);
    }

    /// <summary>
    /// 执行 TouchCarInstantActionSnapshotNoLock 逻辑。
    /// </summary>
    internal void TouchCarInstantActionSnapshotNoLock()
    {
        // Invalidates only the instant action snapshot.
        InvalidateRuntimeReadSnapshotNoLock(RuntimeReadSnapshotDirtyFlags.CarInstantActions);
    }

    /// <summary>
    /// 执行 TouchCarRecordSnapshotNoLock 逻辑。
    /// </summary>
    private void TouchCarRecordSnapshotNoLock()
    {
        // Invalidates only the car record snapshot.
        InvalidateRuntimeReadSnapshotNoLock(RuntimeReadSnapshotDirtyFlags.CarRecords);
    }

    /// <summary>
    /// 执行 TouchDistributeTaskInstancesNoLock 逻辑。
    /// </summary>
    internal void TouchDistributeTaskInstancesNoLock()
    {
        // Two separate stale markers are set. The flag makes
        // GetDistributeTaskInstancesByPriorityNoLock rebuild its cached list, and the snapshot
        // flag covers runtime readers.
        IsDistributeTaskInstancesDirty = true;
        InvalidateRuntimeReadSnapshotNoLock(RuntimeReadSnapshotDirtyFlags.DistributeTaskInstances);
    }

    /// <summary>
    /// 执行 SyncCarRouteReferenceIndexNoLock 逻辑。
    /// </summary>
    /// <param name="car">car。</param>
    internal void SyncCarRouteReferenceIndexNoLock(Car car)
    {
        // Before initialization there is nothing to patch. A later build picks up the car's
        // current route.
        if (!IsCarRouteReferenceIndexInitialized)
        {
            return;
        }

        SyncCarRouteReferenceIndexCoreNoLock(car);
    }

    /// <summary>
    /// 执行 RemoveCarRouteReferenceIndexNoLock 逻辑。
    /// </summary>
    /// <param name="carId">carId。</param>
    internal void RemoveCarRouteReferenceIndexNoLock(string carId)
    {
        // Same guard as the sync path: an unbuilt index has no entry to remove.
        if (!IsCarRouteReferenceIndexInitialized)
        {
            return;
        }

        RemoveCarRouteReferenceIndexCoreNoLock(carId);
    }

    /// <summary>
    /// 执行 RemoveCarOccupyAndTrafficNoLock 逻辑。
    /// </summary>
    /// <param name="car">car。</param>
    /// <returns>操作结果。</returns>
    internal bool RemoveCarOccupyAndTrafficNoLock(Car car)
    {
        // A single timestamp is shared by the occupy and traffic removal.
        var now = Common.NETCore.Timing.Clock.Now;
        // The non-short-circuit | runs both removals even when the first already removed
        // something. With || the traffic entries would be left behind.
        var removedAny = RemoveCarOccupyNoLock(car, now) |
                         RemoveCarTrafficEntriesNoLock(car, now);

        if (removedAny)
        {
            // Recording a Mutation makes the next RefreshDirtyOccupyAndTrafficNoLock report a
            // change even if no car ids are dirty.
            MarkOccupyTrafficRefreshStateNoLock(OccupyTrafficRefreshState.Mutation);
            InvalidateRuntimeReadSnapshotNoLock(RuntimeReadSnapshotDirtyFlags.CarTraffics | RuntimeReadSnapshotDirtyFlags.ActiveCarTraffics);
        }

        return removedAny;
    }

    /// <summary>
    /// 批量移除多个车辆的占用与交通数据。删除集合一次构建供 O(1) 成员判断。
    /// </summary>
    /// <param name="cars">车辆集合。</param>
    /// <returns>是否发生了数据变更。</returns>
    internal bool RemoveCarsOccupyAndTrafficNoLock(IReadOnlyList<Car> cars)
    {
        var removedAny = false;

        // An empty input returns false without initializing any lookup.
        if (cars.Count == 0)
        {
            return false;
        }

        // Blank ids are skipped and duplicates collapse. A list whose cars all have blank ids
        // therefore also exits early.
        var removedCarIds = BuildCarIdSet(cars);
        if (removedCarIds.Count == 0)
        {
            return false;
        }

        var now = Common.NETCore.Timing.Clock.Now;
        // The initializer's return value counts as a change. The traffic initializer's return
        // value on the next line is not counted.
        removedAny |= EnsureOccupyLookupInitializedNoLock();
        EnsureTrafficLookupInitializedNoLock();
        // Compound |= on bool evaluates each call, so both occupy and traffic removal always run.
        removedAny |= RemoveCarsOccupyNoLock(removedCarIds, now);
        removedAny |= RemoveCarsTrafficEntriesNoLock(removedCarIds, now);

        if (!removedAny)
        {
            return false;
        }

        MarkOccupyTrafficRefreshStateNoLock(OccupyTrafficRefreshState.Mutation);
        InvalidateRuntimeReadSnapshotNoLock(RuntimeReadSnapshotDirtyFlags.CarTraffics | RuntimeReadSnapshotDirtyFlags.ActiveCarTraffics);

        return true;
    }

    /// <summary>
    /// 执行 BuildCarIdSet 逻辑。
    /// </summary>
    /// <param name="cars">cars。</param>
    /// <returns>集合结果。</returns>
    private static HashSet<string> BuildCarIdSet(IReadOnlyList<Car> cars)
    {
        // Ordinal comparison matches the other id-keyed dictionaries in this class. Capacity is
        // the input count, which is an upper bound on distinct ids.
        var carIds = new HashSet<string>(cars.Count, StringComparer.Ordinal);
        for (var i = 0; i < cars.Count; i++)
        {
            var carId = cars[i].Id;
            if (!string.IsNullOrWhiteSpace(carId))
            {
                carIds.Add(carId);
            }
        }

        return carIds;
    }

    /// <summary>
    /// 执行 RefreshDirtyOccupyAndTrafficNoLock 逻辑。
    /// </summary>
    /// <returns>操作结果。</returns>
    internal bool RefreshDirtyOccupyAndTrafficNoLock()
    {
        // A pending full refresh takes precedence over any per-car work.
        if (HasOccupyTrafficRefreshStateNoLock(OccupyTrafficRefreshState.FullRefresh))
        {
            return RebuildOccupyAndTrafficNoLock();
        }

        // The dirty set is expanded only when it holds something. The expanded set is what gets
        // refreshed.
        var dirtyCarIds = DirtyOccupyTrafficCarIds.Count == 0
            ? []
            : ExpandDirtyOccupyTrafficCarIdsNoLock();

        if (dirtyCarIds.Count == 0)
        {
            // With no dirty ids, a pending Mutation alone is enough to report a change.
            return FinalizeOccupyAndTrafficRefreshNoLock(
                HasOccupyTrafficRefreshStateNoLock(OccupyTrafficRefreshState.Mutation));
        }

        // EnabledCars must be current before its count is used in the rebuild threshold below.
        EnsureEnabledCarsNoLock();

        var now = Common.NETCore.Timing.Clock.Now;
        // The result starts from any pending Mutation, so an earlier removal is still reported
        // when the per-car refreshes change nothing.
        var changed = HasOccupyTrafficRefreshStateNoLock(OccupyTrafficRefreshState.Mutation);
        List<Car>? dirtyCars = null;
        foreach (var carId in dirtyCarIds)
        {
            // Ids with no car in CarById are dropped. The list is allocated only when the first
            // real car is found.
            if (CarById.TryGetValue(carId, out var car))
            {
                (dirtyCars ??= new List<Car>(dirtyCarIds.Count)).Add(car);
            }
        }

        if (dirtyCars is null || dirtyCars.Count == 0)
        {
            // Even when every dirty id was unknown, finished traffic is still settled before
            // finalizing.
            changed |= SetTrafficFinish(now);
            return FinalizeOccupyAndTrafficRefreshNoLock(changed);
        }

        // Taking the minimum lets small fleets rebuild when all their enabled cars are dirty. With
        // five enabled cars and a larger threshold, five dirty cars trigger a rebuild. With zero
        // enabled cars, any dirty car does.
        if (dirtyCars.Count >= Math.Min(DirtyOccupyTrafficFullRefreshThreshold, EnabledCars.Count))
        {
            return RebuildOccupyAndTrafficNoLock();
        }

        changed |= SetTrafficFinish(now);

        // Every dirty car's occupancy is refreshed before any traffic refresh. Each traffic
        // refresh therefore sees the updated occupancy of all dirty cars, not just the ones before
        // it.
        foreach (var car in dirtyCars)
        {
            changed |= RefreshCarRouteOccupyNoLock(car, now);
        }

        foreach (var car in dirtyCars)
        {
            changed |= RefreshCarRouteTrafficNoLock(car, now);
        }

        return FinalizeOccupyAndTrafficRefreshNoLock(changed);
    }

    /// <summary>
    /// 执行 HasPendingOccupyAndTrafficRefreshNoLock 逻辑。
    /// </summary>
    /// <returns>操作结果。</returns>
    internal bool HasPendingOccupyAndTrafficRefreshNoLock()
    {
        // Work is pending if either refresh flag is set or any car id is dirty.
        return HasOccupyTrafficRefreshStateNoLock(
                   OccupyTrafficRefreshState.FullRefresh |
                   OccupyTrafficRefreshState.Mutation) ||
               DirtyOccupyTrafficCarIds.Count > 0;
    }

    /// <summary>
    /// 执行 SyncCarInstantActionExecuteIndexNoLock 逻辑。
    /// </summary>
    /// <param name="action">action。</param>
    internal void SyncCarInstantActionExecuteIndexNoLock(CarInstantAction action)
    {
        // The active instant state is synced first, whether or not the execute index changes.
        SyncActiveInstantNoLock(action);

        // The index is ensured before the lookup so that the previous owner is read from a built
        // map.
        EnsureExecuteCarInstantActionIndexNoLock();
        // The previous owner is captured before syncing, so that if the action moved to another
        // car, both the old and the new car are invalidated.
        var previousOwnerCarId = TryGetOwnerIdNoLock(ExecuteCarInstantOwnerByActionId, action.Id);

        // The action is kept under action.CarId while its state counts as executing, and is
        // removed from the index otherwise.
        SyncOwnerIndexItemNoLock(
            action.Id,
            action.CarId,
            action.State.IsCarInstantActionExecuteState(),
            action,
            ExecuteCarInstantOwnerByActionId,
            RemoveActionFromExecuteIndexByCarId,
            AddActionToExecuteIndexByCarId);
        // The action is flagged for update capture.
        MarkCarInstantActionUpdateCaptureDirtyNoLock(action.Id);
        InvalidateExecutionOwnersNoLock(previousOwnerCarId, action.CarId);
    }

    /// <summary>
    /// 执行 RemoveCarInstantActionExecuteIndexNoLock 逻辑。
    /// </summary>
    /// <param name="actionId">actionId。</param>
    internal void RemoveCarInstantActionExecuteIndexNoLock(string actionId)
    {
        EnsureExecuteCarInstantActionIndexNoLock();
        var previousOwnerCarId = TryGetOwnerIdNoLock(ExecuteCarInstantOwnerByActionId, actionId);
        RemoveOwnerIndexItemNoLock(
            actionId,
            ExecuteCarInstantOwnerByActionId,
            RemoveActionFromExecuteIndexByCarId);
        // Only the former owner needs invalidation, because the action has no new owner after
        // removal.
        InvalidateExecutionOwnersNoLock(previousOwnerCarId);
    }

    /// <summary>
    /// 执行 GetExecuteCarInstantActionsByCarIdNoLock 逻辑。
    /// </summary>
    /// <param name="carId">carId。</param>
    /// <returns>List of CarInstantAction。</returns>
    internal List<CarInstantAction> GetExecuteCarInstantActionsByCarIdNoLock(string carId)
    {
        // As with tasks, a disabled car returns empty and its pending re-sort is left in place.
        if (IsDisabledCarRuntimeOwnerNoLock(carId))
        {
            return [];
        }

        // _dirtyExecuteInstantOwners marks buckets appended out of order. They are sorted by
        // CompareCarInstantActionExecutionOrder once, before the copy.
        if (_dirtyExecuteInstantOwners.Remove(carId) && ExecuteCarInstantActionsByCarId.TryGetValue(carId, out var dirtyBucket))
        {
            dirtyBucket.Sort(CompareCarInstantActionExecutionOrder);
        }

        // Without the execute index, the list is built directly for this car.
        var result = IsExecuteCarInstantActionIndexInitialized
            ? CopyOwnerItems(ExecuteCarInstantActionsByCarId, carId)
            : BuildExecuteCarInstantActionsByCarIdNoLock(carId);

        if (result.Count == 0)
        {
            return result;
        }

        // Actions in this car's bucket that no longer pass the execute-state check are pruned,
        // mirroring the task getter.
        var removed = RemoveStaleOwnerIndexItemsNoLock(
            result,
            carId,
            action => action.Id,
            action => action.State.IsCarInstantActionExecuteState(),
            ExecuteCarInstantOwnerByActionId,
            RemoveActionFromExecuteIndexByCarId);

        if (removed > 0)
        {
            InvalidateExecutionOwnersNoLock(carId);
        }

        return result;
    }

    /// <summary>
    /// 执行 GetDistributeTaskInstancesByPriorityNoLock 逻辑。
    /// </summary>
    /// <returns>List of TaskInstance。</returns>
    internal List<TaskInstance> GetDistributeTaskInstancesByPriorityNoLock()
    {
        // On first initialization the lookup sets the dirty flag, so the list below is rebuilt on
        // that same call.
        EnsureDistributeTaskInstanceLookupNoLock();
        if (IsDistributeTaskInstancesDirty)
        {
            // The cached list is replaced wholesale and returned by reference. Callers share this
            // instance until the next rebuild.
            DistributeTaskInstancesByPriority = BuildDistributeTaskInstancesByPriorityNoLock();
            IsDistributeTaskInstancesDirty = false;
        }

        return DistributeTaskInstancesByPriority;
    }

    /// <summary>
    /// 执行 GetNotFinishCarTrafficsByPriorityNoLock 逻辑。
    /// </summary>
    /// <returns>List of CarTraffic。</returns>
    internal List<CarTraffic> GetNotFinishCarTrafficsByPriorityNoLock()
    {
        // Traffic lookups must exist before the priority list is derived from them.
        EnsureTrafficLookupInitializedNoLock();

        if (IsActiveTrafficByPriorityDirty)
        {
            // The same shared-list pattern applies: the cached field itself is returned, not a
            // copy.
            ActiveTrafficByPriority = BuildActiveCarTrafficsByPriorityNoLock();
            IsActiveTrafficByPriorityDirty = false;
        }

        return ActiveTrafficByPriority;
    }

    /// <summary>
    /// Rebuilds EnabledCars in Cars order only when it is flagged dirty.
    /// </summary>
    private void EnsureEnabledCarsNoLock()
    {
        if (!IsEnabledCarsDirty)
        {
            return;
        }

        var enabledCars = new List<Car>(Cars.Count);
        // 不用 LINQ Where+ToList：该路径按调用热路径调用，避免迭代器装配开销并提前分配容量。
        for (var i = 0; i < Cars.Count; i++)
        {
            var car = Cars[i];
            if (car.IsEnable)
            {
                enabledCars.Add(car);
            }
        }

        EnabledCars = enabledCars;
        IsEnabledCarsDirty = false;
        // Dispatchable cars are derived from EnabledCars, so they must be rebuilt after it
        // changes.
        IsDispatchableCarsDirty = true;
    }

    /// <summary>
    /// 执行 SyncEnabledCarIndexNoLock 逻辑。
    /// </summary>
    /// <param name="car">car。</param>
    private void SyncEnabledCarIndexNoLock(Car car)
    {
        // A pending full rebuild will pick this car up, so patching now is unnecessary.
        if (IsEnabledCarsDirty)
        {
            return;
        }

        var enabledIndex = FindIndexedCarIndex(EnabledCars, car.Id);
        if (!car.IsEnable)
        {
            if (enabledIndex >= 0)
            {
                EnabledCars.RemoveAt(enabledIndex);
            }

            return;
        }

        if (enabledIndex >= 0)
        {
            // The car is already listed, so only its reference is swapped for the current
            // instance.
            EnabledCars[enabledIndex] = car;
            return;
        }

        // Insertion keeps EnabledCars in the same relative order as Cars. A car missing from Cars
        // is appended at the end.
        var carIndex = FindIndexedCarIndex(Cars, car.Id);
        var insertIndex = carIndex < 0 ? EnabledCars.Count : FindEnabledInsertIndexNoLock(carIndex);
        // An insert position past the end means the list no longer matches Cars, so the index is
        // reset instead of being patched.
        if (insertIndex > EnabledCars.Count)
        {
            ResetEnabledCarIndexNoLock();
            return;
        }

        EnabledCars.Insert(insertIndex, car);
    }

    /// <summary>
    /// Rebuilds the dispatchable list, the per-car key snapshot and three frozen lookups in one
    /// pass over EnabledCars, when flagged dirty.
    /// </summary>
    private void EnsureDispatchableCarsNoLock()
    {
        if (!IsDispatchableCarsDirty)
        {
            return;
        }

        EnsureEnabledCarsNoLock();

        DispatchableCars = new List<Car>();
        _dispatchableKeys.Clear();
        // Capacity is never below the dirty-traffic threshold, even for small fleets.
        var capacity = Math.Max(DirtyOccupyTrafficFullRefreshThreshold, EnabledCars.Count);
        var byCurrNode = new Dictionary<string, List<Car>>(capacity, StringComparer.Ordinal);
        var byCarType = new Dictionary<string, List<Car>>(capacity, StringComparer.Ordinal);
        var byCurrNodeAndType =
            new Dictionary<(string CurrNodeId, string CarTypeId), List<Car>>(EnabledCars.Count);
        for (var i = 0; i < EnabledCars.Count; i++)
        {
            var car = EnabledCars[i];
            if (!car.IsDispatchable())
            {
                continue;
            }

            DispatchableCars.Add(car);
            // The car reference, node and type are recorded as they were when indexed.
            // SyncDispatchableCarIndexNoLock compares against this record to detect moves.
            _dispatchableKeys[car.Id] = (car, car.CurrNodeId, car.CarTypeId);

            var currNodeId = car.CurrNodeId;
            GetOrAddList(byCurrNode, currNodeId).Add(car);
            // A car without a type appears only in the node lookup, never in the type or
            // node-and-type lookups.
            if (!string.IsNullOrWhiteSpace(car.CarTypeId))
            {
                GetOrAddList(byCarType, car.CarTypeId).Add(car);
                var key = (currNodeId, car.CarTypeId);
                GetOrAddList(byCurrNodeAndType, key).Add(car);
            }
        }

        // Mutable builders are frozen only after the loop, so readers see complete lookups.
        DispatchableCarsByCurrNodeId = FreezeLookup(byCurrNode);
        DispatchableCarsByCarTypeId = FreezeLookup(byCarType);
        DispatchableCarsByCurrNodeIdAndCarTypeId = FreezeLookup(byCurrNodeAndType);
        IsDispatchableCarsDirty = false;
    }

    /// <summary>
    /// 执行 SyncDispatchableCarIndexNoLock 逻辑。
    /// </summary>
    /// <param name="car">car。</param>
    /// <param name="previousCurrNodeId">previousCurrNodeId。</param>
    /// <param name="previousCarTypeId">previousCarTypeId。</param>
    private void SyncDispatchableCarIndexNoLock(Car car, string? previousCurrNodeId, string? previousCarTypeId)
    {
        // A pending full rebuild supersedes incremental patching.
        if (IsDispatchableCarsDirty)
        {
            return;
        }

        var isDispatchable = car.IsDispatchable();
        if (_dispatchableKeys.TryGetValue(car.Id, out var indexedState))
        {
            // Nothing to do if the car is still dispatchable under the same instance, node and
            // type as recorded.
            if (isDispatchable &&
                ReferenceEquals(indexedState.Car, car) &&
                indexedState.CurrNodeId == car.CurrNodeId &&
                indexedState.CarTypeId == car.CarTypeId)
            {
                return;
            }

            // The recorded keys override the caller's previous values, because removal must use
            // the keys the car is actually filed under.
            previousCurrNodeId = indexedState.CurrNodeId;
            previousCarTypeId = indexedState.CarTypeId;
        }
        else if (!isDispatchable)
        {
            // A car that was never indexed and is not dispatchable needs no change.
            return;
        }

        // The old entries are removed first, both for cars leaving the index and for cars being
        // re-filed under new keys.
        RemoveDispatchableCarIndexNoLock(car, previousCurrNodeId, previousCarTypeId);

        if (!isDispatchable)
        {
            return;
        }

        // Position follows EnabledCars order. A car not found there is appended.
        var enabledIndex = FindIndexedCarIndex(EnabledCars, car.Id);
        var insertIndex = enabledIndex < 0
            ? DispatchableCars.Count
            : FindDispatchableInsertIndexNoLock(enabledIndex);
        // An out-of-range position means the lists have diverged, so the dispatchable index is
        // reset.
        if (insertIndex > DispatchableCars.Count)
        {
            ResetDispatchableCarIndexNoLock();
            return;
        }

        DispatchableCars.Insert(insertIndex, car);
        // The key record is refreshed along with the lookups, so the next sync compares against
        // the new state.
        _dispatchableKeys[car.Id] = (car, car.CurrNodeId, car.CarTypeId);
        AddDispatchableCarLookupNoLock(car);
    }

    /// <summary>
    /// 执行 EnsureDistributeTaskInstanceLookupNoLock 逻辑。
    /// </summary>
    private void EnsureDistributeTaskInstanceLookupNoLock()
    {
        if (!IsDistributeTaskInstanceLookupInitialized)
        {
            // Only tasks in a distribute state are collected. Capacity is at least the threshold.
            DistributeTaskInstanceLookup =
                new Dictionary<string, TaskInstance>(
                    Math.Max(DirtyOccupyTrafficFullRefreshThreshold, TaskInstances.Count),
                    StringComparer.Ordinal);
            foreach (var taskInstance in TaskInstances)
            {
                if (taskInstance.State.IsTaskInstanceDistributeState())
                {
                    DistributeTaskInstanceLookup[taskInstance.Id] = taskInstance;
                }
            }

            // A newly built lookup forces the priority list to be rebuilt from it.
            IsDistributeTaskInstancesDirty = true;
            IsDistributeTaskInstanceLookupInitialized = true;
        }
    }

    /// <summary>
    /// 执行 EnsureTaskOwnerIndexNoLock 逻辑。
    /// </summary>
    private void EnsureTaskOwnerIndexNoLock()
    {
        if (IsTaskOwnerIndexInitialized)
        {
            return;
        }

        // Buckets are keyed by car, so capacity is capped by the smaller of the car count and the
        // task count.
        TaskInstancesByCarId =
            new Dictionary<string, List<TaskInstance>>(Math.Min(Cars.Count, TaskInstances.Count), StringComparer.Ordinal);
        TaskCarIdByTaskId =
            new Dictionary<string, string>(Math.Max(DirtyOccupyTrafficFullRefreshThreshold, TaskInstances.Count),
                StringComparer.Ordinal);
        for (var i = 0; i < TaskInstances.Count; i++)
        {
            // Initialization reuses the per-task sync, so initial build and later updates follow
            // the same rules.
            SyncTaskInstanceOwnerIndexNoLock(TaskInstances[i]);
        }

        IsTaskOwnerIndexInitialized = true;
    }

    /// <summary>
    /// 执行 EnsureExecuteTaskIndexNoLock 逻辑。
    /// </summary>
    private void EnsureExecuteTaskIndexNoLock()
    {
        if (IsExecuteTaskIndexInitialized)
        {
            return;
        }

        ExecuteTaskInstancesByCarId =
            new Dictionary<string, List<TaskInstance>>(Math.Min(Cars.Count, TaskInstances.Count), StringComparer.Ordinal);
        ExecuteTaskOwnerByTaskId =
            new Dictionary<string, string>(Math.Max(DirtyOccupyTrafficFullRefreshThreshold, TaskInstances.Count),
                StringComparer.Ordinal);
        // 索引构建从 TaskInstanceById.Values 读取真实状态，避免复制一份全集快照。
        InitializeOwnerIndexNoLock(
            TaskInstanceById.Values,
            ExecuteTaskInstancesByCarId,
            ExecuteTaskOwnerByTaskId,
            task => task.Id,
            task => task.CarId,
            task => task.State.IsTaskInstanceExecuteState(),
            CompareTaskExecutionOrder);
        // Any dirty-owner marks recorded before the build are discarded once the index is
        // initialized.
        _dirtyExecuteTaskOwners.Clear();
        IsExecuteTaskIndexInitialized = true;
    }

    /// <summary>
    /// 执行 EnsureReservedAvoidIndexNoLock 逻辑。
    /// </summary>
    private void EnsureReservedAvoidIndexNoLock()
    {
        if (IsReservedAvoidIndexInitialized)
        {
            return;
        }

        ReservedAvoidEntryByTaskId =
            new Dictionary<string, ReservedAvoidIndexEntry>(StringComparer.Ordinal);
        ReservedAvoidTasksByNode =
            new Dictionary<string, HashSet<string>>(StringComparer.Ordinal);
        // Each task goes through the same core sync used for later updates.
        for (var i = 0; i < TaskInstances.Count; i++)
        {
            SyncReservedAvoidIndexCoreNoLock(TaskInstances[i]);
        }

        IsReservedAvoidIndexInitialized = true;
    }

    /// <summary>
    /// 执行 EnsureTaskInstanceIndexesNoLock 逻辑。
    /// </summary>
    private void EnsureTaskInstanceIndexesNoLock()
    {
        // Builds every task index in one call. Each Ensure call returns early if its index already
        // exists.
        EnsureTaskOwnerIndexNoLock();
        EnsureDistributeTaskInstanceLookupNoLock();
        EnsureExecuteTaskIndexNoLock();
        EnsureReservedAvoidIndexNoLock();
    }

    /// <summary>
    /// 执行 SyncTaskInstanceIndexesCoreNoLock 逻辑。
    /// </summary>
    /// <param name="taskInstance">taskInstance。</param>
    private void SyncTaskInstanceIndexesCoreNoLock(TaskInstance taskInstance)
    {
        // One task change fans out to every task index and flags the task for update capture.
        SyncTaskInstanceDispatchIndexCoreNoLock(taskInstance);
        SyncTaskInstanceExecuteIndexCoreNoLock(taskInstance);
        SyncReservedAvoidIndexCoreNoLock(taskInstance);
        SyncTaskConstraintIndexNoLock(taskInstance);
        MarkTaskInstanceUpdateCaptureDirtyNoLock(taskInstance.Id);
    }

    /// <summary>
    /// 执行 SyncReservedAvoidIndexCoreNoLock 逻辑。
    /// </summary>
    /// <param name="taskInstance">taskInstance。</param>
    private void SyncReservedAvoidIndexCoreNoLock(TaskInstance taskInstance)
    {
        // A task that no longer resolves to a node is removed from the index.
        if (!TryResolveReservedAvoidNodeId(taskInstance, out var nodeId))
        {
            RemoveReservedAvoidIndexCoreNoLock(taskInstance.Id);
            return;
        }

        // A blank car id is stored as null, so blank and missing ids produce equal entries.
        var carId = string.IsNullOrWhiteSpace(taskInstance.CarId)
            ? null
            : taskInstance.CarId;
        var newEntry = new ReservedAvoidIndexEntry(nodeId, carId);

        // An identical existing entry means no change, which avoids churn in the node sets.
        if (ReservedAvoidEntryByTaskId.TryGetValue(taskInstance.Id, out var currentEntry) &&
            currentEntry == newEntry)
        {
            return;
        }

        // Removing first drops the task from its old node's set when the node changes.
        RemoveReservedAvoidIndexCoreNoLock(taskInstance.Id);
        ReservedAvoidEntryByTaskId[taskInstance.Id] = newEntry;
        GetOrAddSet(ReservedAvoidTasksByNode, nodeId).Add(taskInstance.Id);
    }

    /// <summary>
    /// 执行 RemoveReservedAvoidIndexCoreNoLock 逻辑。
    /// </summary>
    /// <param name="taskInstanceId">taskInstanceId。</param>
    private void RemoveReservedAvoidIndexCoreNoLock(string taskInstanceId)
    {
        if (!ReservedAvoidEntryByTaskId.Remove(taskInstanceId, out var indexEntry))
        {
            return;
        }

        // The indexer relies on the invariant that every stored entry's node has a set.
        var taskSet = ReservedAvoidTasksByNode[indexEntry.NodeId];
        taskSet.Remove(taskInstanceId);
        // Empty sets are removed, so a node key exists only while some task reserves it.
        if (taskSet.Count == 0)
        {
            ReservedAvoidTasksByNode.Remove(indexEntry.NodeId);
        }
    }

    /// <summary>
    /// 执行 TryResolveReservedAvoidNodeId 逻辑。
    /// </summary>
    /// <param name="taskInstance">taskInstance。</param>
    /// <param name="nodeId">nodeId。</param>
    /// <returns>是否找到目标结果。</returns>
    private static bool TryResolveReservedAvoidNodeId(TaskInstance taskInstance, out string nodeId)
    {
        nodeId = string.Empty;
        // Only Avoid tasks that are not in a stop state reserve a node.
        if (taskInstance.Type != TaskTypeConst.Avoid ||
            taskInstance.State.IsTaskInstanceStopState())
        {
            return false;
        }

        // The first planned node wins when it is not blank.
        if (taskInstance.Nodes is [var plannedNodeId, ..] &&
            !string.IsNullOrWhiteSpace(plannedNodeId))
        {
            nodeId = plannedNodeId;
            return true;
        }

        // Otherwise, the first process with a usable node is taken, using the end node of its edge
        // when NodeId is null. For example, a first process with a null NodeId and an edge ending
        // at N2 yields N2.
        for (var i = 0; i < taskInstance.TaskInstanceProcesses.Count; i++)
        {
            var processNodeId = taskInstance.TaskInstanceProcesses[i].NodeId ??
                                taskInstance.TaskInstanceProcesses[i].Edge?.EndNode?.Id;
            if (!string.IsNullOrWhiteSpace(processNodeId))
            {
                nodeId = processNodeId;
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// 执行 AddTaskToExecuteIndexByCarId 逻辑。
    /// </summary>
    /// <param name="carId">carId。</param>
    /// <param name="taskInstance">taskInstance。</param>
    private void AddTaskToExecuteIndexByCarId(string carId, TaskInstance taskInstance)
    {
        // The task is appended unsorted and the owner is marked, so the next
        // GetExecuteTaskInstancesByCarIdNoLock sorts this bucket.
        GetOrAddList(ExecuteTaskInstancesByCarId, carId).Add(taskInstance);
        _dirtyExecuteTaskOwners.Add(carId);
    }
}
