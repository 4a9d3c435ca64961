/*
 * Holds the in-memory data of the service: entity lists with id, code and serial-number lookups,
 * derived indexes for occupancy, routes, dispatchable cars, task ownership, reserved avoids and
 * task constraints, and the dirty flags, dirty-id sets and version counters that mark what must be
 * rebuilt. Changes run inside CoreService.WriteLock, and ExecuteWriteAndTouchOnChange advances the
 * data version only when the action reports a change. ConfirmRootDeletes uses the same lock to
 * drop confirmed ids from the pending deleted-id sets. The read snapshot fields start as Empty
 * with their dirty markers set, so nothing counts as built until a first rebuild clears them.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using WELBEZO.Core.Helpers;
using WELBEZO.Data.Models.Base;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Flow;
using WELBEZO.Data.Models.Instant;
using WELBEZO.Data.Models.RuntimeStore;
using WELBEZO.Data.Models.Record;

namespace WELBEZO.Core.Services.Data
{
    internal sealed partial class DataService
    {
        private const int DirtyOccupyTrafficFullRefreshThreshold = 16;

        private const int IncrementalDistributeTaskRefreshThreshold = 32;
        /// <summary>
        /// Both start false, so the reserved-avoid and task-constraint indexes count as not built
        /// until something sets these flags.
        /// </summary>
        private bool IsReservedAvoidIndexInitialized;
        private bool IsTaskConstraintIndexInitialized;

        /// <summary>
        /// Null until a handler is assigned; the revision counter and snapshot flag start at 0 and
        /// false.
        /// </summary>
        private TryGetTaskConstraintResourcesHandler _taskConstraintHandler;
        private long _taskConstraintRevision;
        private bool _hasTaskConstraintSnapshot;

        private long _monitorVersion;
        private bool _installing;
        /// <summary>
        /// Groups the four runtime snapshot segments that depend on the car list itself, so one
        /// bitwise OR marks them all dirty together.
        /// </summary>
        private const RuntimeReadSnapshotDirtyFlags CarRuntimeSnapshotDirtyFlags = RuntimeReadSnapshotDirtyFlags.Cars | RuntimeReadSnapshotDirtyFlags.EnabledCars | RuntimeReadSnapshotDirtyFlags.DispatchableCars | RuntimeReadSnapshotDirtyFlags.CarLookups;
        /// <summary>
        /// Unlike the car mask, this leaves out Cars and CarLookups and adds distribute-task
        /// instances and car records. It fits a change in which cars qualify rather than a change
        /// to the car list.
        /// </summary>
        private const RuntimeReadSnapshotDirtyFlags CarMembershipSnapshotDirtyFlags = RuntimeReadSnapshotDirtyFlags.EnabledCars | RuntimeReadSnapshotDirtyFlags.DispatchableCars | RuntimeReadSnapshotDirtyFlags.DistributeTaskInstances | RuntimeReadSnapshotDirtyFlags.CarRecords;
        /// <summary>
        /// Covers both the full traffic list and the active-traffic view, so a traffic change marks
        /// both segments at once.
        /// </summary>
        private const RuntimeReadSnapshotDirtyFlags TrafficRuntimeSnapshotDirtyFlags = RuntimeReadSnapshotDirtyFlags.CarTraffics | RuntimeReadSnapshotDirtyFlags.ActiveCarTraffics;
        private const RuntimeReadSnapshotDirtyFlags TaskRuntimeSnapshotDirtyFlags = RuntimeReadSnapshotDirtyFlags.TaskInstances | RuntimeReadSnapshotDirtyFlags.DistributeTaskInstances;
        /// <summary>
        /// Field initializers have already run, and CoreService is set before DataAccessService is
        /// built with this. So CoreService is already non-null if DataAccessService reads it during
        /// its own construction.
        /// </summary>
        internal DataService(CoreService coreService)
        {
            CoreService = coreService;
            DataAccessService = new DataAccessService(this);
        }

        /// <summary>
        /// 写锁内执行运行态变更，成功后才推进数据版本。
        /// </summary>
        private void ExecuteWriteAndTouchOnChange(Func<bool> action)
            => CoreService.WriteLock(() =>
            {
                // The action returns true only when it changed something. A false return, such as
                // a no-op update, leaves the data version as it was. If the action throws, the
                // touch below is not reached.
                if (action())
                {
                    // Runs inside the WriteLock callback, so the version is advanced while the
                    // lock is already held.
                    TouchDataVersionNoLock();
                }
            });

        internal CoreService CoreService { get; }
        internal DataAccessService DataAccessService { get; }
        /// <summary>
        /// Each list starts empty rather than null, and its setter lets the whole list be swapped
        /// for another.
        /// </summary>
        internal List<Map> Maps { get; set; } = new();
        internal List<Zone> Zones { get; set; } = new();
        internal List<Node> Nodes { get; set; } = new();
        internal List<Edge> Edges { get; set; } = new();
        internal List<Car> Cars { get; set; } = new();
        internal List<Standby> Standbys { get; set; } = new();
        internal List<Charge> Charges { get; set; } = new();
        internal List<Avoid> Avoids { get; set; } = new();
        internal List<TaskTemplate> TaskTemplates { get; set; } = new();
        internal List<CarInstantAction> CarInstantActions { get; set; } = new();
        internal List<TaskInstance> TaskInstances { get; set; } = new();
        internal List<CarTraffic> CarTraffics { get; set; } = new();
        /// <summary>
        /// Dictionaries built with new() use the default string equality, which is ordinal and
        /// case-sensitive just like those given StringComparer.Ordinal, so "A1" and "a1" are
        /// different keys in both kinds.
        /// </summary>
        internal Dictionary<string, Map> MapById { get; set; } = new();
        internal Dictionary<string, Zone> ZoneById { get; set; } = new();
        internal Dictionary<string, Node> NodeById { get; set; } = new();
        internal Dictionary<string, Node> NodeByCode { get; set; } = new(StringComparer.Ordinal);
        internal Dictionary<string, Edge> EdgeById { get; set; } = new();
        internal Dictionary<string, Edge> EdgeByCode { get; set; } = new(StringComparer.Ordinal);
        internal Dictionary<string, Car> CarById { get; set; } = new();
        internal Dictionary<string, Car> CarByCode { get; set; } = new(StringComparer.Ordinal);
        internal Dictionary<string, Car> CarBySerialNumber { get; set; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Maps a car id to the code and serial number it was indexed under. Readonly, so this one
        /// instance is kept for the service's lifetime.
        /// </summary>
        private readonly Dictionary<string, (string Code, string SerialNumber)> _carKeys = new(StringComparer.Ordinal);
        internal Dictionary<string, Standby> StandbyById { get; set; } = new();
        internal Dictionary<string, Charge> ChargeById { get; set; } = new();
        internal Dictionary<string, Avoid> AvoidById { get; set; } = new();
        internal Dictionary<string, TaskTemplate> TaskTemplateById { get; set; } = new(StringComparer.Ordinal);
        internal Dictionary<string, TaskTemplate> TaskTemplateByCode { get; set; } = new(StringComparer.Ordinal);
        internal Dictionary<string, CarInstantAction> CarInstantActionById { get; set; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Counts active instant actions per (record id, action type) pair. The tuple key compares
        /// its strings with the default ordinal equality.
        /// </summary>
        private readonly Dictionary<(string RecordId, string ActionType), int> _activeInstantCounts = new();
        /// <summary>
        /// Reverse map from an instant action id to the pair it was counted under.
        /// </summary>
        private readonly Dictionary<string, (string RecordId, string ActionType)> _activeInstantKeys = new(StringComparer.Ordinal);
        internal Dictionary<string, TaskInstance> TaskInstanceById { get; set; } = new(StringComparer.Ordinal);
        internal Dictionary<string, CarTraffic> CarTrafficById { get; set; } = new(StringComparer.Ordinal);
        internal Dictionary<string, IReadOnlyList<Edge>> EdgeOutByNodeId { get; set; } = new(StringComparer.Ordinal);
        private Dictionary<string, CarInstantParameterIndexEntry> CarInstantParameterById { get; set; } = new(StringComparer.Ordinal);
        private Dictionary<string, HashSet<string>> CarInstantParameterIdsByActionId { get; set; } = new(StringComparer.Ordinal);
        private Dictionary<string, TaskInstanceProcessIndexEntry> TaskInstanceProcessById { get; set; } = new(StringComparer.Ordinal);
        private Dictionary<string, TaskInstanceActionIndexEntry> TaskInstanceActionById { get; set; } = new(StringComparer.Ordinal);
        private Dictionary<string, TaskInstanceParameterIndexEntry> TaskInstanceParameterById { get; set; } = new(StringComparer.Ordinal);
        private Dictionary<string, HashSet<string>> TaskProcessIdsByTaskId { get; set; } = new(StringComparer.Ordinal);
        private Dictionary<string, HashSet<string>> TaskActionIdsByTaskId { get; set; } = new(StringComparer.Ordinal);
        private Dictionary<string, HashSet<string>> TaskParameterIdsByTaskId { get; set; } = new(StringComparer.Ordinal);
        private Dictionary<string, Car> OccupyNodeLookup { get; set; } = new(StringComparer.Ordinal);
        private Dictionary<string, Car> OccupyEdgeLookup { get; set; } = new(StringComparer.Ordinal);
        private Dictionary<string, HashSet<string>> CarRouteReferenceByNodeId { get; set; } = new(StringComparer.Ordinal);
        private Dictionary<string, HashSet<string>> CarRouteReferenceByEdgeId { get; set; } = new(StringComparer.Ordinal);
        private Dictionary<string, CarRouteReferenceState> CarRouteReferenceStateByCarId { get; set; } = new(StringComparer.Ordinal);
        private HashSet<string> DirtyOccupyTrafficCarIds { get; set; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Starts at 1, not 0.
        /// </summary>
        private long OccupyTrafficVersion { get; set; } = 1;
        private Dictionary<(string RecordId, string ActionType), CarTraffic> ActiveTrafficLookup { get; set; } = new();
        private Dictionary<string, List<CarTraffic>> ActiveTrafficByCarId { get; set; } = new(StringComparer.Ordinal);
        private List<CarTraffic> ActiveTrafficByPriority { get; set; } = new();
        /// <summary>
        /// Starts dirty, so the priority-ordered traffic list counts as stale before its first
        /// build.
        /// </summary>
        private bool IsActiveTrafficByPriorityDirty { get; set; } = true;
        private bool IsOccupyLookupInitialized { get; set; }
        private bool IsCarRouteReferenceIndexInitialized { get; set; }

        private OccupyTrafficRefreshState OccupyTrafficRefreshFlags { get; set; }
        internal bool IsOccupyTrafficApplied { get; private set; }
        private bool IsTrafficLookupInitialized { get; set; }
        private List<Car> EnabledCars { get; set; } = new();
        /// <summary>
        /// Starts true, as do the dispatchable and distribute-task markers below, so these derived
        /// lists are stale from the start.
        /// </summary>
        private bool IsEnabledCarsDirty { get; set; } = true;
        private List<Car> DispatchableCars { get; set; } = new();
        /// <summary>
        /// Keeps each dispatchable car with the current node id and car type id it is grouped under
        /// in the three lookups that follow.
        /// </summary>
        private readonly Dictionary<string, (Car Car, string CurrNodeId, string CarTypeId)> _dispatchableKeys = new(StringComparer.Ordinal);
        private Dictionary<string, IReadOnlyList<Car>> DispatchableCarsByCurrNodeId { get; set; } = new(StringComparer.Ordinal);
        private Dictionary<string, IReadOnlyList<Car>> DispatchableCarsByCarTypeId { get; set; } = new(StringComparer.Ordinal);
        private Dictionary<(string CurrNodeId, string CarTypeId), IReadOnlyList<Car>> DispatchableCarsByCurrNodeIdAndCarTypeId { get; set; } = new();
        private bool IsDispatchableCarsDirty { get; set; } = true;
        private Dictionary<string, TaskInstance> DistributeTaskInstanceLookup { get; set; } = new(StringComparer.Ordinal);
        private List<TaskInstance> DistributeTaskInstancesByPriority { get; set; } = new();
        private bool IsDistributeTaskInstancesDirty { get; set; } = true;
        private bool IsDistributeTaskInstanceLookupInitialized { get; set; }
        private bool IsTaskOwnerIndexInitialized { get; set; }
        private bool IsExecuteTaskIndexInitialized { get; set; }
        private Dictionary<string, List<TaskInstance>> TaskInstancesByCarId { get; set; } = new(StringComparer.Ordinal);
        private Dictionary<string, string> TaskCarIdByTaskId { get; set; } = new(StringComparer.Ordinal);
        private Dictionary<string, List<TaskInstance>> ExecuteTaskInstancesByCarId { get; set; } = new(StringComparer.Ordinal);
        private Dictionary<string, string> ExecuteTaskOwnerByTaskId { get; set; } = new(StringComparer.Ordinal);
        private readonly HashSet<string> _dirtyExecuteTaskOwners = new(StringComparer.Ordinal);
        private readonly HashSet<string> _dirtyExecuteInstantOwners = new(StringComparer.Ordinal);
        private Dictionary<string, ReservedAvoidIndexEntry> ReservedAvoidEntryByTaskId { get; set; } = new(StringComparer.Ordinal);
        private Dictionary<string, HashSet<string>> ReservedAvoidTasksByNode { get; set; } = new(StringComparer.Ordinal);
        private Dictionary<TaskConstraintResource, HashSet<string>> ActiveTaskIdsByConstraintResource { get; set; } = new();
        private Dictionary<string, List<TaskConstraintResource>> ConstraintResourcesByTaskId { get; set; } = new(StringComparer.Ordinal);
        private readonly Dictionary<string, long> _dirtyTaskConstraints = new(StringComparer.Ordinal);
        /// <summary>
        /// Initial and maximum count of 1 makes this a mutex that can also be awaited, so only one
        /// task-constraint refresh holds it at a time.
        /// </summary>
        private readonly SemaphoreSlim _taskConstraintRefresh = new(1, 1);
        /// <summary>
        /// AsyncLocal flows with the async call chain, so a scope set in one logical flow is not
        /// seen by other concurrent flows.
        /// </summary>
        private readonly AsyncLocal<ConstraintCallbackScope> _taskConstraintCallback = new();
        /// <summary>
        /// Initial count is twice the processor count clamped to 4..64. One core gives 2, raised to
        /// 4. Eight cores give 16. Forty-eight cores give 96, cut to 64.
        /// </summary>
        private readonly SemaphoreSlim _taskConstraintSlots = new(Math.Clamp(Environment.ProcessorCount * 2, 4, 64));
        /// <summary>
        /// False when no scope is set, because a null Value makes the comparison false, and false
        /// when the scope's Active is not true.
        /// </summary>
        internal bool IsTaskConstraintCallback => _taskConstraintCallback.Value?.Active == true;
        private Dictionary<string, List<CarInstantAction>> ExecuteCarInstantActionsByCarId { get; set; } = new(StringComparer.Ordinal);
        private Dictionary<string, string> ExecuteCarInstantOwnerByActionId { get; set; } = new(StringComparer.Ordinal);
        private bool IsExecuteCarInstantActionIndexInitialized { get; set; }
        private Dictionary<string, TaskInstanceHelper.RuntimeState> CarCaptureById { get; set; } = new(StringComparer.Ordinal);
        private Dictionary<string, TaskInstanceHelper.RouteState> RouteCaptureById { get; set; } = new(StringComparer.Ordinal);
        private Dictionary<string, TaskInstanceHelper.ExecutionState> CarExecutionById { get; set; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Get-only, so the set is never replaced; ConfirmRootDeletes removes ids from it in place.
        /// </summary>
        internal HashSet<string> DeletedTaskIds { get; } = new(StringComparer.Ordinal);
        internal HashSet<string> DeletedInstantIds { get; } = new(StringComparer.Ordinal);
        private Dictionary<string, TaskInstanceHelper.ActionState> InstantCaptureById { get; set; } = new(StringComparer.Ordinal);
        private Dictionary<string, TaskInstanceHelper.TaskState> TaskCaptureById { get; set; } = new(StringComparer.Ordinal);
        private Dictionary<string, TaskInstanceHelper.TrafficState> TrafficCaptureById { get; set; } = new(StringComparer.Ordinal);
        private HashSet<string> DirtyRuntimeCarIds { get; set; } = new(StringComparer.Ordinal);
        private HashSet<string> DirtyRouteCarIds { get; set; } = new(StringComparer.Ordinal);
        private HashSet<string> DirtyCarInstantActionIds { get; set; } = new(StringComparer.Ordinal);
        private HashSet<string> DirtyTaskInstanceIds { get; set; } = new(StringComparer.Ordinal);
        private HashSet<string> DirtyCarTrafficIds { get; set; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Starts at All, so every update capture is marked for refresh at first.
        /// </summary>
        private UpdateCaptureDirtyFlags UpdateCaptureRefreshFlags { get; set; } = UpdateCaptureDirtyFlags.All;
        private bool IsEntityLookupDirty { get; set; } = true;
        /// <summary>
        /// The data version starts at 1, and the monitor starts dirty.
        /// </summary>
        private long _dataVersion = 1;
        private bool _monitorDirty = true;
        /// <summary>
        /// Volatile, so readers outside the write lock see the most recently published snapshot
        /// reference. It starts as DataReadSnapshot.Empty, never null.
        /// </summary>
        private volatile DataReadSnapshot _readSnapshot = DataReadSnapshot.Empty;
        private StaticReadSnapshotSegment CachedStaticReadSnapshot { get; set; } = StaticReadSnapshotSegment.Empty;
        private bool IsStaticReadSnapshotDirty { get; set; } = true;
        private RuntimeReadSnapshotSegment CachedRuntimeReadSnapshot { get; set; } = RuntimeReadSnapshotSegment.Empty;
        /// <summary>
        /// Every runtime snapshot segment starts dirty.
        /// </summary>
        private RuntimeReadSnapshotDirtyFlags RuntimeReadSnapshotDirtyState { get; set; } = RuntimeReadSnapshotDirtyFlags.All;
        private Dictionary<string, (IReadOnlyList<Diary> Diaries, IReadOnlyList<Alarm> Alarms)> CarRecordSnapshotByCarId { get; set; } = new(StringComparer.Ordinal);
        private readonly HashSet<string> _pendingRecordCars = new(StringComparer.Ordinal);
        private HashSet<string> DirtyCarRecordCarIds { get; set; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Starts true, so every car's diaries and alarms snapshot is marked for rebuild at first.
        /// </summary>
        private bool IsAllCarRecordSnapshotsDirty { get; set; } = true;
        private readonly Dictionary<string, bool> _healthOwners = new(StringComparer.Ordinal);
        private TaskLifecycleHealthSnapshot _taskHealth;
        private long _taskHealthVersion;
        /// <summary>
        /// Starts at -1 while _taskHealthVersion starts at 0, so the cached version and the current
        /// version differ from the outset.
        /// </summary>
        private long _taskHealthCachedVersion = -1;

        /// <summary>
        /// Runs under the write lock. ExceptWith removes only the ids listed in the batch and
        /// ignores ids that are not present. Ids added to the sets but not listed in this batch
        /// stay pending.
        /// </summary>
        internal void ConfirmRootDeletes(RuntimeSetBatch batch)
            => CoreService.WriteLock(() =>
            {
                DeletedTaskIds.ExceptWith(batch.DeletedTaskIds);
                DeletedInstantIds.ExceptWith(batch.DeletedInstantIds);
            });
    }
}
