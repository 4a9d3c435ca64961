/*
 * Exposes the core's data operations by forwarding to DataService, wrapping them in the core's
 * read or write lock where needed. Read views are built from Snapshot under ReadLock and carry
 * DataVersion, which ties each view to the data state it was read from. Methods that change
 * occupancy, traffic or runtime state call DataService members ending in NoLock from inside
 * WriteLock. Plain forwards such as SelectData, SyncData, InvalidateUpdateCapture and
 * MarkRuntimeStateChanged take no lock here.
 */
using WELBEZO.Core.Extensions;
using WELBEZO.Core.Helpers;
using WELBEZO.Core.Services;
using WELBEZO.Core.Services.Cars;
using WELBEZO.Core.Services.Data;
using WELBEZO.Core.Services.Flows;
using WELBEZO.Core.Services.Occupies;
using System.Collections.Concurrent;
using WELBEZO.Data.Models.Base;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Flow;
using WELBEZO.Data.Models.Instant;
using WELBEZO.Data.Models.Record;
using WELBEZO.Data.Models.RuntimeStore;
using WELBEZO.Core.Utility;

namespace WELBEZO.Core.Services;

public partial class CoreService
{
    internal void SelectData(List<Zone> zones, List<Node> nodes, List<Edge> edges, List<Car> cars, List<Standby> standbys, List<Charge> charges,
        List<Avoid> avoids, List<TaskTemplate> taskTemplates, List<CarInstantAction> carInstantActions, List<TaskInstance> taskInstances, List<CarTraffic>? carTraffics = null, List<Map>? maps = null)
        => DataService.SelectData(zones, nodes, edges, cars, standbys, charges, avoids, taskTemplates, carInstantActions, taskInstances, carTraffics, maps);
    internal RuntimeSetBatch GetData() => DataService.GetData();
    internal void InstallData(RuntimeGetResult runtime) => DataService.InstallData(runtime);
    internal void CacheData() => DataService.CacheData();
    internal void SetData() => DataService.SetData();
    /// <summary>
    /// Hands out Snapshot with no lock, unlike the read views that follow.
    /// </summary>
    public DataReadSnapshot GetDataReadSnapshot() => Snapshot;
    public CoreReadView GetReadView() => ReadLock(() => SnapshotHelper.ReadView(Snapshot));
    /// <summary>
    /// Null when no car matches the key; otherwise the car is read into a view stamped with the
    /// current DataVersion.
    /// </summary>
    public CarReadView? GetCarReadView(string key) => ReadLock(() => FindCarByKey(key) is { } car ? SnapshotHelper.ReadCar(car, DataVersion) : null);
    public TaskInstanceReadView? GetTaskInstanceReadView(string key, bool includeChildren = true)
        => ReadLock(() => FindTaskInstanceByKey(key) is { } task ? SnapshotHelper.ReadTask(task, DataVersion, includeChildren) : null);
    /// <summary>
    /// Occupancy is computed with a null second argument and its out result discarded, so only the
    /// returned value reaches the view.
    /// </summary>
    public ZoneReadView? GetZoneReadView(string key)
        => ReadLock(() => FindZoneByKey(key) is { } zone ? new ZoneReadView(
            DataVersion, zone.Id, zone.Code, zone.IsEnable, zone.IsLock, zone.MaxCar,
            OccupyControlService.GetZoneOccupancy(zone, null, out _)) : null);
    internal void DelayData(DateTime time) => DataService.DelayData(time);
    internal void SyncData(DateTime time) => DataService.SyncData(time);
    internal void ConfirmRootDeletes(RuntimeSetBatch batch) => DataService.ConfirmRootDeletes(batch);
    internal void SyncData(DateTime time, List<Diary>? diaries, List<Alarm>? alarms,
        List<CarInstantAction>? carInstantActions, List<TaskInstance>? taskInstances, List<CarTraffic>? carTraffics)
        => DataService.SyncData(time, diaries, alarms, carInstantActions, taskInstances, carTraffics);
    protected void InvalidateUpdateCapture(
        IEnumerable<Car>? cars, IEnumerable<string>? routeCarIds,
        IEnumerable<CarInstantAction>? carInstantActions,
        IEnumerable<TaskInstance>? taskInstances,
        IEnumerable<CarTraffic>? carTraffics) => DataService.InvalidateUpdateCapture(
            cars, routeCarIds, carInstantActions, taskInstances, carTraffics);
    /// <summary>
    /// Unlike InvalidateUpdateCapture above, this variant for all objects runs under the write
    /// lock.
    /// </summary>
    protected void InvalidateAllUpdateCapture()
        => WriteLock(DataService.InvalidateAllUpdateCaptureNoLock);
    internal void RemoveData(DateTime time) => DataService.RemoveData(time);
    internal TaskInstanceHelper.ExecutionState GetCarExecutionState(Car car)
        => ReadLock(() => DataService.ReadCarExecutionStateNoLock(car));
    /// <summary>
    /// Captures the car's route with a default argument first, then derives the occupancy state
    /// from that route, all under one read lock.
    /// </summary>
    internal TaskInstanceHelper.OccupyState GetCarOccupyState(Car car)
        => ReadLock(() => TaskInstanceHelper.CaptureOccupy(car, TaskInstanceHelper.CaptureRoute(
            car, default)));
    public long GetOccupyTrafficVersion() => ReadLock(DataService.GetOccupyTrafficVersionNoLock);
    public OccupyTrafficOutcome RefreshOccupyAndTraffic(bool rebuild = false)
        => WriteLock(() =>
        {
            bool dirty = DataService.HasPendingOccupyAndTrafficRefreshNoLock();
            // Short cut: with no rebuild requested, nothing dirty and the result already applied,
            // it returns no work and nothing pending. The third flag is false here and true on
            // every other path.
            if (!rebuild && !dirty && DataService.IsOccupyTrafficApplied)
                return new OccupyTrafficOutcome(
                    false, true, false,
                    DataService.GetOccupyTrafficVersionNoLock());
            // Incremental refresh runs only when the data is dirty and no rebuild was asked for;
            // every other case does a full rebuild. Example: rebuild=false, dirty=false,
            // applied=false skips the short cut and lands in the rebuild branch.
            bool work = (!rebuild && dirty)
                ? DataService.RefreshDirtyOccupyAndTrafficNoLock()
                : DataService.RebuildOccupyAndTrafficNoLock();
            // DataVersion moves only when the refresh reports work, so views read before and after
            // an idle refresh share a version.
            if (work) DataService.TouchDataVersionNoLock();
            // Pending state is checked again after the work, so the second flag reflects what is
            // still dirty after this refresh.
            return new OccupyTrafficOutcome(
                work, !DataService.HasPendingOccupyAndTrafficRefreshNoLock(), true,
                DataService.GetOccupyTrafficVersionNoLock());
        });
    /// <summary>
    /// 将本次 Tick 中被业务处理修改过的运行对象一次性发布到快照表和查询索引。
    /// </summary>
    public void MarkRuntimeStateChanged(bool refreshDispatchableIndex = false)
        => DataService.MarkRuntimeStateChanged(refreshDispatchableIndex);

    /// <summary>
    /// 在核心写锁内只将指定车辆加入运行态脏集。
    /// </summary>
    public void MarkCarRuntimeStateChanged(string carId, bool refreshDispatchableIndex = false)
        => WriteLock(() => DataService.MarkCarRuntimeStateChangedNoLock(carId, refreshDispatchableIndex));

    /// <summary>
    /// 发布指定即时动作的运行状态和查询索引。
    /// </summary>
    public bool MarkCarInstantActionRuntimeStateChanged(string actionId)
    {
        return WriteLock(() =>
        {
            // An unknown id returns false without touching any state.
            if (!DataService.CarInstantActionById.TryGetValue(actionId, out CarInstantAction? action))
                return false;
            InvalidateExecutionDecisionNoLock(action.CarId);

            // The new stamp is later than the action and every parameter update, computed as
            // max(now, latest + 10 ticks). Example: if a parameter was stamped at now + 5 ticks,
            // the action gets now + 15; if latest is well in the past, it gets now. The clock's
            // Kind is kept.
            long latest = action.UpdateAt.Ticks;
            foreach (CarInstantParameter parameter in action.CarInstantParameters)
                latest = Math.Max(latest, parameter.UpdateAt.Ticks);
            DateTime now = Common.NETCore.Timing.Clock.Now;
            action.Touch(new DateTime(Math.Max(now.Ticks, latest + 10), now.Kind));
            // After restamping, the lookup, the execute index and the instant action snapshot are
            // refreshed before the runtime state is marked changed, with the dispatchable index
            // left alone.
            DataService.UpsertCarInstantActionLookupNoLock(action);
            DataService.SyncCarInstantActionExecuteIndexNoLock(action);
            DataService.TouchCarInstantActionSnapshotNoLock();
            DataService.MarkRuntimeStateChangedNoLock(false);
            return true;
        });
    }
}
