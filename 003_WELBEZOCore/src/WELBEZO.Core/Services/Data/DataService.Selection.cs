/*
 * Installs the static entity collections under the core write lock and keeps a per-task
 * resource-constraint index in step with them. SelectData swaps in the new collections, drops
 * instants and tasks whose Ids are marked deleted, and invalidates cached lookups and snapshots.
 * InstallData wraps SelectData with SetData and an occupancy rebuild, and restores the previous
 * collections if any step throws. Constraint declarations come from a handler callback that must
 * run outside the core lock: SyncTaskConstraintIndexNoLock only marks tasks dirty with a revision,
 * and RefreshTaskConstraints later recomputes them on detached copies. A recomputed result is
 * committed only if the revision, the handler and the task instance are still unchanged.
 */
using WELBEZO.Core.Enums;
using WELBEZO.Core.Extensions;
using WELBEZO.Core.Helpers;
using WELBEZO.Data.Models.Base;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Flow;
using WELBEZO.Data.Models.Instant;
using WELBEZO.Data.Models.RuntimeStore;
using System.Diagnostics;
using static WELBEZO.Core.Helpers.TaskInstanceHelper;

namespace WELBEZO.Core.Services.Data;

/// <summary>
/// 数据服务
/// </summary>
internal sealed partial class DataService
{
    #region 静态数据

    /// <summary>
    /// 选择数据
    /// </summary>
    /// <param name="zones"></param>
    /// <param name="nodes"></param>
    /// <param name="edges"></param>
    /// <param name="cars"></param>
    /// <param name="standbys"></param>
    /// <param name="charges"></param>
    /// <param name="avoids"></param>
    /// <param name="taskTemplates"></param>
    /// <param name="carInstantActions"></param>
    /// <param name="taskInstances"></param>
    /// <param name="carTraffics"></param>
    /// <param name="maps"></param>
    internal void SelectData
    (
        List<Zone> zones,
        List<Node> nodes,
        List<Edge> edges,
        List<Car> cars,
        List<Standby> standbys,
        List<Charge> charges,
        List<Avoid> avoids,
        List<TaskTemplate> taskTemplates,
        List<CarInstantAction> carInstantActions,
        List<TaskInstance> taskInstances,
        List<CarTraffic>? carTraffics = null,
        List<Map>? maps = null
    )
    {
        this.CoreService.WriteLock
        (
            new Action
            (
                (() =>
                {
                    // Waiters are cleared inside the same write lock, before any collection is
                    // replaced.
                    this.CoreService.OccupyService.OccupyControlService.ClearWaitersNoLock();

                    Zones = zones;
                    Nodes = nodes;
                    // With no maps passed, the map list is rebuilt from the Map already attached
                    // to each node, keeping the first map seen per Id.
                    Maps = maps ?? Nodes
                        .Where(node => node.Map != null)
                        .Select(node => node.Map!)
                        .DistinctBy(map => map.Id)
                        .ToList();
                    if (maps != null)
                    {
                        // ToDictionary throws on a duplicate map Id or Code, so a map list with
                        // repeats fails before any node is rebound.
                        var mapsById = maps.ToDictionary(map => map.Id, StringComparer.Ordinal);
                        var mapsByCode = maps.ToDictionary(map => map.Code, StringComparer.Ordinal);
                        foreach (var node in nodes)
                        {
                            // A node's MapId is tried as a map Id first and then as a map Code.
                            // For example, MapId "A" that matches no Id but equals one map's Code
                            // binds to that map. A node with no position or no match gets a null
                            // Map.
                            node.Map = node.NodePosition == null
                                ? null
                                : mapsById.GetValueOrDefault(node.NodePosition.MapId)
                                  ?? mapsByCode.GetValueOrDefault(node.NodePosition.MapId);
                        }
                    }
                    Edges = edges;
                    // BindAreas receives the maps argument as passed, which can still be null even
                    // though Maps was derived above.
                    CarStateHelper.BindAreas(maps, zones, edges);
                    Cars = cars;
                    Standbys = standbys;
                    Charges = charges;
                    Avoids = avoids;

                    TaskTemplates = taskTemplates;
                    // When the deleted set is empty, the caller's list is stored directly;
                    // otherwise a filtered copy is stored.
                    CarInstantActions = DeletedInstantIds.Count == 0
                        ? carInstantActions
                        : carInstantActions.Where(a => !DeletedInstantIds.Contains(a.Id)).ToList();
                    TaskInstances = DeletedTaskIds.Count == 0
                        ? taskInstances
                        : taskInstances.Where(a => !DeletedTaskIds.Contains(a.Id)).ToList();

                    // A null traffic list becomes empty, so readers never see null.
                    CarTraffics = carTraffics ?? [];
                    // The entity lookup is only flagged here; EnsureEntityLookupNoLock or
                    // CacheData rebuilds it later.
                    IsEntityLookupDirty = true;
                    ClearCarExecutionCacheNoLock();
                    ResetCarRecordSnapshotStateNoLock(true);
                    InvalidateStaticReadSnapshotNoLock();
                    InvalidateRuntimeReadSnapshotNoLock(RuntimeReadSnapshotDirtyFlags.All);
                })
            )
        );
    }

    /// <summary>
    /// 安装预加载静态数据
    /// </summary>
    internal void InstallData(RuntimeGetResult runtime)
    {
        CoreService.WriteLock(() =>
        {
            // The current collection references are saved as a tuple so the catch block can put
            // them all back in one assignment.
            var previous = (
                Maps, Zones, Nodes, Edges, Cars, Standbys, Charges,
                Avoids, TaskTemplates, CarInstantActions, TaskInstances, CarTraffics);

            // The flag stays set for the whole install and is cleared in finally, even when an
            // exception is rethrown.
            _installing = true;
            try
            {
                SelectData(
                    runtime.Zones, runtime.Nodes, runtime.Edges, runtime.Cars,
                    runtime.Standbys, runtime.Charges, runtime.Avoids,
                    runtime.TaskTemplates, runtime.CarInstantActions,
                    runtime.TaskInstances, runtime.CarTraffics, runtime.Maps);
                SetData();
                CoreService.RefreshOccupyAndTraffic(rebuild: true);
            }
            catch
            {
                (
                    Maps,
                    Zones,
                    Nodes,
                    Edges,
                    Cars,
                    Standbys,
                    Charges,
                    Avoids,
                    TaskTemplates,
                    CarInstantActions,
                    TaskInstances,
                    CarTraffics
                ) = previous;
                // After the rollback, the lookup is flagged and SetData rerun so derived state
                // matches the restored collections. The original exception then propagates.
                IsEntityLookupDirty = true;
                SetData();
                throw;
            }
            finally
            {
                _installing = false;
            }
            // Reached only when the install succeeds, because the catch block rethrows.
            TouchDataVersionNoLock();
        });
    }

    #endregion

    #region 状态数据

    /// <summary>
    /// 获取数据
    /// </summary>
    /// <returns></returns>
    internal RuntimeSetBatch GetData()
    {
        // The capture runs under the write lock rather than the read lock.
        return CoreService.WriteLock(CaptureIncrementalUpdateDataNoLock);
    }

    internal DataReadSnapshot GetReadSnapshotNoLock()
    {
        // Returns the stored snapshot as it is; nothing is rebuilt here.
        return _readSnapshot!;
    }

    internal bool IsCurrentCarNoLock(Car car)
    {
        // Matches by instance, not just by Id, so a copy of a car that shares the Id returns
        // false.
        return CarById.TryGetValue(car.Id, out var current) && ReferenceEquals(current, car);
    }

    internal CoreService.CarExecutionPublishState CaptureCarExecutionPublishStateForReadNoLock(Car car)
    {
        // The read variant never writes into CarExecutionById.
        return CaptureCarExecutionPublishStateCoreNoLock(car, cacheExecution: false);
    }

    internal CoreService.CarExecutionPublishState CaptureCarExecutionPublishStateNoLock(Car car)
    {
        // The publish variant may cache the execution state it reads.
        return CaptureCarExecutionPublishStateCoreNoLock(car, cacheExecution: true);
    }

    internal CoreService.CarExecutionPublishState RefreshCarExecutionPublishStateNoLock(Car car)
    {
        // previous is default when the car has no entry yet. The recaptured state is stored
        // unconditionally and then read back by the caching path.
        CarExecutionById.TryGetValue(car.Id, out var previous);
        CarExecutionById[car.Id] = TaskInstanceHelper.CaptureExecution(car, previous);
        return CaptureCarExecutionPublishStateNoLock(car);
    }

    internal ExecutionState ReadCarExecutionStateNoLock(Car car)
    {
        // A car with no cached entry gets a fresh capture from default state, and that capture is
        // not stored.
        return CarExecutionById.TryGetValue(car.Id, out var state)
            ? state
            : TaskInstanceHelper.CaptureExecution(car, default);
    }

    private CoreService.CarExecutionPublishState CaptureCarExecutionPublishStateCoreNoLock(Car car, bool cacheExecution)
    {
        var execution = ReadCarExecutionStateNoLock(car);
        // Caching is limited to the instance registered in CarById, so a detached copy never
        // overwrites the live car's entry.
        if (cacheExecution && IsCurrentCarNoLock(car))
        {
            CarExecutionById[car.Id] = execution;
        }

        // The occupancy is captured from the route of the same execution state, so both parts
        // describe one moment.
        return new(
            execution,
            TaskInstanceHelper.CaptureOccupy(car, execution.Route),
            car.IsDispatchable(),
            car.CurrNodeId,
            car.WaitReason);
    }

    private static bool IsValidTaskConstraintResource(TaskConstraintResource resource)
    {
        // A resource counts only when both Group and ResourceKey are non-blank.
        return !string.IsNullOrWhiteSpace(resource.Group)
               && !string.IsNullOrWhiteSpace(resource.ResourceKey);
    }

    private static bool IsActiveTaskConstraintTask(TaskInstance taskInstance, string? excludeCarId)
    {
        if (!taskInstance.State.IsTaskInstanceActivateState())
        {
            return false;
        }

        // A blank excludeCarId excludes nothing. Otherwise, tasks assigned to that car (ordinal
        // match) do not count as holders.
        return string.IsNullOrWhiteSpace(excludeCarId) ||
               !string.Equals(taskInstance.CarId, excludeCarId, StringComparison.Ordinal);
    }

    private bool IsTaskConstraintTaskActiveNoLock(TaskInstance taskInstance)
    {
        if (!taskInstance.State.IsTaskInstanceActivateState())
        {
            return false;
        }

        // Unassigned active tasks count. An assigned task counts only if its car is known and
        // enabled, so an unknown CarId makes it inactive.
        return string.IsNullOrWhiteSpace(taskInstance.CarId) ||
               CarById.TryGetValue(taskInstance.CarId, out var car) && car.IsEnable;
    }

    /// <summary>
    /// 在核心锁外读取任务资源约束声明。
    /// </summary>
    internal List<TaskConstraintResource> GetTaskConstraintResources(TaskInstance taskInstance)
    {
        // With no handler registered, no callback runs and no resources are declared.
        if (CoreService.TaskConstraintHandlers == null)
        {
            return [];
        }
        // The callback must not run while the core lock is held, nor from inside another
        // constraint callback.
        if (CoreService.IsCoreLockHeld || IsTaskConstraintCallback)
        {
            throw new InvalidOperationException("资源声明须在核心锁外执行，且不能递归查询资源约束。");
        }

        // Wait(0) does not block. When every slot is taken, the call fails at once instead of
        // queueing.
        if (!_taskConstraintSlots.Wait(0))
        {
            throw new InvalidOperationException("资源声明并发额度已满，请稍后重试。");
        }
        List<TaskConstraintResource>? resources = null;
        // The outer scope is saved and restored in finally, so nested scopes unwind in order. The
        // new scope is marked inactive once the callback ends.
        var previousScope = _taskConstraintCallback.Value;
        var scope = new ConstraintCallbackScope();
        _taskConstraintCallback.Value = scope;
        try
        {
            // A handler result other than true, or a null list, means no constraints.
            if (CoreService.OnTryGetTaskConstraintResources(taskInstance, ref resources) != true
                || resources == null)
            {
                return [];
            }
        }
        finally
        {
            scope.Active = false;
            _taskConstraintCallback.Value = previousScope;
            _taskConstraintSlots.Release();
        }

        // Resources with a blank Group or ResourceKey are dropped after the slot has been
        // released.
        var result = new List<TaskConstraintResource>(resources.Count);
        for (var i = 0; i < resources.Count; i++)
        {
            var resource = resources[i];
            if (IsValidTaskConstraintResource(resource))
            {
                result.Add(resource);
            }
        }
        return result;
    }

    /// <summary>
    /// 刷新已失效的任务进度；仅回调脏集中的快照，并以短聚合锁同补丁发布。
    /// </summary>
    internal void RefreshTaskConstraints()
    {
        // A callback cannot trigger a refresh, because that would call the handler recursively.
        if (IsTaskConstraintCallback)
        {
            throw new InvalidOperationException("资源声明不能递归查询资源约束。");
        }
        // Fast path: a current index needs no refresh, so the method can return even under the
        // core lock.
        if (CoreService.ReadLock(() => AreTaskConstraintsCurrentNoLock))
        {
            return;
        }
        // A stale index can only be rebuilt outside the core lock, because the callback must run
        // there.
        if (CoreService.IsCoreLockHeld)
        {
            throw new InvalidOperationException("资源约束已失效，请在核心锁外查询并重试决策。");
        }

        // 禁止 timeout=0：轮询会把忙碌误判为无竞争，重复回调并击穿串行额度。
        if (!_taskConstraintRefresh.Wait(Debugger.IsAttached ? Timeout.Infinite : 500))
        {
            // The wait is 500 ms, or unbounded under a debugger. A timeout means another refresh
            // still holds the gate.
            throw new InvalidOperationException("资源声明仍在执行，请稍后重试。");
        }
        try
        {
            RefreshTaskConstraintsCore();
        }
        finally
        {
            _taskConstraintRefresh.Release();
        }
    }

    private void RefreshTaskConstraintsCore()
    {
        // Checked again after taking the gate, because the refresh that held it may already have
        // brought the index up to date.
        if (CoreService.ReadLock(() => AreTaskConstraintsCurrentNoLock))
        {
            return;
        }

        // 最多重试三次，避免无限追赶变化的任务。
        for (var attempt = 0; attempt < 3; attempt++)
        {
            // Each attempt first resets the index if it was never built or the handler has
            // changed. It then snapshots the dirty Ids as they stand.
            var dirtyIds = CoreService.WriteLock(() =>
            {
                if (!IsTaskConstraintIndexInitialized
                    || !ReferenceEquals(_taskConstraintHandler, CoreService.TaskConstraintHandlers))
                {
                    ResetTaskConstraintIndexNoLock();
                }
                return _dirtyTaskConstraints.Keys.ToArray();
            });
            for (var i = 0; i < dirtyIds.Length; i++)
            {
                var id = dirtyIds[i];
                TaskInstance? source = null;
                TaskInstance? candidate = null;
                var revision = 0L;
                TryGetTaskConstraintResourcesHandler? handler = null;
                // Under the lock, a task that is gone or inactive is removed from the index. An
                // active task is copied and detached so the callback never touches live entities.
                CoreService.WriteLock(() =>
                {
                    if (!_dirtyTaskConstraints.TryGetValue(id, out revision))
                    {
                        return;
                    }
                    if (!TaskInstanceById.TryGetValue(id, out source)
                        || !IsTaskConstraintTaskActiveNoLock(source))
                    {
                        RemoveTaskConstraintIndexCoreNoLock(id);
                        return;
                    }
                    handler = _taskConstraintHandler;
                    candidate = Core.Helpers.SnapshotHelper.CopyTask(source);
                    Core.Helpers.SnapshotHelper.DetachTaskReferences(candidate);
                });
                // A null candidate means the Id was already cleaned, removed or no longer dirty,
                // so there is nothing to recompute.
                if (ReferenceEquals(candidate, null))
                {
                    continue;
                }

                // The callback runs on the copy with no core lock held.
                var resources = GetTaskConstraintResources(candidate);
                CoreService.WriteLock(() =>
                {
                    // The result is discarded if the task was re-marked (new revision), the
                    // handler changed, or the task instance was replaced. The Id then stays dirty
                    // for the next attempt.
                    if (!_dirtyTaskConstraints.TryGetValue(id, out var currentRevision)
                        || currentRevision != revision
                        || !ReferenceEquals(handler, CoreService.TaskConstraintHandlers)
                        || !ReferenceEquals(source,
                            TaskInstanceById.GetValueOrDefault(id)))
                    {
                        return;
                    }
                    // Removing the old entries also clears the dirty mark. New entries are added
                    // only if the task is still active.
                    RemoveTaskConstraintIndexCoreNoLock(id);
                    if (IsTaskConstraintTaskActiveNoLock(source))
                    {
                        SetTaskConstraintResourcesNoLock(id, resources);
                    }
                });
            }

            // After a pass, an empty dirty set records that a full snapshot exists; otherwise
            // another attempt starts. After three failed attempts the method throws.
            if (CoreService.WriteLock(() =>
            {
                if (!AreTaskConstraintsCurrentNoLock)
                {
                    return false;
                }
                _hasTaskConstraintSnapshot = true;
                return true;
            }))
            {
                return;
            }
        }
        throw new InvalidOperationException("资源声明仍在执行或任务已变化，请稍后重试。");
    }

    /// <summary>
    /// The index is current only when it is initialised, built for the present handler, and has no
    /// dirty tasks.
    /// </summary>
    internal bool AreTaskConstraintsCurrentNoLock
        => IsTaskConstraintIndexInitialized
           && ReferenceEquals(_taskConstraintHandler, CoreService.TaskConstraintHandlers)
           && _dirtyTaskConstraints.Count == 0;

    /// <summary>
    /// The old index is replaced wholesale. With a handler present, every active task is marked
    /// dirty with a fresh revision.
    /// </summary>
    private void ResetTaskConstraintIndexNoLock()
    {
        ActiveTaskIdsByConstraintResource = [];
        ConstraintResourcesByTaskId =
            new Dictionary<string, List<TaskConstraintResource>>(StringComparer.Ordinal);
        _dirtyTaskConstraints.Clear();
        _taskConstraintHandler = CoreService.TaskConstraintHandlers;
        if (_taskConstraintHandler != null)
        {
            foreach (var taskInstance in TaskInstances)
            {
                if (IsTaskConstraintTaskActiveNoLock(taskInstance))
                {
                    _dirtyTaskConstraints[taskInstance.Id] =
                        ++_taskConstraintRevision;
                }
            }
        }
        IsTaskConstraintIndexInitialized = true;
        // The snapshot flag is true only when nothing is left to compute, for example when no
        // handler exists or no task is active.
        _hasTaskConstraintSnapshot = _dirtyTaskConstraints.Count == 0;
    }

    internal bool IsTaskConstraintResourceReservedCachedNoLock(
        string group,
        string resourceKey,
        string? excludeCarId)
    {
        // Unlike EnsureTaskConstraintIndexNoLock, this cached check tolerates dirty entries. It
        // needs only one completed snapshot for the present handler, and it answers from the index
        // as it stands.
        if (!_hasTaskConstraintSnapshot
            || !ReferenceEquals(_taskConstraintHandler, CoreService.TaskConstraintHandlers))
        {
            throw new InvalidOperationException("首次资源声明不能递归构建资源索引。");
        }
        return HasActiveTaskConstraintResourceNoLock(new TaskConstraintResource(group, resourceKey),
            excludeCarId);
    }

    private void EnsureTaskConstraintIndexNoLock()
    {
        if (!AreTaskConstraintsCurrentNoLock)
        {
            throw new InvalidOperationException("资源约束已失效，请在核心锁外刷新后重试。");
        }
    }

    /// <summary>
    /// 更新单个任务资源约束索引。回调声明可能依赖父/子/明细状态，因此补丁变化或刷新失败时
    /// 只把受影响任务置脏，下一次静态查询会在核心锁外重算真实声明。
    /// </summary>
    internal void SyncTaskConstraintIndexNoLock(TaskInstance taskInstance)
    {
        // Before the first reset there is no index to update.
        if (!IsTaskConstraintIndexInitialized)
        {
            return;
        }
        // A blank Id or an inactive task loses both its dirty mark and its index entries.
        if (string.IsNullOrWhiteSpace(taskInstance.Id)
            || !IsTaskConstraintTaskActiveNoLock(taskInstance))
        {
            _dirtyTaskConstraints.Remove(taskInstance.Id);
            RemoveTaskConstraintIndexCoreNoLock(taskInstance.Id);
            return;
        }

        // 失效任务是热路径操作；真实回调声明改为懒构建，避免每个进度任务拷贝并回调用户代码。
        if (CoreService.TaskConstraintHandlers != null)
        {
            // Each mark takes a new, higher revision. A refresh already running for the older
            // revision will then drop its result. Old index entries stay in place until the
            // refresh.
            _dirtyTaskConstraints[taskInstance.Id] = ++_taskConstraintRevision;
        }
    }

    private void SetTaskConstraintResourcesNoLock(string taskId, List<TaskConstraintResource> resources)
    {
        // An empty declaration leaves the task with no entry at all.
        if (resources.Count == 0)
        {
            return;
        }
        ConstraintResourcesByTaskId[taskId] = resources;
        for (var i = 0; i < resources.Count; i++)
        {
            var resource = resources[i];
            // Keeps the reverse map from each resource to its holding task Ids.
            GetOrAddSet(ActiveTaskIdsByConstraintResource, resource).Add(taskId);
        }
    }

    internal void RemoveTaskConstraintIndexNoLock(string taskInstanceId)
    {
        if (!IsTaskConstraintIndexInitialized)
        {
            return;
        }
        RemoveTaskConstraintIndexCoreNoLock(taskInstanceId);
    }

    /// <summary>
    /// The dirty mark is always dropped, and a set left empty is removed, so a missing key means
    /// the resource has no holder.
    /// </summary>
    private void RemoveTaskConstraintIndexCoreNoLock(string? taskInstanceId)
    {
        if (taskInstanceId != null)
        {
            _dirtyTaskConstraints.Remove(taskInstanceId);
        }
        if (string.IsNullOrWhiteSpace(taskInstanceId)
            || !ConstraintResourcesByTaskId.Remove(taskInstanceId, out var resources))
        {
            return;
        }
        for (var i = 0; i < resources.Count; i++)
        {
            var resource = resources[i];
            if (!ActiveTaskIdsByConstraintResource.TryGetValue(resource, out var ids))
            {
                continue;
            }
            ids.Remove(taskInstanceId);
            if (ids.Count == 0)
            {
                ActiveTaskIdsByConstraintResource.Remove(resource);
            }
        }
    }

    internal bool HasTaskConstraintConflictNoLock(
        IReadOnlyList<TaskConstraintResource> resources,
        string? excludeCarId = null)
    {
        // When constraints are disabled or nothing is requested, the method returns false without
        // checking that the index is current.
        if (!CoreService.IsTaskConstraintEnabledNoLock() || resources.Count == 0)
        {
            return false;
        }
        // Throws when the index is stale; the caller must refresh outside the lock and retry.
        EnsureTaskConstraintIndexNoLock();
        for (var i = 0; i < resources.Count; i++)
        {
            var resource = resources[i];
            if (!IsValidTaskConstraintResource(resource))
            {
                // Invalid entries are skipped rather than treated as conflicts.
                continue;
            }
            if (HasActiveTaskConstraintResourceNoLock(resource, excludeCarId))
            {
                return true;
            }
        }
        return false;
    }

    private bool HasActiveTaskConstraintResourceNoLock(TaskConstraintResource resource, string? excludeCarId)
    {
        // Ids in the index are checked again against live tasks, since a task may have ended or
        // changed car after it was indexed.
        if (!ActiveTaskIdsByConstraintResource.TryGetValue(resource, out var ids))
        {
            return false;
        }

        foreach (var id in ids)
        {
            // For example, if the resource's only holder is an active task of car "C1" and
            // excludeCarId is "C1", the result is false.
            if (TaskInstanceById.TryGetValue(id, out var taskInstance)
                && IsActiveTaskConstraintTask(taskInstance, excludeCarId))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// 资源占用检测
    /// </summary>
    /// <param name="group"></param>
    /// <param name="resourceKey"></param>
    /// <param name="excludeCarId"></param>
    /// <returns></returns>
    internal bool IsTaskConstraintResourceReservedNoLock(string group, string resourceKey, string? excludeCarId = null)
    {
        // A blank resource key is never reserved; the group is not checked here.
        if (!CoreService.IsTaskConstraintEnabledNoLock() || string.IsNullOrWhiteSpace(resourceKey))
        {
            return false;
        }
        EnsureTaskConstraintIndexNoLock();

        return HasActiveTaskConstraintResourceNoLock(new TaskConstraintResource(group, resourceKey),
            excludeCarId);
    }

    /// <summary>
    /// 构建运行时派生索引与读快照候选，不新建实体身份。
    /// </summary>
    internal void CacheData()
    {
        CoreService.WriteLock(() =>
        {
            // The lookup is rebuilt unconditionally, unlike EnsureEntityLookupNoLock.
            RefreshEntityLookupNoLock();
            InvalidateStaticReadSnapshotNoLock();
            InvalidateRuntimeReadSnapshotNoLock(RuntimeReadSnapshotDirtyFlags.All);
        });
    }

    /// <summary>
    /// 公开集合可能在停机模式被替换，返回前重建实体索引。
    /// </summary>
    private void EnsureEntityLookupNoLock()
    {
        // The rebuild happens only after SelectData or a rollback has flagged the lookup as dirty.
        if (IsEntityLookupDirty)
        {
            RefreshEntityLookupNoLock();
        }
    }

    #endregion
}
