/*
 * Keeps car-to-car traffic records and several lazily built lookup structures inside DataService:
 * active traffic keyed by an unordered pair of car ids, per-car traffic lists, node and edge
 * occupancy maps, and car and task instance indexes. Methods ending in NoLock take no lock
 * themselves, and RemoveData reaches them through ExecuteWriteAndTouchOnChange. Each index is
 * built once by its Ensure method when its initialized flag is false. After that, Add, Remove and
 * Sync methods keep it current item by item, and Touch methods clear flags or set dirty bits so
 * the next reader rebuilds it. Changes also mark capture dirty state and invalidate runtime read
 * snapshot flags.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Common.NETCore.Timing;
using WELBEZO.Core.Extensions;
using WELBEZO.Core.Helpers;
using WELBEZO.Data.Models.Base;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Flow;
using WELBEZO.Data.Models.Instant;
using WELBEZO.Data.Models.Record;

namespace WELBEZO.Core.Services.Data
{
    internal sealed partial class DataService
    {
        #region 任务索引
        /// <summary>
        /// Counts occupied resources and adds to the caller's counters. invalid grows for each
        /// occupied resource whose car id is blank or unknown. multiple grows once per car that
        /// holds more than one resource. _healthOwners stores false the first time a car is seen
        /// and true once it has been counted as multiple. A car on three resources therefore adds 1
        /// to multiple, not 2. Entries stay in _healthOwners after the call, so a car recorded by
        /// an earlier call already counts as seen.
        /// </summary>
        private int CaptureOccupyHealth<TResource>(IReadOnlyList<TResource> resources, ref int invalid, ref int multiple)
            where TResource : class
        {
            var occupyCount = 0;
            foreach (var resource in resources)
            {
                if (!TryGetOccupyCarId(resource, out var carId))
                    continue;
                occupyCount++;
                if (string.IsNullOrWhiteSpace(carId) || !CarById.ContainsKey(carId))
                {
                    invalid++;
                    continue;
                }
                if (!_healthOwners.TryGetValue(carId, out var claimed))
                {
                    _healthOwners.Add(carId, false);
                    continue;
                }
                if (claimed)
                    continue;
                _healthOwners[carId] = true;
                multiple++;
            }

            return occupyCount;
        }

        /// <summary>
        /// Only occupied Node and Edge instances return true. The id comes from OccupyCarId first
        /// and falls back to the attached car's Id. The id may still be null while the method
        /// returns true, and the caller counts that case as invalid.
        /// </summary>
        private static bool TryGetOccupyCarId<TResource>(TResource resource, out string? carId)
            where TResource : class
        {
            carId = resource switch
            {
                Node node when node.IsOccupy => node.OccupyCarId ?? node.OccupyCar?.Id,
                Edge edge when edge.IsOccupy => edge.OccupyCarId ?? edge.OccupyCar?.Id,
                _ => null,
            };
            return resource is (Node { IsOccupy: true } or Edge { IsOccupy: true });
        }

        /// <summary>
        /// 按传入时间删除过旧的运行数据。
        /// </summary>
        /// <param name="time">当前删除基准时间。</param>
        /// <remarks>
        /// 调用前必须确保 <see cref="CoreSemaphore.WaitSlotAsync()"/> 已返回 <c>true</c>。
        /// </remarks>
        internal void RemoveData(DateTime time) =>
            ExecuteWriteAndTouchOnChange(() => RemoveDataNoLock(time));

        /// <summary>
        /// Goes through each store that RemoveDelayedModelsNoLock trims by time: car diaries and
        /// alarms, instant actions, task instances and traffic. It cleans up the matching indexes
        /// for removed items and reports whether anything changed.
        /// </summary>
        private bool RemoveDataNoLock(DateTime time)
        {
            var changed = false;

            // Only cars in _pendingRecordCars are visited. TouchCarIndexNoLock fills this set with
            // every car that has records.
            foreach (var carId in _pendingRecordCars)
            {
                if (!CarById.TryGetValue(carId, out var car))
                {
                    _pendingRecordCars.Remove(carId);
                    continue;
                }

                // The non-short-circuit | makes sure alarms are trimmed even when diaries already
                // reported a change.
                if (RemoveDelayedModelsNoLock(car.Diarys, time) |
                    RemoveDelayedModelsNoLock(car.Alarms, time))
                {
                    DirtyCarRecordCarIds.Add(carId);
                    TouchCarRecordSnapshotNoLock();
                    changed = true;
                }
                // A car with no diaries or alarms left is dropped from the pending set, so later
                // calls skip it until TouchCarIndexNoLock adds it again.
                if (car.Diarys.Count == 0 && car.Alarms.Count == 0)
                    _pendingRecordCars.Remove(carId);
            }

            // The callback runs for each removed action, so the execute index and the lookup never
            // keep ids of removed actions.
            if (RemoveDelayedModelsNoLock(CarInstantActions, time, action =>
                {
                    RemoveCarInstantActionExecuteIndexNoLock(action.Id);
                    RemoveCarInstantActionLookupNoLock(action.Id);
                }))
            {
                TouchCarInstantActionIndexNoLock();
                changed = true;
            }

            // Each removed task instance is taken out of the dispatch, execute and lookup indexes
            // before the task indexes are marked for rebuild.
            if (RemoveDelayedModelsNoLock(TaskInstances, time, taskInstance =>
                {
                    RemoveTaskInstanceDispatchIndexNoLock(taskInstance.Id);
                    RemoveTaskInstanceExecuteIndexNoLock(taskInstance.Id);
                    RemoveTaskInstanceLookupNoLock(taskInstance.Id);
                }))
            {
                TouchTaskInstanceIndexNoLock();
                changed = true;
            }

            var trafficChanged = RemoveDelayedModelsNoLock(CarTraffics, time, traffic =>
            {
                RemoveTrafficFromIndexNoLock(traffic);
                RemoveCarTrafficCaptureStateNoLock(traffic.Id);
            });
            changed |= trafficChanged;
            // Without a traffic change, the traffic index and traffic snapshots stay as they are.
            if (!trafficChanged) return changed;
            ResetTrafficIndexNoLock();
            InvalidateRuntimeReadSnapshotNoLock(
                RuntimeReadSnapshotDirtyFlags.CarTraffics |
                RuntimeReadSnapshotDirtyFlags.ActiveCarTraffics);

            return changed;
        }

        /// <summary>
        /// 结束涉及缺失或已停用小车的交互记录。
        /// </summary>
        /// <param name="now">结束时间。</param>
        /// <returns>true=有交互被结束</returns>
        private bool SetTrafficFinish(DateTime now)
        {
            var changed = false;

            // Finishes an active record when either end is null or disabled. Each record that is
            // actually finished leaves the active index and is marked for update capture.
            foreach (var traffic in GetActiveTrafficSnapshotNoLock())
            {
                var fromCar = traffic.FromCar;
                var toCar = traffic.ToCar;

                if (fromCar is null || toCar is null || !fromCar.IsEnable || !toCar.IsEnable)
                {
                    if (TryFinishTraffic(traffic, now))
                    {
                        RemoveTrafficFromIndexNoLock(traffic);
                        MarkCarTrafficUpdateCaptureDirtyNoLock(traffic.Id);
                        changed = true;
                    }
                }
            }

            if (changed)
                TouchTrafficSnapshotNoLock();
            return changed;
        }

        /// <summary>
        /// 记录两台小车之间的交互次数。
        /// </summary>
        /// <param name="fromCar">当前小车。</param>
        /// <param name="toCar">相关小车。</param>
        /// <param name="now">交互发生时间。</param>
        private bool AddCarTraffic(Car fromCar, Car toCar, DateTime now)
        {
            var key = GetTrafficKey(fromCar.Id, toCar.Id);
            if (!ActiveTrafficLookup.TryGetValue(key, out var traffic) || traffic.IsFinish)
            {
                traffic = CreateCarTraffic(fromCar, toCar, now);
                CarTraffics.Add(traffic);
                UpsertLookupItemNoLock(CarTrafficById, traffic.Id, traffic);
                AddTrafficToIndexNoLock(traffic);
                MarkCarTrafficUpdateCaptureDirtyNoLock(traffic.Id);
                TouchTrafficSnapshotNoLock();
                return true;
            }

            var changed = TouchCarTraffic(traffic, fromCar, toCar, now);
            if (changed)
            {
                MarkCarTrafficUpdateCaptureDirtyNoLock(traffic.Id);
                TouchActiveTrafficSortNoLock();
                TouchActiveTrafficSnapshotNoLock();
            }
            return changed;
        }

        private static CarTraffic CreateCarTraffic(Car fromCar, Car toCar, DateTime now) => new()
        {
            FromCar = fromCar,
            FromCarId = fromCar.Id,
            FromCarCode = fromCar.Code,
            ToCar = toCar,
            ToCarId = toCar.Id,
            ToCarCode = toCar.Code,
            Count = 1,
            IsMutual = false,
            IsFinish = false,
            StartTime = now,
            CreateAt = now,
            UpdateAt = now,
        };

        /// <summary>
        /// Overwrites both ends with the latest direction and reopens the record. Count only grows
        /// when something differs from the stored state. Example: stored A→B with Count 1. A call
        /// with B→A differs in direction, so Count becomes 2 and IsMutual becomes true. Repeating
        /// B→A changes nothing. A→B again raises Count to 3. IsMutual never goes back to false.
        /// Count stops growing at int.MaxValue because the addition is done in long.
        /// </summary>
        private static bool TouchCarTraffic(CarTraffic traffic, Car fromCar, Car toCar, DateTime now)
        {
            var isMutual = CarStateHelper.IsSameCar(toCar, traffic.FromCarId, traffic.FromCar) &&
                           CarStateHelper.IsSameCar(fromCar, traffic.ToCarId, traffic.ToCar);
            var changed = !CarStateHelper.IsSameCar(fromCar, traffic.FromCarId, traffic.FromCar) ||
                          !CarStateHelper.IsSameCar(toCar, traffic.ToCarId, traffic.ToCar) ||
                          !string.Equals(traffic.FromCarId, fromCar.Id, StringComparison.Ordinal) ||
                          !string.Equals(traffic.ToCarId, toCar.Id, StringComparison.Ordinal) ||
                          traffic.FromCarCode != fromCar.Code ||
                          traffic.ToCarCode != toCar.Code ||
                          (!traffic.IsMutual && isMutual) ||
                          traffic.IsFinish;

            traffic.FromCar = fromCar;
            traffic.FromCarId = fromCar.Id;
            traffic.ToCar = toCar;
            traffic.ToCarId = toCar.Id;
            traffic.FromCarCode = fromCar.Code;
            traffic.ToCarCode = toCar.Code;
            traffic.IsMutual = traffic.IsMutual || isMutual;
            traffic.IsFinish = false;
            if (changed)
            {
                traffic.Count = (int)Math.Min(int.MaxValue, (long)traffic.Count + 1);
                traffic.Touch(now);
            }

            return changed;
        }

        /// <summary>
        /// The pair still interacts while either car's next node is the other's current node, or
        /// its next edge is the edge the other currently occupies. Both directions are checked.
        /// </summary>
        private static bool IsTrafficStillActive(CarTraffic traffic)
        {
            var fromCar = traffic.FromCar;
            var toCar = traffic.ToCar;
            if (fromCar is null || toCar is null)
                return false;

            return HasSameId(toCar.CurrNodeId, fromCar.NextNodeId) ||
                   HasSameId(GetCurrentOccupyEdgeId(toCar), fromCar.NextEdgeId) ||
                   HasSameId(fromCar.CurrNodeId, toCar.NextNodeId) ||
                   HasSameId(GetCurrentOccupyEdgeId(fromCar), toCar.NextEdgeId);
        }

        /// <summary>
        /// A blank id never matches, so two cars with no next node are not treated as interacting.
        /// </summary>
        private static bool HasSameId(string? leftId, string? rightId)
        {
            return !string.IsNullOrWhiteSpace(leftId) &&
                   string.Equals(leftId, rightId, StringComparison.Ordinal);
        }

        /// <summary>
        /// Finished or incomplete records are never indexed. If a different record already holds
        /// the same unordered key, that record absorbs the new one through a merge, and the new one
        /// is not indexed. A record whose two ends are the same car is listed once under that car.
        /// </summary>
        private void AddTrafficToIndexNoLock(CarTraffic traffic)
        {
            if (!IsActiveTrafficIndexable(traffic))
                return;

            var key = GetTrafficKey(traffic.FromCarId, traffic.ToCarId);
            if (ActiveTrafficLookup.TryGetValue(key, out var activeTraffic) &&
                !ReferenceEquals(activeTraffic, traffic))
            {
                MergeDuplicateTrafficNoLock(activeTraffic, traffic, Clock.Now);
                return;
            }

            ActiveTrafficLookup[key] = traffic;
            AddTrafficByCarId(traffic.FromCarId, traffic);
            if (!string.Equals(traffic.ToCarId, traffic.FromCarId, StringComparison.Ordinal))
            {
                AddTrafficByCarId(traffic.ToCarId, traffic);
            }
            TouchActiveTrafficSortNoLock();
        }

        /// <summary>
        /// The surviving record keeps the higher Count, the mutual flag of either record, and the
        /// later UpdateAt before Touch(now). The duplicate is finished, and both are marked dirty
        /// so the capture sees both changes.
        /// </summary>
        private void MergeDuplicateTrafficNoLock(CarTraffic target, CarTraffic duplicate, DateTime now)
        {
            target.Count = Math.Max(target.Count, duplicate.Count);
            target.IsMutual |= duplicate.IsMutual;
            target.UpdateAt = target.UpdateAt > duplicate.UpdateAt
                ? target.UpdateAt
                : duplicate.UpdateAt;
            target.Touch(now);
            TryFinishTraffic(duplicate, now);
            MarkCarTrafficUpdateCaptureDirtyNoLock(target.Id);
            MarkCarTrafficUpdateCaptureDirtyNoLock(duplicate.Id);
        }

        private static bool IsActiveTrafficIndexable(CarTraffic traffic)
        {
            return !traffic.IsFinish &&
                   traffic.FromCar is not null &&
                   traffic.ToCar is not null &&
                   !string.IsNullOrWhiteSpace(traffic.FromCarId) &&
                   !string.IsNullOrWhiteSpace(traffic.ToCarId);
        }

        /// <summary>
        /// Does nothing before the index is built, because building it later reads CarTraffics
        /// again. The key entry is removed only when it points to this exact instance, so removing
        /// a merged duplicate leaves the surviving record in place.
        /// </summary>
        private void RemoveTrafficFromIndexNoLock(CarTraffic traffic)
        {
            if (!IsTrafficLookupInitialized)
                return;

            var key = GetTrafficKey(traffic.FromCarId, traffic.ToCarId);
            if (ActiveTrafficLookup.TryGetValue(key, out var indexedTraffic) &&
                ReferenceEquals(indexedTraffic, traffic))
            {
                ActiveTrafficLookup.Remove(key);
            }

            RemoveTrafficByCarId(traffic.FromCarId, traffic);
            if (!string.Equals(traffic.ToCarId, traffic.FromCarId, StringComparison.Ordinal))
            {
                RemoveTrafficByCarId(traffic.ToCarId, traffic);
            }
            TouchActiveTrafficSortNoLock();
        }

        /// <summary>
        /// Creates a car's list on first use.
        /// </summary>
        private void AddTrafficByCarId(string carId, CarTraffic traffic)
        {
            if (!ActiveTrafficByCarId.TryGetValue(carId, out var traffics))
            {
                traffics = [];
                ActiveTrafficByCarId[carId] = traffics;
            }

            traffics.Add(traffic);
        }

        /// <summary>
        /// An empty list is removed, so ActiveTrafficByCarId only holds cars that have active
        /// records.
        /// </summary>
        private void RemoveTrafficByCarId(string carId, CarTraffic traffic)
        {
            if (!ActiveTrafficByCarId.TryGetValue(carId, out var traffics))
                return;

            traffics.Remove(traffic);
            if (traffics.Count == 0)
                ActiveTrafficByCarId.Remove(carId);
        }

        /// <summary>
        /// Orders the two ids by ordinal comparison so the key does not depend on direction. For
        /// example ("B", "A") becomes ("A", "B"), and equal ids give (id, id).
        /// </summary>
        private static (string fromCarId, string toCarId) GetTrafficKey(string fromCarId, string toCarId)
        {
            return string.CompareOrdinal(fromCarId, toCarId) <= 0
                ? (fromCarId, toCarId)
                : (toCarId, fromCarId);
        }

        /// <summary>
        /// 将发送小车与同一车辆相关的交互结束。
        /// </summary>
        /// <param name="fromCar">发送小车。</param>
        /// <param name="now">结束时间。</param>
        private bool RemoveCarTraffic(Car fromCar, DateTime now)
        {
            var changed = false;

            if (!ActiveTrafficByCarId.TryGetValue(fromCar.Id, out var traffics))
                return false;

            for (var i = traffics.Count - 1; i >= 0; i--)
            {
                var traffic = traffics[i];
                if (traffic.IsFinish)
                    continue;

                // Skips records where the car matches neither end by IsSameCar, even though they
                // are listed under its id.
                if (!CarStateHelper.IsSameCar(fromCar, traffic.FromCarId, traffic.FromCar) &&
                    !CarStateHelper.IsSameCar(fromCar, traffic.ToCarId, traffic.ToCar))
                {
                    continue;
                }

                if (IsTrafficStillActive(traffic))
                    continue;

                if (TryFinishTraffic(traffic, now))
                {
                    RemoveTrafficFromIndexNoLock(traffic);
                    MarkCarTrafficUpdateCaptureDirtyNoLock(traffic.Id);
                    changed = true;
                }
            }

            if (changed)
                TouchTrafficSnapshotNoLock();
            return changed;
        }

        /// <summary>
        /// Builds the node and edge occupancy maps once, with id → occupying car. An occupied
        /// resource whose car cannot be resolved to an enabled car has its occupancy cleared at the
        /// current clock time. A resolved one is normalized to that car. It returns true only when
        /// some occupancy was cleared, so the caller knows the data changed.
        /// </summary>
        private bool EnsureOccupyLookupInitializedNoLock()
        {
            if (IsOccupyLookupInitialized)
                return false;

            var now = Clock.Now;
            var changed = false;
            OccupyNodeLookup = new Dictionary<string, Car>(
                Math.Max(DirtyOccupyTrafficFullRefreshThreshold, Cars.Count), StringComparer.Ordinal);
            OccupyEdgeLookup = new Dictionary<string, Car>(
                Math.Max(DirtyOccupyTrafficFullRefreshThreshold, Cars.Count), StringComparer.Ordinal);

            foreach (var node in Nodes)
            {
                if (!node.IsOccupy)
                    continue;

                var car = ResolveEnabledOccupyCarNoLock(node.OccupyCarId, node.OccupyCar);
                if (car is null)
                {
                    ClearNodeOccupy(node, now);
                    changed = true;
                    continue;
                }

                NormalizeNodeOccupy(node, car);
                OccupyNodeLookup[node.Id] = car;
            }

            foreach (var edge in Edges)
            {
                if (!edge.IsOccupy)
                    continue;

                var car = ResolveEnabledOccupyCarNoLock(edge.OccupyCarId, edge.OccupyCar);
                if (car is null)
                {
                    ClearEdgeOccupy(edge, now);
                    changed = true;
                    continue;
                }

                NormalizeEdgeOccupy(edge, car);
                OccupyEdgeLookup[edge.Id] = car;
            }

            IsOccupyLookupInitialized = true;
            return changed;
        }

        /// <summary>
        /// Prefers the indexed car for the id when it is enabled. Otherwise it accepts the attached
        /// car object if that car is enabled, has an id, and is either not in CarById or is the
        /// same instance stored there. Example: an attached car "Y" that is enabled but differs
        /// from CarById["Y"] gives null.
        /// </summary>
        private Car? ResolveEnabledOccupyCarNoLock(string? carId, Car? car)
        {
            if (!string.IsNullOrWhiteSpace(carId) &&
                CarById.TryGetValue(carId, out var indexedCar) &&
                indexedCar.IsEnable)
            {
                return indexedCar;
            }

            if (car is not null && car.IsEnable && !string.IsNullOrWhiteSpace(car.Id) &&
                (!CarById.TryGetValue(car.Id, out var copiedIndexedCar) || ReferenceEquals(copiedIndexedCar, car)))
            {
                return car;
            }

            return null;
        }

        /// <summary>
        /// Builds the active traffic indexes once from every stored record, through
        /// AddTrafficToIndexNoLock. Finished records are skipped and duplicates are merged as they
        /// are found.
        /// </summary>
        private void EnsureTrafficLookupInitializedNoLock()
        {
            if (IsTrafficLookupInitialized)
                return;

            // Uses long so that twice the car count cannot overflow.
            var rawCapacity = (int)Math.Min((long)Cars.Count * 2, int.MaxValue);
            // The capacity is never below the threshold and never above the larger of the
            // threshold and twice the car count. It equals the traffic count when that count lies
            // between those two bounds.
            var capacity = Math.Max(
                DirtyOccupyTrafficFullRefreshThreshold,
                Math.Min(CarTraffics.Count, Math.Max(DirtyOccupyTrafficFullRefreshThreshold, rawCapacity)));
            ActiveTrafficLookup = new Dictionary<(string fromCarId, string toCarId), CarTraffic>(capacity);
            ActiveTrafficByCarId = new Dictionary<string, List<CarTraffic>>(capacity, StringComparer.Ordinal);
            ActiveTrafficByPriority = [];
            // The priority list starts empty and dirty, so its first reader sorts it.
            IsActiveTrafficByPriorityDirty = true;

            foreach (var traffic in CarTraffics)
                AddTrafficToIndexNoLock(traffic);

            IsTrafficLookupInitialized = true;
        }

        /// <summary>
        /// Adds every car that has diaries or alarms to the pending set, so RemoveData visits it
        /// again. It also marks the car-derived caches, task constraint data and snapshots as
        /// stale.
        /// </summary>
        internal void TouchCarIndexNoLock()
        {
            foreach (var car in Cars)
            {
                if (car.Diarys.Count > 0 || car.Alarms.Count > 0)
                    _pendingRecordCars.Add(car.Id);
            }

            IsEnabledCarsDirty = true;
            IsDistributeTaskInstancesDirty = true;
            ResetTaskConstraintIndexNoLock();
            ResetCarRecordSnapshotStateNoLock(fullRefresh: false);
            TouchCarRuntimeSnapshotNoLock();
            InvalidateRuntimeReadSnapshotNoLock(
                RuntimeReadSnapshotDirtyFlags.DistributeTaskInstances |
                RuntimeReadSnapshotDirtyFlags.CarRecords);
            TouchDispatchableCarIndexNoLock();
        }

        /// <summary>
        /// Rebuild path used after enable states change for many cars. It resets the enabled car
        /// index and record snapshot state, and invalidates the enabled, dispatchable, distribute
        /// and record read snapshots together.
        /// </summary>
        internal void TouchCarEnableStateBatchIndexNoLock()
        {
            ResetEnabledCarIndexNoLock();
            ResetCarRecordSnapshotStateNoLock(fullRefresh: false);
            ResetTaskConstraintIndexNoLock();
            IsDistributeTaskInstancesDirty = true;
            InvalidateRuntimeReadSnapshotNoLock(
                RuntimeReadSnapshotDirtyFlags.EnabledCars |
                RuntimeReadSnapshotDirtyFlags.DispatchableCars |
                RuntimeReadSnapshotDirtyFlags.DistributeTaskInstances |
                RuntimeReadSnapshotDirtyFlags.CarRecords);
        }

        /// <summary>
        /// Only marks the dispatchable cars as stale. They are rebuilt when next read through
        /// EnsureDispatchableCarsNoLock.
        /// </summary>
        internal void TouchDispatchableCarIndexNoLock()
        {
            IsDispatchableCarsDirty = true;
            InvalidateRuntimeReadSnapshotNoLock(RuntimeReadSnapshotDirtyFlags.DispatchableCars);
        }

        /// <summary>
        /// Updates the indexes for a single car. previousCurrNodeId and previousCarTypeId are
        /// passed so the dispatchable index can leave the buckets the car was in before. A car with
        /// a blank id is ignored.
        /// </summary>
        internal void SyncCarEnableIndexNoLock(Car car, string? previousCurrNodeId = null, string? previousCarTypeId = null)
        {
            if (string.IsNullOrWhiteSpace(car.Id))
                return;

            CarRecordSnapshotByCarId.Remove(car.Id);
            SyncEnabledCarIndexNoLock(car);
            SyncDispatchableCarIndexNoLock(car, previousCurrNodeId, previousCarTypeId);
            var dirtyFlags = RuntimeReadSnapshotDirtyFlags.EnabledCars |
                             RuntimeReadSnapshotDirtyFlags.DispatchableCars |
                             RuntimeReadSnapshotDirtyFlags.DistributeTaskInstances |
                             RuntimeReadSnapshotDirtyFlags.CarRecords;
            // A car counts for dispatch only when it is enabled and not locked. If the task
            // indexes report no change, the distribute snapshot is left valid.
            if (!SyncTaskIndexesForCarAvailabilityNoLock(car.Id, car.IsEnable, car.IsEnable && !car.IsLock))
                dirtyFlags &= ~RuntimeReadSnapshotDirtyFlags.DistributeTaskInstances;

            InvalidateRuntimeReadSnapshotNoLock(dirtyFlags);
        }

        /// <summary>
        /// Returns the EnabledCars field itself after making sure it is current.
        /// </summary>
        internal List<Car> GetEnabledCarsNoLock()
        {
            EnsureEnabledCarsNoLock();
            return EnabledCars;
        }

        internal List<Car> GetDispatchableCarsNoLock()
        {
            EnsureDispatchableCarsNoLock();
            return DispatchableCars;
        }

        /// <summary>
        /// A blank type returns all dispatchable cars. While the dispatchable flag is dirty,
        /// FreezeIfChanged works from the live list and the cached snapshot. Otherwise the cached
        /// snapshot is returned as it is. An unknown type returns an empty array.
        /// </summary>
        internal IReadOnlyList<Car> GetDispatchableCarsNoLock(string? carTypeId)
        {
            EnsureDispatchableCarsNoLock();

            if (string.IsNullOrWhiteSpace(carTypeId))
            {
                return HasDirtyFlag(RuntimeReadSnapshotDirtyState, RuntimeReadSnapshotDirtyFlags.DispatchableCars)
                    ? FreezeIfChanged(DispatchableCars, CachedRuntimeReadSnapshot.DispatchableCars)
                    : CachedRuntimeReadSnapshot.DispatchableCars;
            }

            return DispatchableCarsByCarTypeId.TryGetValue(carTypeId, out var cars)
                ? cars
                : Array.Empty<Car>();
        }

        /// <summary>
        /// A blank type looks up the bucket for the node. Otherwise the bucket for the (node, type)
        /// pair is used. A missing bucket gives an empty array.
        /// </summary>
        internal IReadOnlyList<Car> GetDispatchableCarsNoLock(string nodeId, string? carTypeId)
        {
            EnsureDispatchableCarsNoLock();

            if (string.IsNullOrWhiteSpace(carTypeId))
            {
                return DispatchableCarsByCurrNodeId.TryGetValue(nodeId, out var cars)
                    ? cars
                    : Array.Empty<Car>();
            }

            return DispatchableCarsByCurrNodeIdAndCarTypeId.TryGetValue(
                (nodeId, carTypeId),
                out var compositeCars)
                ? compositeCars
                : Array.Empty<Car>();
        }

        internal long GetOccupyTrafficVersionNoLock() => OccupyTrafficVersion;

        /// <summary>
        /// The child lookup is rebuilt right away. The owner, distribute, execute and reserved
        /// avoid indexes are only flagged, so the next Ensure call rebuilds each of them.
        /// </summary>
        internal void TouchTaskInstanceIndexNoLock()
        {
            RebuildTaskInstanceChildLookupNoLock();
            IsTaskOwnerIndexInitialized = false;
            IsDistributeTaskInstanceLookupInitialized = false;
            IsDistributeTaskInstancesDirty = true;
            IsExecuteTaskIndexInitialized = false;
            IsReservedAvoidIndexInitialized = false;
            ResetTaskConstraintIndexNoLock();
            TouchTaskRuntimeSnapshotNoLock();
        }

        /// <summary>
        /// Rebuilds the parameter lookup right away. The execute index is only flagged and is
        /// rebuilt when next needed.
        /// </summary>
        internal void TouchCarInstantActionIndexNoLock()
        {
            RebuildCarInstantParameterLookupNoLock();
            IsExecuteCarInstantActionIndexInitialized = false;
            TouchCarInstantActionSnapshotNoLock();
        }

        internal void SyncTaskInstanceIndexesNoLock(TaskInstance taskInstance)
        {
            EnsureTaskInstanceIndexesNoLock();
            SyncTaskInstanceChildLookupNoLock(taskInstance);
            SyncTaskInstanceOwnerIndexNoLock(taskInstance);
            SyncTaskInstanceIndexesCoreNoLock(taskInstance);
        }

        /// <summary>
        /// Reads the input only once by turning it into a list when needed. The first pass updates
        /// child and owner entries for every item. The core sync runs in a second pass, so it sees
        /// those entries for the whole batch, for example a parent and its child sent together.
        /// </summary>
        internal void SyncTaskInstanceIndexesNoLock(IEnumerable<TaskInstance> taskInstances)
        {
            EnsureTaskInstanceIndexesNoLock();
            var items = taskInstances as IReadOnlyList<TaskInstance>
                ?? new List<TaskInstance>(taskInstances);
            if (items.Count == 0) return;
            for (var index = 0; index < items.Count; index++)
            {
                SyncTaskInstanceChildLookupNoLock(items[index]);
                SyncTaskInstanceOwnerIndexNoLock(items[index]);
            }
            for (var index = 0; index < items.Count; index++)
            {
                var taskInstance = items[index];
                SyncTaskInstanceIndexesCoreNoLock(taskInstance);
            }
        }

        /// <summary>
        /// A task is kept in the distribute lookup only while its state counts as a distribute
        /// state. The distribute list is flagged dirty in every case.
        /// </summary>
        private void SyncTaskInstanceDispatchIndexCoreNoLock(TaskInstance taskInstance)
        {
            if (taskInstance.State.IsTaskInstanceDistributeState())
            {
                DistributeTaskInstanceLookup[taskInstance.Id] = taskInstance;
            }
            else
            {
                DistributeTaskInstanceLookup.Remove(taskInstance.Id);
            }
            IsDistributeTaskInstancesDirty = true;
        }

        /// <summary>
        /// A disabled task, or one outside the execute state, has its interrupt cleared in the car
        /// data service. Membership in the execute owner index depends only on the state.
        /// </summary>
        private void SyncTaskInstanceExecuteIndexCoreNoLock(TaskInstance taskInstance)
        {
            if (!taskInstance.IsEnable || !taskInstance.State.IsTaskInstanceExecuteState())
                CoreService.CarService.CarDataService.RemoveInterrupt(taskInstance.Id);

            SyncOwnerIndexItemNoLock(
                taskInstance.Id,
                taskInstance.CarId,
                taskInstance.State.IsTaskInstanceExecuteState(),
                taskInstance,
                ExecuteTaskOwnerByTaskId,
                RemoveTaskFromExecuteIndexByCarId,
                AddTaskToExecuteIndexByCarId);
        }

        /// <summary>
        /// The distribute list is flagged dirty only when an entry was actually removed.
        /// </summary>
        internal void RemoveTaskInstanceDispatchIndexNoLock(string taskInstanceId)
        {
            EnsureDistributeTaskInstanceLookupNoLock();
            if (DistributeTaskInstanceLookup.Remove(taskInstanceId))
                IsDistributeTaskInstancesDirty = true;
        }

        /// <summary>
        /// The owning car id is read before the removal, because the removal drops that mapping,
        /// and the car id is needed to invalidate the car's execution owners.
        /// </summary>
        internal void RemoveTaskInstanceExecuteIndexNoLock(string taskInstanceId)
        {
            EnsureExecuteTaskIndexNoLock();

            var carId = TryGetOwnerIdNoLock(ExecuteTaskOwnerByTaskId, taskInstanceId);
            RemoveOwnerIndexItemNoLock(
                taskInstanceId,
                ExecuteTaskOwnerByTaskId,
                RemoveTaskFromExecuteIndexByCarId);
            InvalidateExecutionOwnersNoLock(carId, null);
        }

        internal void RemoveTaskInstanceOwnerIndexNoLock(string taskInstanceId)
        {
            RemoveOwnerIndexItemNoLock(
                taskInstanceId,
                TaskCarIdByTaskId,
                RemoveTaskFromOwnerIndexByCarId);
        }

        /// <summary>
        /// Does nothing while the index is not built, because building it later reads the current
        /// tasks.
        /// </summary>
        internal void RemoveTaskInstanceReservedAvoidIndexNoLock(string taskInstanceId)
        {
            if (IsReservedAvoidIndexInitialized)
            {
                RemoveReservedAvoidIndexCoreNoLock(taskInstanceId);
            }
        }

        /// <summary>
        /// A node counts as reserved when any reserving task has no car, or has an enabled car
        /// other than excludeCarId. Example: tasks on car A and on a disabled car B with
        /// excludeCarId A give false. The lookup by task id expects an entry for every id listed
        /// under the node.
        /// </summary>
        internal bool IsAvoidNodeReservedNoLock(string nodeId, string? excludeCarId = null)
        {
            EnsureReservedAvoidIndexNoLock();

            if (!ReservedAvoidTasksByNode.TryGetValue(nodeId, out var taskIds))
                return false;

            foreach (var taskInstanceId in taskIds)
            {
                var entry = ReservedAvoidEntryByTaskId[taskInstanceId];
                if (entry.CarId is null ||
                    (!string.Equals(entry.CarId, excludeCarId, StringComparison.Ordinal) &&
                     CarById.TryGetValue(entry.CarId, out var car) &&
                     car.IsEnable))
                {
                    return true;
                }
            }

            return false;
        }

        #endregion
    }
}
