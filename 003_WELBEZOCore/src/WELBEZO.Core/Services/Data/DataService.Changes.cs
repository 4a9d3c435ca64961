/*
 * Keeps the service's in-memory indexes and published read snapshots consistent with its entity
 * lists after runtime changes. RefreshEntityLookupNoLock rebuilds every id and code dictionary
 * from the lists. The Mark… and Publish… methods record what changed as update-capture marks,
 * read-snapshot dirty flags and occupy/traffic dirty sets. CommitRuntimeStateChangedNoLock then
 * either hands the change to CoreService's queue or finalizes it at once. Finalizing ends in
 * TouchDataVersionNoLock, which bumps the version and publishes a new DataReadSnapshot. That
 * snapshot reuses cached static and runtime segments unless their dirty state says to rebuild
 * them. The NoLock methods assume the caller already holds CoreService's write lock.
 */
using WELBEZO.Core.Extensions;
using WELBEZO.Core.Helpers;
using WELBEZO.Data.Models.Base;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Flow;
using WELBEZO.Data.Models.Record;

namespace WELBEZO.Core.Services.Data;

internal sealed partial class DataService
{
    /// <summary>
    /// Rebuilds every lookup from the current lists and clears IsEntityLookupDirty at the end. When
    /// items share a key, the later one in the list wins, because BuildLookup assigns through the
    /// indexer.
    /// </summary>
    private void RefreshEntityLookupNoLock()
    {
        MapById = BuildLookup(this.Maps, map => map.Id);
        ZoneById = BuildLookup(this.Zones, zone => zone.Id);
        NodeById = BuildLookup(this.Nodes, node => node.Id);
        NodeByCode = BuildLookup(this.Nodes, node => node.Code);
        EdgeById = BuildLookup(this.Edges, edge => edge.Id);
        EdgeByCode = BuildLookup(this.Edges, edge => edge.Code);
        CarById = BuildLookup(this.Cars, car => car.Id);
        CarByCode = BuildLookup(this.Cars, car => car.Code);
        CarBySerialNumber = BuildLookup(this.Cars, car => car.SerialNumber);
        // _carKeys is cleared and refilled so it holds exactly one Code/SerialNumber pair per
        // current car Id. It has no entries left over from removed cars.
        _carKeys.Clear();

        foreach (Car car in this.Cars)
        {
            _carKeys[car.Id] = (car.Code, car.SerialNumber);
        }

        StandbyById = BuildLookup(this.Standbys, standby => standby.Id);
        ChargeById = BuildLookup(this.Charges, charge => charge.Id);
        AvoidById = BuildLookup(this.Avoids, avoid => avoid.Id);
        TaskTemplateById = BuildLookup(this.TaskTemplates, taskTemplate => taskTemplate.Id);
        TaskTemplateByCode = BuildLookup(this.TaskTemplates, taskTemplate => taskTemplate.Code);
        CarInstantActionById = BuildLookup(this.CarInstantActions, action => action.Id);
        // Both active-instant structures are emptied first, so SyncActiveInstantNoLock counts each
        // action once instead of adding to counts from an earlier build.
        _activeInstantCounts.Clear();
        _activeInstantKeys.Clear();
        foreach (var instantAction in this.CarInstantActions)
        {
            SyncActiveInstantNoLock(instantAction);
        }

        TaskInstanceById = BuildLookup(this.TaskInstances, taskInstance => taskInstance.Id);
        CarTrafficById = BuildLookup(this.CarTraffics, traffic => traffic.Id);

        // Runs after the car, instant-action and task-instance dictionaries above are rebuilt.
        RebuildRuntimeChildLookupNoLock();
        this.IsEntityLookupDirty = false;
    }

    private static Dictionary<string, T> BuildLookup<T>(IReadOnlyList<T> items, Func<T, string> keySelector)
    {
        // The capacity is never below DirtyOccupyTrafficFullRefreshThreshold, so a short list
        // still gets that many slots. Keys compare ordinally, so "A1" and "a1" are different
        // entries.
        Dictionary<string, T> lookup = new(Math.Max(DirtyOccupyTrafficFullRefreshThreshold, items.Count), StringComparer.Ordinal);
        for (int i = 0; i < items.Count; i++)
        {
            T item = items[i];
            // Null items and blank keys are skipped, so an entity without a code is only reachable
            // through its other lookups.
            if (item is null)
            {
                continue;
            }

            string key = keySelector(item);
            if (string.IsNullOrWhiteSpace(key))
            {
                continue;
            }

            lookup[key] = item;
        }

        return lookup;
    }

    private static void UpsertLookupItemNoLock<T>(Dictionary<string, T> lookup, string key, T item)
    {
        // A blank key is ignored, matching BuildLookup, so the incremental and full builds agree
        // on which keys exist.
        if (string.IsNullOrWhiteSpace(key))
        {
            return;
        }

        lookup[key] = item;
    }

    private static void RemoveLookupItemNoLock<T>(Dictionary<string, T> lookup, string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return;
        }

        lookup.Remove(key);
    }

    /// <summary>
    /// Rebuilds the outgoing-edge index, resets the runtime index and ensures the route reference
    /// index. Only then does it bump the version, so the snapshot it publishes is built after those
    /// indexes.
    /// </summary>
    private void RebuildRuntimeStateNoLock()
    {
        EdgeOutByNodeId = BuildEdgeOutByNodeId(this.Edges);
        ResetRuntimeIndexNoLock();
        EnsureCarRouteReferenceIndexNoLock();
        TouchDataVersionNoLock();
    }

    internal void MarkRuntimeStateChanged(bool refreshDispatchableIndex)
    {
        // Public entry point that takes the write lock itself and always requests a full runtime
        // payload scan.
        this.CoreService.WriteLock(() => MarkRuntimeStateChangedNoLock(refreshDispatchableIndex, scanRuntimePayload: true));
    }

    /// <summary>
    /// Moves the given cars into the "Resyncing" recovery state and collapses their routes to the
    /// current position.
    /// </summary>
    public void RepairRecoveredCars(IEnumerable<string> carIds)
    {
        // Ids are de-duplicated ordinally and blank ids are dropped before any lock is taken. For
        // example, ["c1", "", "c1"] becomes {"c1"}, and an input with no usable ids returns
        // without locking.
        HashSet<string> ids = new(StringComparer.Ordinal);
        foreach (string carId in carIds)
        {
            if (!string.IsNullOrWhiteSpace(carId))
            {
                ids.Add(carId);
            }
        }

        if (ids.Count == 0)
        {
            return;
        }

        this.CoreService.WriteLock(() =>
        {
            bool changed = false;
            foreach (string carId in ids)
            {
                // Unknown cars are skipped, and so are cars already in "Resyncing", "Recovering"
                // or "ReplanPending". A car mid-recovery is therefore not reset back to
                // "Resyncing".
                if (!CarById.TryGetValue(carId, out Car? car) ||
                    string.Equals(car.RecoveryState, "Resyncing", StringComparison.Ordinal) ||
                    string.Equals(car.RecoveryState, "Recovering", StringComparison.Ordinal) ||
                    string.Equals(car.RecoveryState, "ReplanPending", StringComparison.Ordinal))
                {
                    continue;
                }

                car.RecoveryState = "Resyncing";
                car.CollapseRouteToCurrent();
                MarkCarUpdateCaptureDirtyNoLock(car.Id);
                MarkCarOccupyAndTrafficDirtyNoLock(car.Id);
                changed = true;
            }

            // A single commit covers all repaired cars, and it happens only when at least one car
            // changed. It also refreshes the dispatchable index, since the recovery state of those
            // cars changed.
            if (changed)
            {
                MarkRuntimeStateChangedNoLock(refreshDispatchableIndex: true, scanRuntimePayload: true);
            }
        });
    }

    /// <summary>
    /// When CoreService accepts the task state change into its queue, nothing else happens here.
    /// Otherwise the task snapshot is touched, a runtime commit notification is queued, and the
    /// change is committed immediately.
    /// </summary>
    internal void MarkTaskRuntimeStateChangedNoLock()
    {
        if (this.CoreService.TryQueueTaskStateChangeNoLock())
        {
            return;
        }

        QueueTaskRuntimeCommitNotificationNoLock();
        CommitRuntimeStateChangeNoLock();
    }

    internal void MarkRuntimeStateChangedNoLock(bool refreshDispatchableIndex, bool scanRuntimePayload = true)
    {
        CommitRuntimeStateChangedNoLock(refreshDispatchableIndex, includeTaskSnapshot: false, scanRuntimePayload);
    }

    internal void MarkRuntimeAndTaskStateChangedNoLock(bool refreshDispatchableIndex = false, bool scanRuntimePayload = true)
    {
        CommitRuntimeStateChangedNoLock(refreshDispatchableIndex, includeTaskSnapshot: true, scanRuntimePayload);
    }

    /// <summary>
    /// Same queuing check as MarkTaskRuntimeStateChangedNoLock, but without the immediate commit.
    /// It is left to whatever commit ends the enclosing write scope.
    /// </summary>
    internal void MarkTaskRuntimeStateChangedInWriteScopeNoLock()
    {
        if (this.CoreService.TryQueueTaskStateChangeNoLock())
        {
            return;
        }

        QueueTaskRuntimeCommitNotificationNoLock();
    }

    private void CommitRuntimeStateChangedNoLock(
        bool refreshDispatchableIndex,
        bool includeTaskSnapshot,
        bool scanRuntimePayload)
    {
        // The flag is ORed in, so a pending monitor change is never cleared by a later call with
        // scanRuntimePayload false.
        _monitorDirty |= scanRuntimePayload;

        // When CoreService queues the change, only the capture flags and the task state request
        // are recorded here. The indexes, traffic refresh and version bump wait for the queued
        // processing.
        if (this.CoreService.TryQueueRuntimeStateChangeNoLock(refreshDispatchableIndex, scanRuntimePayload))
        {
            if (scanRuntimePayload)
            {
                MarkRuntimeUpdateCaptureScanNoLock(includeTaskSnapshot);
            }

            if (includeTaskSnapshot)
            {
                this.CoreService.TryQueueTaskStateChangeNoLock();
            }

            return;
        }

        // Nothing was queued, so the full finalize and version bump happen now.
        FinalizeRuntimeStateChangeNoLock(refreshDispatchableIndex, includeTaskSnapshot, scanRuntimePayload);
    }

    /// <summary>
    /// Marks one car as changed: its execution is invalidated, and it is dirtied for update capture
    /// and for occupy/traffic. The commit skips the whole-fleet payload scan because the per-car
    /// dirty marks already name what to refresh.
    /// </summary>
    internal void MarkCarRuntimeStateChangedNoLock(string carId, bool refreshDispatchableIndex = false)
    {
        _monitorDirty = true;
        InvalidateCarExecutionNoLock(carId);
        MarkCarUpdateCaptureDirtyNoLock(carId);
        MarkCarOccupyAndTrafficDirtyNoLock(carId);
        CommitRuntimeStateChangedNoLock(refreshDispatchableIndex, includeTaskSnapshot: false, scanRuntimePayload: false);
    }

    internal bool PublishCarExecutionStateChangeNoLock(
        Car car,
        CoreService.CarExecutionPublishState beforeState,
        bool includeTaskSnapshot = false)
    {
        // A car instance that is no longer the current one for its id publishes nothing.
        if (!IsCurrentCarNoLock(car))
        {
            return false;
        }

        // The enable state is synced only when the enabled flag differs from the before-state. The
        // previous node id is passed along with it.
        if (beforeState.Execution.Runtime.Enabled != car.IsEnable)
        {
            this.DataAccessService.SyncCarEnableStateNoLock(car, beforeState.CurrNodeId);
        }

        // The route is reconciled with the new position before the after-state is read, so the
        // comparison sees the reconciled route.
        SyncCarPositionRouteNoLock(car, beforeState.CurrNodeId);

        CoreService.CarExecutionPublishState afterState = RefreshCarExecutionPublishStateNoLock(car);
        return PublishCarExecutionStateChangeNoLock(car, beforeState, afterState, includeTaskSnapshot);
    }

    /// <summary>
    /// 比较车辆写入前后的执行状态并发布变化 / compare a car's execution state before and after a write and publish the change:
    /// 车辆与路线更新捕获、变化的任务和即时动作、占用/交通脏集、可派车索引，必要时连同任务快照。未变化时返回 false。
    /// </summary>
    internal bool PublishCarExecutionStateChangeNoLock(
        Car car,
        CoreService.CarExecutionPublishState beforeState,
        CoreService.CarExecutionPublishState afterState,
        bool includeTaskSnapshot)
    {
        // tasksChanged is computed before the early return, because includeTaskSnapshot alone can
        // force publishing even when both states are equal.
        bool tasksChanged = !beforeState.Execution.Tasks.Equals(afterState.Execution.Tasks);
        if (beforeState == afterState && !includeTaskSnapshot)
        {
            return false;
        }

        _monitorDirty = true;
        MarkCarUpdateCaptureDirtyNoLock(car.Id);
        if (tasksChanged || includeTaskSnapshot)
        {
            // Both the before and the after task lists are marked. A task that left the car and a
            // task that joined it are each captured.
            foreach (TaskInstanceHelper.TaskState task in beforeState.Execution.Tasks.Items)
                MarkTaskInstanceUpdateCaptureDirtyNoLock(task.Life.Audit.Id);
            foreach (TaskInstanceHelper.TaskState task in afterState.Execution.Tasks.Items)
                MarkTaskInstanceUpdateCaptureDirtyNoLock(task.Life.Audit.Id);
        }

        if (!beforeState.Execution.Actions.Equals(afterState.Execution.Actions))
        {
            foreach (TaskInstanceHelper.ActionState action in beforeState.Execution.Actions.Items)
                MarkCarInstantActionUpdateCaptureDirtyNoLock(action.Life.Audit.Id);
            foreach (TaskInstanceHelper.ActionState action in afterState.Execution.Actions.Items)
                MarkCarInstantActionUpdateCaptureDirtyNoLock(action.Life.Audit.Id);
        }

        if (beforeState.Occupy != afterState.Occupy)
        {
            MarkCarOccupyAndTrafficDirtyNoLock(car.Id);
        }

        // The dispatchable index is refreshed only when HasDispatchableStateChanged reports a
        // change. A task change also promotes the commit to include the task snapshot.
        CommitRuntimeStateChangedNoLock(
            HasDispatchableStateChanged(beforeState, afterState),
            includeTaskSnapshot || tasksChanged,
            scanRuntimePayload: false);
        return true;
    }

    private static void SyncCarPositionRouteNoLock(Car car, string? previousNodeId)
    {
        // Nothing is done when the node is unchanged or the car has no route.
        if (previousNodeId == car.CurrNodeId || car.CarNodes.Count == 0)
        {
            return;
        }

        // If the new current node is still on the route, the route stays as it is.
        foreach (CarNode node in car.CarNodes)
        {
            if (node.NodeId == car.CurrNodeId)
            {
                return;
            }
        }

        // The current edge is read before CollapseRouteToCurrent and written back afterwards, so
        // it keeps those values after the route collapses.
        Edge? currEdge = car.CurrEdge;
        string? currEdgeId = car.CurrEdgeId;
        car.CollapseRouteToCurrent();
        car.CurrEdge = currEdge;
        car.CurrEdgeId = currEdgeId;
    }

    private static bool HasDispatchableStateChanged(
        CoreService.CarExecutionPublishState beforeState,
        CoreService.CarExecutionPublishState afterState)
    {
        // This reports a change when dispatchability flips, or when a dispatchable car moves. For
        // example, dispatchable at N1 then dispatchable at N2 gives true. Non-dispatchable at N1
        // then non-dispatchable at N2 gives false.
        return beforeState.IsDispatchable != afterState.IsDispatchable ||
               (beforeState.IsDispatchable &&
                afterState.IsDispatchable &&
                !string.Equals(beforeState.CurrNodeId, afterState.CurrNodeId, StringComparison.Ordinal));
    }

    private void FinalizeRuntimeStateChangeNoLock(
        bool refreshDispatchableIndex,
        bool includeTaskSnapshot,
        bool scanRuntimePayload)
    {
        // These steps come before CommitRuntimeStateChangeNoLock because its version bump
        // publishes the read snapshot. Dirty flags and index touches must already be in place for
        // that snapshot to include them.
        if (scanRuntimePayload)
        {
            MarkRuntimeUpdateCaptureScanNoLock(includeTaskSnapshot);
            InvalidateRuntimeReadSnapshotNoLock(
                RuntimeReadSnapshotDirtyFlags.Cars |
                RuntimeReadSnapshotDirtyFlags.EnabledCars |
                RuntimeReadSnapshotDirtyFlags.DispatchableCars |
                RuntimeReadSnapshotDirtyFlags.CarTraffics |
                RuntimeReadSnapshotDirtyFlags.ActiveCarTraffics |
                RuntimeReadSnapshotDirtyFlags.CarLookups);
        }

        if (refreshDispatchableIndex)
        {
            TouchDispatchableCarIndexNoLock();
        }

        // The occupy/traffic refresh also runs without a scan whenever per-car dirty marks are
        // pending, for example those set by MarkCarRuntimeStateChangedNoLock.
        if (scanRuntimePayload || HasPendingOccupyAndTrafficRefreshNoLock())
        {
            RefreshDirtyOccupyAndTrafficNoLock();
        }

        if (includeTaskSnapshot)
        {
            TouchTaskRuntimeSnapshotNoLock();
        }

        CommitRuntimeStateChangeNoLock();
    }

    private void MarkRuntimeUpdateCaptureScanNoLock(bool includeTaskSnapshot)
    {
        // The flags are ORed in, so earlier requests for other capture areas are kept.
        UpdateCaptureRefreshFlags |= UpdateCaptureDirtyFlags.Cars |
                                     UpdateCaptureDirtyFlags.Routes |
                                     UpdateCaptureDirtyFlags.CarTraffics;

        if (includeTaskSnapshot)
        {
            UpdateCaptureRefreshFlags |= UpdateCaptureDirtyFlags.TaskInstances;
        }
    }

    /// <summary>
    /// For each unfinished traffic record, this fills in missing car references from CarById. It
    /// then refreshes the stored car codes, and an unresolved car keeps its stored code.
    /// </summary>
    internal void SyncActiveCarTrafficCodesNoLock()
    {
        for (int i = 0; i < CarTraffics.Count; i++)
        {
            CarTraffic traffic = CarTraffics[i];
            if (traffic.IsFinish)
            {
                continue;
            }

            traffic.FromCar ??= CarById.GetValueOrDefault(traffic.FromCarId);
            traffic.ToCar ??= CarById.GetValueOrDefault(traffic.ToCarId);

            string? fromCarCode = traffic.FromCar?.Code ?? traffic.FromCarCode;
            string? toCarCode = traffic.ToCar?.Code ?? traffic.ToCarCode;
            bool codesChanged = traffic.FromCarCode != fromCarCode || traffic.ToCarCode != toCarCode;
            traffic.FromCarCode = fromCarCode;
            traffic.ToCarCode = toCarCode;
            // Update capture is marked only for records whose codes actually changed. The traffic
            // snapshot segments are invalidated either way.
            if (codesChanged)
            {
                MarkCarTrafficUpdateCaptureDirtyNoLock(traffic.Id);
            }
        }

        InvalidateRuntimeReadSnapshotNoLock(
            RuntimeReadSnapshotDirtyFlags.CarTraffics |
            RuntimeReadSnapshotDirtyFlags.ActiveCarTraffics);
    }

    private static bool TryFinishTraffic(CarTraffic traffic, DateTime now)
    {
        // A record that is already finished returns false and is left untouched, so finishing it
        // twice has no further effect.
        if (traffic.IsFinish)
        {
            return false;
        }

        traffic.IsFinish = true;
        // EndTime becomes the latest of EndTime, StartTime and now, and a null time never wins a
        // comparison. For example, with StartTime at 5, EndTime at 2 and now at 3, the effective
        // time is 5, so EndTime becomes 5.
        DateTime? effectiveStartTime = traffic.EndTime > traffic.StartTime ? traffic.EndTime : traffic.StartTime;
        traffic.EndTime = effectiveStartTime > now ? effectiveStartTime : now;
        traffic.Touch(now);

        return true;
    }

    /// <summary>
    /// Index removal, capture marking and snapshot invalidation run only on the first successful
    /// finish.
    /// </summary>
    internal bool FinishCarTrafficNoLock(CarTraffic traffic, DateTime now)
    {
        if (!TryFinishTraffic(traffic, now))
        {
            return false;
        }

        RemoveTrafficFromIndexNoLock(traffic);
        MarkCarTrafficUpdateCaptureDirtyNoLock(traffic.Id);
        InvalidateRuntimeReadSnapshotNoLock(
            RuntimeReadSnapshotDirtyFlags.CarTraffics |
            RuntimeReadSnapshotDirtyFlags.ActiveCarTraffics);
        return true;
    }

    private bool RefreshCarRouteOccupyAndTrafficCoreNoLock(Car car, DateTime now)
    {
        // Both refreshes are called unconditionally through separate variables. A change in occupy
        // does not skip the traffic refresh, as a short-circuiting || would.
        bool occupyChanged = RefreshCarRouteOccupyNoLock(car, now);
        bool trafficChanged = RefreshCarRouteTrafficNoLock(car, now);
        return occupyChanged || trafficChanged;
    }

    private bool RefreshCarRouteTrafficNoLock(Car car, DateTime now)
    {
        // The occupy lookups must exist before a target car is searched in them.
        EnsureTrafficLookupInitializedNoLock();

        bool trafficChanged = false;
        // Only enabled cars look for a target to add traffic against. RemoveCarTraffic runs for
        // every car, enabled or not, after any add.
        if (car.IsEnable)
        {
            Car? targetCar = FindRouteTrafficTargetCar(car, OccupyNodeLookup, OccupyEdgeLookup);
            if (targetCar is not null)
            {
                trafficChanged |= AddCarTraffic(car, targetCar, now);
            }
        }

        trafficChanged |= RemoveCarTraffic(car, now);
        return trafficChanged;
    }
    private static Car? FindRouteTrafficTargetCar(Car fromCar, TrafficOccupyLookup lookup)
    {
        return FindRouteTrafficTargetCar(fromCar, lookup.NodeById, lookup.EdgeById);
    }

    private static Car? FindRouteTrafficTargetCar(Car fromCar, IReadOnlyDictionary<string, Car> nodeById, IReadOnlyDictionary<string, Car> edgeById)
    {
        // The next node is checked before the next edge, and a match on the car itself is ignored.
        // For example, if car A's next node is held by B and its next edge by C, the result is B.
        if (!string.IsNullOrWhiteSpace(fromCar.NextNodeId) &&
            nodeById.TryGetValue(fromCar.NextNodeId, out Car? targetCar) &&
            !targetCar.IsSameCar(fromCar))
        {
            return targetCar;
        }

        return !string.IsNullOrWhiteSpace(fromCar.NextEdgeId) &&
               edgeById.TryGetValue(fromCar.NextEdgeId, out targetCar) &&
               !targetCar.IsSameCar(fromCar)
            ? targetCar
            : null;
    }

    internal void TouchDataVersionNoLock()
    {
        // Interlocked.Increment gives each call a distinct, increasing version, which is stamped
        // on the snapshot published here.
        PublishReadSnapshotNoLock(Interlocked.Increment(ref _dataVersion));
    }

    private void CommitRuntimeStateChangeNoLock()
    {
        // The snapshot is published before CoreService is notified of the commit.
        TouchDataVersionNoLock();
        this.CoreService.NotifyRuntimeStateCommittedNoLock();
    }

    private void QueueTaskRuntimeCommitNotificationNoLock()
    {
        TouchTaskRuntimeSnapshotNoLock();
        this.DataAccessService.QueueRuntimeCommitNotificationNoLock();
    }

    private void PublishReadSnapshotNoLock(long version)
    {
        // While _installing is set, nothing is published, but the version counter has already
        // advanced.
        if (_installing)
        {
            return;
        }

        // _monitorVersion only advances when _monitorDirty is set. For example, version 7 with the
        // flag set records monitor version 7, and a later version 8 without the flag still
        // publishes monitor version 7.
        if (_monitorDirty)
        {
            _monitorVersion = version;
            _monitorDirty = false;
        }

        StaticReadSnapshotSegment staticSnapshot = GetStaticReadSnapshotNoLock();
        RuntimeReadSnapshotSegment runtimeSnapshot = GetRuntimeReadSnapshotNoLock();
        _readSnapshot = new DataReadSnapshot(version, staticSnapshot, runtimeSnapshot, _monitorVersion);
    }

    private StaticReadSnapshotSegment GetStaticReadSnapshotNoLock()
    {
        // The static segment is rebuilt as a whole only when IsStaticReadSnapshotDirty is set.
        // Otherwise the cached frozen copies are returned unchanged.
        if (!IsStaticReadSnapshotDirty)
        {
            return CachedStaticReadSnapshot;
        }

        CachedStaticReadSnapshot = new StaticReadSnapshotSegment(
            SnapshotHelper.FreezeList(this.Maps),
            SnapshotHelper.FreezeDictionary(MapById),
            SnapshotHelper.FreezeList(this.Zones),
            SnapshotHelper.FreezeList(this.Nodes),
            SnapshotHelper.FreezeList(this.Edges),
            SnapshotHelper.FreezeList(this.Standbys),
            SnapshotHelper.FreezeList(this.Charges),
            SnapshotHelper.FreezeList(this.Avoids),
            SnapshotHelper.FreezeList(this.TaskTemplates),
            SnapshotHelper.FreezeDictionary(ZoneById),
            SnapshotHelper.FreezeDictionary(NodeById),
            SnapshotHelper.FreezeDictionary(NodeByCode),
            SnapshotHelper.FreezeDictionary(EdgeById),
            SnapshotHelper.FreezeDictionary(EdgeByCode),
            SnapshotHelper.FreezeDictionary(StandbyById),
            SnapshotHelper.FreezeDictionary(ChargeById),
            SnapshotHelper.FreezeDictionary(AvoidById),
            SnapshotHelper.FreezeDictionary(TaskTemplateById),
            SnapshotHelper.FreezeDictionary(TaskTemplateByCode),
            SnapshotHelper.FreezeDictionary(EdgeOutByNodeId));
        IsStaticReadSnapshotDirty = false;
        return CachedStaticReadSnapshot;
    }

    private RuntimeReadSnapshotSegment GetRuntimeReadSnapshotNoLock()
    {
        RuntimeReadSnapshotDirtyFlags dirtyFlags = RuntimeReadSnapshotDirtyState;
        // With no dirty flags, the cached runtime segment is returned as is.
        if (dirtyFlags == RuntimeReadSnapshotDirtyFlags.None)
        {
            return CachedRuntimeReadSnapshot;
        }

        // Each part is refrozen only when its own flag is set, and clean parts reuse the previous
        // segment's objects. All three car lookups share the CarLookups flag, and diaries and
        // alarms share CarRecords.
        RuntimeReadSnapshotSegment current = CachedRuntimeReadSnapshot;
        bool carsDirty = HasDirtyFlag(dirtyFlags, RuntimeReadSnapshotDirtyFlags.Cars);
        bool enabledCarsDirty = HasDirtyFlag(dirtyFlags, RuntimeReadSnapshotDirtyFlags.EnabledCars);
        bool dispatchableCarsDirty = HasDirtyFlag(dirtyFlags, RuntimeReadSnapshotDirtyFlags.DispatchableCars);
        bool carInstantActionsDirty = HasDirtyFlag(dirtyFlags, RuntimeReadSnapshotDirtyFlags.CarInstantActions);
        bool taskInstancesDirty = HasDirtyFlag(dirtyFlags, RuntimeReadSnapshotDirtyFlags.TaskInstances);
        bool carTrafficsDirty = HasDirtyFlag(dirtyFlags, RuntimeReadSnapshotDirtyFlags.CarTraffics);
        bool distributeTasksDirty = HasDirtyFlag(dirtyFlags, RuntimeReadSnapshotDirtyFlags.DistributeTaskInstances);
        bool activeTrafficsDirty = HasDirtyFlag(dirtyFlags, RuntimeReadSnapshotDirtyFlags.ActiveCarTraffics);
        bool carLookupsDirty = HasDirtyFlag(dirtyFlags, RuntimeReadSnapshotDirtyFlags.CarLookups);
        (IReadOnlyList<Diary> carDiaries, IReadOnlyList<Alarm> carAlarms) = HasDirtyFlag(dirtyFlags, RuntimeReadSnapshotDirtyFlags.CarRecords)
            ? BuildCarRecordSnapshotsNoLock()
            : (current.CarDiaries, current.CarAlarms);

        RuntimeReadSnapshotSegment next = new(
            carsDirty ? FreezeIfChanged(this.Cars, current.Cars) : current.Cars,
            enabledCarsDirty ? FreezeIfChanged(GetEnabledCarsNoLock(), current.EnabledCars) : current.EnabledCars,
            dispatchableCarsDirty ? FreezeIfChanged(GetDispatchableCarsNoLock(), current.DispatchableCars) : current.DispatchableCars,
            carInstantActionsDirty ? FreezeIfChanged(this.CarInstantActions, current.CarInstantActions) : current.CarInstantActions,
            taskInstancesDirty ? FreezeIfChanged(this.TaskInstances, current.TaskInstances) : current.TaskInstances,
            carTrafficsDirty ? FreezeIfChanged(this.CarTraffics, current.CarTraffics) : current.CarTraffics,
            distributeTasksDirty ? FreezeIfChanged(GetDistributeTaskInstancesByPriorityNoLock(), current.DistributeTaskInstances) : current.DistributeTaskInstances,
            activeTrafficsDirty ? FreezeIfChanged(GetNotFinishCarTrafficsByPriorityNoLock(), current.ActiveCarTraffics) : current.ActiveCarTraffics,
            carLookupsDirty ? FreezeIfChanged(CarById, current.CarById) : current.CarById,
            carLookupsDirty ? FreezeIfChanged(CarByCode, current.CarByCode) : current.CarByCode,
            carLookupsDirty ? FreezeIfChanged(CarBySerialNumber, current.CarBySerialNumber) : current.CarBySerialNumber,
            carDiaries,
            carAlarms);

        CachedRuntimeReadSnapshot = next;
        // Flags are cleared only after the new segment is cached, so the next publish reuses it
        // until another invalidation.
        RuntimeReadSnapshotDirtyState = RuntimeReadSnapshotDirtyFlags.None;
        return next;
    }
}
