/*
 * Marks runtime records (diaries, alarms, instant actions, task instances, traffic) as delayed or
 * synced, and builds the incremental batch of changed cars, routes, records and models for the
 * next update push. The internal entry points take CoreService.WriteLock and hand off to NoLock
 * variants, which expect the caller to already hold that lock. Each model kind is captured in one
 * of two ways. Normally its dirty-id set is drained. When its bit in UpdateCaptureRefreshFlags is
 * set, every model is scanned and its captured state is compared against the last stored state per
 * id. Delaying a model also marks it dirty so the next capture emits it again.
 */
using Common.Service.Models;
using WELBEZO.Core.Extensions;
using WELBEZO.Core.Helpers;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Flow;
using WELBEZO.Data.Models.Instant;
using WELBEZO.Data.Models.RuntimeStore;
using WELBEZO.Data.Models.Record;
using System.Runtime.InteropServices;

namespace WELBEZO.Core.Services.Data
{
    /// <summary>
    /// 数据服务（仅内部使用）
    /// </summary>
    internal sealed partial class DataService
    {
        /// <summary>
        /// Wraps CompareTaskExecutionOrder once as a static IComparer so sort calls can reuse it
        /// instead of building a comparer each time.
        /// </summary>
        private static readonly IComparer<TaskInstance> TaskOrder = Comparer<TaskInstance>.Create(CompareTaskExecutionOrder);

        /// <summary>
        /// 延迟数据
        /// </summary>
        internal void DelayData(DateTime time)
        {
            // The write lock is needed because the delay flags and dirty-id sets changed here are
            // the same ones the capture methods read and drain.
            CoreService.WriteLock(() =>
            {
                // 只处理待同步记录的车辆
                foreach (var carId in _pendingRecordCars)
                {
                    // Ids in _pendingRecordCars may name cars no longer indexed; those are skipped
                    // rather than failing.
                    if (!CarById.TryGetValue(carId, out var car)) continue;
                    // Diaries and alarms get no predicate and no dirty callback: every
                    // not-yet-delayed record of a pending car is delayed, and
                    // CapturePendingCarRecordsNoLock finds them again through IsPendingSync.
                    DelayModels(car.Diarys, time);
                    DelayModels(car.Alarms, time);
                }
                // 只有进入停止状态的即时动作才会被延迟
                DelayModels(CarInstantActions, time, static action => action.State.IsCarInstantActionStopState(), action => MarkCarInstantActionUpdateCaptureDirtyNoLock(action.Id));
                // 只有已到达终态的任务才会被延迟
                DelayModels(TaskInstances, time, static instance => instance.State.IsTaskInstanceStopState(), taskInstance => MarkTaskInstanceUpdateCaptureDirtyNoLock(taskInstance.Id));
                // 只有已完成的流量记录才会被延迟
                DelayModels(CarTraffics, time, static traffic => traffic.IsFinish, traffic => MarkCarTrafficUpdateCaptureDirtyNoLock(traffic.Id));
            });
        }

        /// <summary>
        /// 数据同步
        /// </summary>
        internal void SyncData(DateTime time)
        {
            CoreService.WriteLock(() =>
            {
                // This overload marks every diary and alarm of every car in Cars, not only the
                // cars in _pendingRecordCars, along with all instant actions, tasks and traffic.
                SyncDataNoLock(time, Cars, CarInstantActions, TaskInstances, CarTraffics);
            });
        }

        /// <summary>
        /// 按指定的数据集合进行数据同步
        /// </summary>
        internal void SyncData(
            DateTime time,
            List<Diary> carDiarys, List<Alarm> carAlarms,
            List<CarInstantAction> carInstantActions, List<TaskInstance> taskInstances, List<CarTraffic> carTraffics)
        {
            CoreService.WriteLock(() =>
            {
                // Only the listed items are marked, so a caller can confirm exactly the records
                // that went out in one batch.
                SyncDataNoLock(time, carDiarys, carAlarms, carInstantActions, taskInstances, carTraffics);
            });
        }

        /// <summary>
        /// 使指定模型的更新捕获状态失效，使其在下一次更新推送中重新输出
        /// </summary>
        internal void InvalidateUpdateCapture(
            IEnumerable<Car> cars,
            IEnumerable<string> routeCarIds,
            IEnumerable<CarInstantAction> carInstantActions,
            IEnumerable<TaskInstance> taskInstances,
            IEnumerable<CarTraffic> carTraffics)
        {
            CoreService.WriteLock(() =>
            {
                // Callers pass the models whose stored capture state should be discarded so the
                // next incremental capture re-emits them.
                InvalidateUpdateCaptureNoLock(cars, routeCarIds, carInstantActions, taskInstances, carTraffics);
            });
        }

        private static void SyncDataNoLock(
            DateTime time,
            List<Car> cars,
            List<CarInstantAction> carInstantActions, List<TaskInstance> taskInstances, List<CarTraffic> carTraffics)
        {
            foreach (var car in cars)
            {
                MarkSynced(car.Diarys, time);
                MarkSynced(car.Alarms, time);
            }
            MarkSynced(carInstantActions, time);
            MarkSynced(taskInstances, time);
            MarkSynced(carTraffics, time);
        }

        private static void SyncDataNoLock(
            DateTime time,
            List<Diary> carDiarys, List<Alarm> carAlarms,
            List<CarInstantAction> carInstantActions, List<TaskInstance> taskInstances, List<CarTraffic> carTraffics)
        {
            MarkSynced(carDiarys, time);
            MarkSynced(carAlarms, time);
            MarkSynced(carInstantActions, time);
            MarkSynced(taskInstances, time);
            MarkSynced(carTraffics, time);
        }

        /// <summary>
        /// 标记同步
        /// </summary>
        private static void MarkSynced<TModel>(IEnumerable<TModel> models, DateTime time) where TModel : SyncModel
        {
            // After this, IsPendingSync is false unless a later delay sets DelayAt past SyncAt;
            // e.g. delayed at T then synced at T+1 leaves it settled, but synced at T-1 keeps it
            // pending.
            foreach (var model in models)
            {
                model.IsSync = true;
                model.SyncAt = time;
            }
        }
        /// <summary>
        /// 延迟模型集合
        /// </summary>
        private static void DelayModels<TModel>(IEnumerable<TModel> models, DateTime time, Func<TModel, bool>? shouldDelay = null, Action<TModel>? onDelayed = null) where TModel : SyncModel
        {
            foreach (var model in models)
            {
                // A model that is already delayed keeps its first DelayAt, so repeated DelayData
                // calls do not push the time forward.
                if (model.IsDelay) continue;
                // A null predicate means every not-yet-delayed model is delayed.
                if (shouldDelay != null && !shouldDelay(model)) continue;
                model.IsDelay = true;
                model.DelayAt = time;
                // The callback fires only for models newly delayed in this pass, so
                // already-delayed ones are not marked dirty again.
                onDelayed?.Invoke(model);
            }
        }

        private void InvalidateUpdateCaptureNoLock(
            IEnumerable<Car> cars,
            IEnumerable<string> routeCarIds,
            IEnumerable<CarInstantAction> carInstantActions,
            IEnumerable<TaskInstance> taskInstances,
            IEnumerable<CarTraffic> carTraffics)
        {
            foreach (var car in cars)
            {
                // Dropping the stored state first means the next comparison has no previous value,
                // so the car counts as changed even if its state is identical.
                RemoveCarUpdateCaptureStateNoLock(car.Id, false);
                MarkCarUpdateCaptureDirtyNoLock(car.Id, false);
            }
            foreach (var routeCarId in routeCarIds)
            {
                // Blank ids are skipped so they never enter RouteCaptureById or the dirty route
                // set.
                if (string.IsNullOrWhiteSpace(routeCarId)) continue;
                RouteCaptureById.Remove(routeCarId);
                AddDirtyIdNoLock(DirtyRouteCarIds, routeCarId);
            }
            // These kinds keep their stored states; the dirty path emits any dirty id regardless
            // of whether its state changed.
            foreach (var carInstantAction in carInstantActions) MarkCarInstantActionUpdateCaptureDirtyNoLock(carInstantAction.Id);
            foreach (var taskInstance in taskInstances) MarkTaskInstanceUpdateCaptureDirtyNoLock(taskInstance.Id);
            foreach (var carTraffic in carTraffics) MarkCarTrafficUpdateCaptureDirtyNoLock(carTraffic.Id);
        }

        /// <summary>使全部更新捕获状态失效</summary>
        internal void InvalidateAllUpdateCaptureNoLock()
        {
            // Lookups are rebuilt first so the by-id dictionaries match the current lists before
            // dirty ids are resolved through them.
            RefreshEntityLookupNoLock();
            MarkCarUpdateCaptureDirtyNoLock(Cars, true);
            foreach (var car in Cars)
            {
                // Cars with blank ids have no stored capture key to clear.
                if (string.IsNullOrWhiteSpace(car.Id)) continue;
                CarCaptureById.Remove(car.Id);
                RouteCaptureById.Remove(car.Id);
            }
            // Removing the stored state and marking dirty together guarantees each instance action
            // appears in the next batch whichever capture path runs.
            foreach (var carInstantAction in CarInstantActions)
            {
                InstantCaptureById.Remove(carInstantAction.Id);
                MarkCarInstantActionUpdateCaptureDirtyNoLock(carInstantAction.Id);
            }
            foreach (var taskInstance in TaskInstances)
            {
                TaskCaptureById.Remove(taskInstance.Id);
                MarkTaskInstanceUpdateCaptureDirtyNoLock(taskInstance.Id);
            }
            foreach (var carTraffic in CarTraffics)
            {
                TrafficCaptureById.Remove(carTraffic.Id);
                MarkCarTrafficUpdateCaptureDirtyNoLock(carTraffic.Id);
            }
        }

        /// <summary>
        /// 捕获需要推送的增量更新数据
        /// </summary>
        private RuntimeSetBatch CaptureIncrementalUpdateDataNoLock()
        {
            // Dirty ids are resolved through CarById and the other by-id lookups, so those must be
            // current before any capture step runs.
            EnsureEntityLookupNoLock();
            var cars = CaptureChangedCarsNoLock();
            var (routeCarIds, carNodes, carEdges) = CaptureCarRouteSnapshotNoLock();
            // Each capture step drains its own dirty set or refresh bit, so calling this consumes
            // the pending changes; a second call right after returns mostly empty lists.
            var (carDiarys, carAlarms) = CapturePendingCarRecordsNoLock();
            var carInstantActions = CaptureChangedCarInstantActionsNoLock();
            var taskInstances = CaptureChangedTaskInstancesNoLock();
            var carTraffics = CaptureChangedCarTrafficsNoLock();
            // The deleted-id sets are copied into new lists and not cleared here, so the batch is
            // unaffected by later edits to those sets.
            return new RuntimeSetBatch(cars, routeCarIds, carNodes, carEdges, carDiarys, carAlarms, carInstantActions, taskInstances, carTraffics)
            {
                DeletedTaskIds = [.. DeletedTaskIds],
                DeletedInstantIds = [.. DeletedInstantIds]
            };
        }

        /// <summary>
        /// Picks the path per model kind. A set refresh bit forces a full scan of the models list;
        /// otherwise only the ids in dirtyIds are resolved and emitted.
        /// </summary>
        private List<TModel> CaptureChangedModelsNoLock<TModel, TState>(
            UpdateCaptureDirtyFlags flag,
            HashSet<string> dirtyIds,
            List<TModel> models,
            Dictionary<string, TState> states,
            Func<TModel, TState, TState> capture,
            Func<DataService, string, TModel?> findById,
            bool includePendingSync) where TModel : SyncModel
        {
            // The bit is cleared before scanning. dirtyIds is passed into the scan so dirty models
            // are emitted even when unchanged, then cleared because the scan covered them.
            if (HasUpdateCaptureRefreshFlagNoLock(flag))
            {
                UpdateCaptureRefreshFlags &= ~flag;
                var refreshed = CaptureChangedModelsByStateNoLock(models, states, capture, dirtyIds, includePendingSync);
                dirtyIds.Clear();
                return refreshed;
            }
            return CaptureChangedModelsByDirtyIdsNoLock(dirtyIds, states, capture, findById);
        }

        /// <summary>
        /// Cars pass includePendingSync false, so a full refresh emits a car only when it is dirty
        /// or its runtime capture differs; the previous state is ignored by the capture delegate.
        /// </summary>
        private List<Car> CaptureChangedCarsNoLock() =>
            CaptureChangedModelsNoLock(UpdateCaptureDirtyFlags.Cars, DirtyRuntimeCarIds, Cars,
                CarCaptureById, static (car, _) => TaskInstanceHelper.CaptureRuntime(car), static (dataService, id) => dataService.CarById.GetValueOrDefault(id), false);

        private (List<string> RouteCarIds, List<CarNode> CarNodes, List<CarEdge> CarEdges) CaptureCarRouteSnapshotNoLock()
        {
            // Routes have their own refresh bit; a full route pass also clears DirtyRouteCarIds
            // since every car is visited.
            if (HasUpdateCaptureRefreshFlagNoLock(UpdateCaptureDirtyFlags.Routes))
            {
                UpdateCaptureRefreshFlags &= ~UpdateCaptureDirtyFlags.Routes;
                var refreshed = CaptureAllCarRouteSnapshotsNoLock();
                DirtyRouteCarIds.Clear();
                return refreshed;
            }
            // With nothing dirty, fresh empty lists are returned without allocating capacity.
            if (DirtyRouteCarIds.Count == 0) return ([], [], []);
            // Capacity is the larger of a quarter of the threshold and the dirty count; e.g. with
            // a threshold of 200 and 10 dirty cars, 50 slots are reserved.
            var carCapacity = Math.Max(DirtyOccupyTrafficFullRefreshThreshold / 4, DirtyRouteCarIds.Count);
            var routeCarIds = new List<string>(carCapacity);
            var carNodes = new List<CarNode>(carCapacity);
            var carEdges = new List<CarEdge>(carCapacity);
            foreach (var carId in DirtyRouteCarIds)
            {
                // A dirty id whose car is gone loses its stored route state so it does not linger
                // in RouteCaptureById.
                if (!CarById.TryGetValue(carId, out var car)) { RouteCaptureById.Remove(carId); continue; }
                // Forced, so every dirty car's nodes and edges are emitted even if its route state
                // compares equal.
                CaptureRouteSnapshotNoLock(car, routeCarIds, carNodes, carEdges, true);
            }
            DirtyRouteCarIds.Clear();
            return (routeCarIds, carNodes, carEdges);
        }

        private (List<string> RouteCarIds, List<CarNode> CarNodes, List<CarEdge> CarEdges) CaptureAllCarRouteSnapshotsNoLock()
        {
            // More stored route states than cars means some keys must be stale, so the active ids
            // are collected to trim them afterwards.
            HashSet<string>? activeIds = RouteCaptureById.Count > Cars.Count
                ? new HashSet<string>(Math.Max(DirtyOccupyTrafficFullRefreshThreshold, Cars.Count), StringComparer.Ordinal)
                : null;
            List<string> routeCarIds = [];
            List<CarNode> carNodes = [];
            List<CarEdge> carEdges = [];
            for (var carIndex = 0; carIndex < Cars.Count; carIndex++)
            {
                var car = Cars[carIndex];
                if (string.IsNullOrWhiteSpace(car.Id)) continue;
                activeIds?.Add(car.Id);
                // Dirty cars are forced; others are emitted only when their route state differs
                // from the stored one.
                CaptureRouteSnapshotNoLock(car, routeCarIds, carNodes, carEdges, DirtyRouteCarIds.Contains(car.Id),
                    Math.Max(DirtyOccupyTrafficFullRefreshThreshold, Cars.Count));
            }
            if (activeIds != null) TrimCaptureKeysNoLock(RouteCaptureById, activeIds);
            return (routeCarIds, carNodes, carEdges);
        }

        private void CaptureRouteSnapshotNoLock(Car car, List<string> routeCarIds, List<CarNode> carNodes, List<CarEdge> carEdges, bool force = false, int capacity = 0)
        {
            // CaptureRoute receives the previous state, which may be default when the car has none
            // yet.
            var hasPrevious = RouteCaptureById.TryGetValue(car.Id, out var previous);
            var current = TaskInstanceHelper.CaptureRoute(car, previous);
            // An unchanged route on an unforced pass adds nothing and leaves the stored state as
            // it was.
            if (!force && hasPrevious && previous == current) return;

            // Capacity is reserved only before the first add, so a full pass grows the lists at
            // most once; the dirty path passes 0 and skips this.
            if (capacity > 0 && routeCarIds.Count == 0)
            {
                routeCarIds.EnsureCapacity(capacity);
                carNodes.EnsureCapacity(capacity);
                carEdges.EnsureCapacity(capacity);
            }
            routeCarIds.Add(car.Id);
            // A car contributes all of its nodes and edges, not just those that changed.
            carNodes.AddRange(car.CarNodes);
            carEdges.AddRange(car.CarEdges);
            RouteCaptureById[car.Id] = current;
        }

        /// <summary>
        /// includePendingSync true makes a full refresh also emit actions that are unsynced or
        /// delayed after their last sync, even if their state is unchanged.
        /// </summary>
        private List<CarInstantAction> CaptureChangedCarInstantActionsNoLock() =>
            CaptureChangedModelsNoLock(UpdateCaptureDirtyFlags.CarInstantActions, DirtyCarInstantActionIds,
                CarInstantActions, InstantCaptureById, TaskInstanceHelper.Capture,
                static (dataService, id) => dataService.CarInstantActionById.GetValueOrDefault(id), true);

        private List<TaskInstance> CaptureChangedTaskInstancesNoLock() =>
            CaptureChangedModelsNoLock(UpdateCaptureDirtyFlags.TaskInstances, DirtyTaskInstanceIds,
                TaskInstances, TaskCaptureById, TaskInstanceHelper.Capture,
                static (dataService, id) => dataService.TaskInstanceById.GetValueOrDefault(id), true);

        private List<CarTraffic> CaptureChangedCarTrafficsNoLock() =>
            CaptureChangedModelsNoLock(UpdateCaptureDirtyFlags.CarTraffics, DirtyCarTrafficIds, CarTraffics,
                TrafficCaptureById, static (traffic, _) => TaskInstanceHelper.CaptureTraffic(traffic),
                static (dataService, id) => dataService.CarTrafficById.GetValueOrDefault(id), true);

        /// <summary>
        /// Both lists stay null until a pending record is found, so a pass with none allocates only
        /// the two empty results.
        /// </summary>
        private (List<Diary> Diarys, List<Alarm> Alarms) CapturePendingCarRecordsNoLock()
        {
            List<Diary>? diarys = null;
            List<Alarm>? alarms = null;
            foreach (var carId in _pendingRecordCars)
            {
                if (!CarById.TryGetValue(carId, out var car)) continue;
                AppendPendingCarRecordsNoLock(car.Diarys, ref diarys);
                AppendPendingCarRecordsNoLock(car.Alarms, ref alarms);
            }
            return (diarys ?? [], alarms ?? []);
        }

        private static void AppendPendingCarRecordsNoLock<TModel>(List<TModel> source, ref List<TModel>? target) where TModel : SyncModel
        {
            for (var index = 0; index < source.Count; index++)
            {
                // Null entries and records that are already settled are skipped.
                if (source[index] is not { } record || !IsPendingSync(record)) continue;
                // The target list is sized once, from the first source that has a pending record,
                // to that source's count capped by the threshold.
                target ??= new List<TModel>(Math.Min(source.Count, DirtyOccupyTrafficFullRefreshThreshold));
                target.Add(record);
            }
        }

        /// <summary>
        /// Pending means never synced, or delayed after the last sync; e.g. SyncAt = T with DelayAt
        /// = T+1 is pending, while DelayAt = T is not.
        /// </summary>
        private static bool IsPendingSync(SyncModel model) =>
            !model.IsSync || (model.IsDelay && model.DelayAt > model.SyncAt);

        private List<T> CaptureChangedModelsByDirtyIdsNoLock<T, TState>(
            HashSet<string> dirtyIds,
            Dictionary<string, TState> states,
            Func<T, TState, TState> capture,
            Func<DataService, string, T?> resolveById) where T : SyncModel
        {
            if (dirtyIds.Count == 0) return [];
            List<T>? changed = null;
            foreach (var id in dirtyIds)
            {
                var model = resolveById(this, id);
                // An id that no longer resolves loses its stored state and is left out of the
                // result.
                if (model == null) { states.Remove(id); continue; }
                changed ??= new List<T>(Math.Min(dirtyIds.Count, DirtyOccupyTrafficFullRefreshThreshold));
                changed.Add(model);
                // A missing id leaves previous as the TState default, which the capture delegate
                // receives.
                states.TryGetValue(id, out var previous);
                states[id] = capture(model, previous);
            }
            // Clearing after the loop means each dirty id is emitted at most once per capture.
            dirtyIds.Clear();
            return changed ?? [];
        }

        private static List<T> CaptureChangedModelsByStateNoLock<T, TState>(
            List<T> source,
            Dictionary<string, TState> states,
            Func<T, TState, TState> capture,
            HashSet<string> dirtyIds,
            bool includePendingSync) where T : SyncModel
        {
            // An empty source means no model can own a stored state, so all states are dropped.
            if (source.Count == 0) { states.Clear(); return []; }
            // With no stored states every model is new and will be emitted, so the list is sized
            // to the whole source up front.
            List<T>? changed = states.Count == 0 ? new List<T>(source.Count) : null;
            var shouldTrim = states.Count > source.Count;
            var activeIds = shouldTrim ? new HashSet<string>(Math.Max(DirtyOccupyTrafficFullRefreshThreshold, source.Count), StringComparer.Ordinal) : null;
            for (var index = 0; index < source.Count; index++)
            {
                var model = source[index];
                activeIds?.Add(model.Id);
                var hasPrevious = states.TryGetValue(model.Id, out var previous);
                var current = capture(model, previous);
                // Changes are judged with TState's default equality, so TState must compare by
                // value for unchanged models to be skipped.
                var stateChanged = !hasPrevious || !EqualityComparer<TState>.Default.Equals(previous, current);
                // 新出现的键而状态数不少于源数量时，说明存在已失效的旧键
                shouldTrim |= !hasPrevious && activeIds == null && states.Count >= source.Count;
                // A model is emitted if it is dirty, its captured state changed, or, when enabled,
                // it is still pending sync.
                if (dirtyIds.Contains(model.Id) || stateChanged || (includePendingSync && IsPendingSync(model)))
                {
                    changed ??= new List<T>(Math.Min(source.Count, DirtyOccupyTrafficFullRefreshThreshold));
                    changed.Add(model);
                }
                // Every model's state is overwritten so the next scan compares against this pass.
                states[model.Id] = current;
            }
            if (shouldTrim)
            {
                // When staleness was only noticed during the loop, the active id set is built here
                // from the source.
                activeIds ??= [.. source.Select(static model => model.Id)];
                TrimCaptureKeysNoLock(states, activeIds);
            }
            return changed ?? [];
        }

        private static void TrimCaptureKeysNoLock<TValue>(Dictionary<string, TValue> states, HashSet<string> activeIds)
        {
            // Keys are copied with ToArray first because removing from a Dictionary while
            // enumerating its Keys would throw.
            foreach (var id in states.Keys.Where(id => !activeIds.Contains(id)).ToArray()) states.Remove(id);
        }

        internal void InvalidateCarExecutionNoLock(string carId)
        {
            // Blank ids are ignored, so nothing is removed for them.
            if (!string.IsNullOrWhiteSpace(carId)) CarExecutionById.Remove(carId);
        }

        /// <summary>判断已延迟且已同步的模型是否可以移除</summary>
        private static bool ShouldRemoveDelayedModel(SyncModel model, DateTime time) =>
            model.IsDelay && model.DelayAt <= time && model.SyncAt >= model.DelayAt;

        /// <summary>
        /// Orders by SortNumber, then by ordinal Id, so two models with equal sort numbers but
        /// different ids never compare equal.
        /// </summary>
        internal static int CompareBySortNumber<T>(T left, T right) where T : SyncModel
        {
            var c = left.SortNumber.CompareTo(right.SortNumber);
            return c == 0 ? StringComparer.Ordinal.Compare(left.Id, right.Id) : c;
        }

        /// <summary>一致性检查：不成立时累计一个错误（location 标明检查位置）/ consistency check: counts one error when it does not hold</summary>
        private static void Check(bool valid, string location, ref int errorCount)
        {
            // Only the count changes; a passing check leaves errorCount untouched.
            if (!valid) errorCount++;
        }

        /// <summary>引用一致：有编号时引用须为索引中的同一实例，无编号时（非必填）引用须为空 / the reference is the indexed instance of its id, or empty when it has no id and is optional</summary>
        private static void ReferenceConsistent<T>(string id, T value, IReadOnlyDictionary<string, T> lookup, string location, bool required, ref int errorCount) where T : class
        {
            // With a blank id the check passes only when the reference is optional and null;
            // otherwise the id must be in lookup and value must be that exact instance, so an
            // equal copy still counts as an error.
            Check(string.IsNullOrWhiteSpace(id)
                ? !required && value == null
                : lookup.TryGetValue(id, out var existing) && ReferenceEquals(value, existing), location, ref errorCount);
        }
    }
}
