/*
 * Applies every write to the in-memory runtime store behind DataService: cars with their diaries
 * and alarms, car instant actions and their parameters, task instances with their process, action
 * and parameter subtrees, and the lock or enable flags of maps, zones, nodes and edges. Entry
 * points take CoreService.WriteLock, open a nested write scope and run a NoLock worker that
 * returns a count or a CarWriteResult. When the outermost scope ends, it applies the accumulated
 * car index refreshes, touches the data version and raises the runtime commit notification.
 * Instant action and task instance updates are staged on a copy and checked against
 * state-transition and subtree rules before being written back, so a rejected update leaves the
 * stored object unchanged. Task instance adds that have validation or constraint handlers run in
 * several lock phases. The handlers are called outside the lock, and the add commits only if the
 * handler sets and the recorded car execution versions are still the same.
 */
using Common.Service.Dtos;
using Common.Service.Models;
using WELBEZO.Core.Extensions;
using WELBEZO.Core.Helpers;
using WELBEZO.Data.Dtos.Data;
using WELBEZO.Data.Dtos.Flow;
using WELBEZO.Data.Dtos.Instant;
using WELBEZO.Data.Models.Base;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Flow;
using WELBEZO.Data.Models.Instant;
using WELBEZO.Data.Models.Record;
using WELBEZO.Data.Services.Runtime.Interfaces;
using Microsoft.Extensions.Logging;
using System.Buffers;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Common.Mapping;
using Common.NETCore;
using Common.NETCore.Timing;

namespace WELBEZO.Core.Services.Data;

internal sealed class DataAccessService
{
    /// <summary>
    /// Bounds how many task-add validation handler calls run at once. The count is
    /// Environment.ProcessorCount * 2 clamped to 4..64: 1 core gives 4, 8 cores give 16, and 48
    /// cores give 96, clamped to 64. TryValidateTaskInstanceAdd takes a slot with Wait(0), so when
    /// every slot is busy the add is refused at once instead of queuing.
    /// </summary>
    private readonly SemaphoreSlim _taskValidationSlots;

    public DataAccessService(DataService dataService)
    {
        _taskValidationSlots = new SemaphoreSlim(Math.Clamp(Environment.ProcessorCount * 2, 4, 64));
        DataService = dataService;
    }

    /// <summary>
    /// Shared store whose collections, lookups and indexes every method here reads and changes. Its
    /// CoreService supplies the read and write locks, the logger and the handler sets.
    /// </summary>
    internal DataService DataService { get; }
    /// <summary>
    /// Classifies what an update means for the running task. ResolveTaskRuntimeMutationFlags sets
    /// Lifecycle when the state changes and Template when a new template id or code is requested.
    /// It sets Redistribute when the stored state is Released or Distributed, and Replan with
    /// Interrupt when the stored state is an execute state. Only Template can make
    /// EvaluateTaskRuntimeMutation refuse the write.
    /// </summary>
    [Flags]
    internal enum TaskRuntimeMutationFlags
    {
        None = 0,
        Lifecycle = 1 << 0,
        Redistribute = 1 << 1,
        Replan = 1 << 2,
        Interrupt = 1 << 3,
        Template = 1 << 4
    }

    /// <summary>
    /// Outcome of one car write: Count is the number of cars changed and RefreshFlags is the
    /// deferred refresh work it needs. TrackCarWriteResultNoLock merges the flags only when Count
    /// is above zero, so flags on a zero result are dropped.
    /// </summary>
    private readonly record struct CarWriteResult(
        int Count,
        CarRefreshFlags RefreshFlags)
    {
        internal static CarWriteResult None => new(0, CarRefreshFlags.None);

        internal static CarWriteResult Success(CarRefreshFlags refreshFlags = CarRefreshFlags.None)
        {
            return new CarWriteResult(1, refreshFlags);
        }
    }

    /// <summary>
    /// Deferred refresh work for cars. It is merged across all writes of a scope into
    /// PendingCarRefreshFlags and carried out once by ApplyPendingCarRefreshNoLock when the
    /// outermost scope ends, rather than after each car.
    /// </summary>
    [Flags]
    private enum CarRefreshFlags
    {
        None = 0,
        CarIndex = 1 << 0,
        DispatchableIndex = 1 << 1,
        SyncActiveTrafficCodes = 1 << 2,
        DirtyOccupyAndTraffic = 1 << 3
    }

    private const CarRefreshFlags EnableStateRefreshFlags =
        CarRefreshFlags.DirtyOccupyAndTraffic;

    /// <summary>
    /// SetCarEnableStateBatchNoLock handles up to 31 distinct changed cars one at a time through
    /// SyncCarEnableStateNoLock. From 32 on it switches to SyncCarEnableStateBatchNoLock, with its
    /// single batch index touch and bulk occupy removal.
    /// </summary>
    private const int BatchCarEnableStateRebuildThreshold = 32;

    /// <summary>
    /// Nesting depth of open write scopes. In this class it is changed only inside
    /// CoreService.WriteLock. Only the step from 1 to 0 commits pending state.
    /// </summary>
    private int WriteScopeDepth { get; set; }

    /// <summary>
    /// Set once any tracked write in the current scope reports a positive count. If it is still
    /// false at the outermost end, the queued notification and refresh flags are discarded and
    /// nothing is committed.
    /// </summary>
    private bool HasPendingWriteCommit { get; set; }

    /// <summary>
    /// Raised by QueueRuntimeCommitNotificationNoLock while a scope is open. It decides whether
    /// NotifyRuntimeStateCommittedNoLock is called at the outermost end.
    /// </summary>
    private bool HasPendingRuntimeCommitNotification { get; set; }

    /// <summary>
    /// Union of the RefreshFlags from every successful car write in the open scope.
    /// </summary>
    private CarRefreshFlags PendingCarRefreshFlags { get; set; }

    /// <summary>
    /// Null-returning wrapper over a TryGet-shaped lookup: a blank key or a failed lookup gives
    /// null instead of throwing, so callers only test the result for null.
    /// </summary>
    private static TModel FindRef<TModel>(string keyValue, TryGetModel<TModel> tryGet)
        where TModel : class
    {
        return !string.IsNullOrWhiteSpace(keyValue) && tryGet(keyValue, out var model) ? model : default;
    }

    /// <summary>
    /// Shared delete path for instant actions and task instances. A blank key, a failed lookup or a
    /// null entry gives 0. Otherwise the delete callback runs and 1 is returned, recorded as a
    /// pending commit only when a write scope is open.
    /// </summary>
    private int DeleteIfFound<TModel>(string keyValue, TryGetModel<TModel> tryGet, Action<TModel> delete)
        where TModel : class
    {
        if (string.IsNullOrWhiteSpace(keyValue) || !tryGet(keyValue, out var model) || model is null)
        {
            return 0;
        }

        delete(model);
        return TrackNoLockWriteResultNoLock(1);
    }

    /// <summary>
    /// Key resolution is left to DataService.ResolveCarReferenceNoLock. This method only adapts it
    /// to the TryGetModel shape so FindRef and the enable and lock paths can use it.
    /// </summary>
    private bool TryGetCarNoLock(string keyValue, out Car car)
    {
        return (car = DataService.ResolveCarReferenceNoLock(keyValue)) is not null;
    }

    /// <summary>
    /// Finds an existing car by natural key in the order id, code, serial number, skipping blank
    /// keys. Example: id "x9" is unknown but code "A1" is stored for car "c1", so car "c1" is
    /// returned; if only a matching serial number exists, that car is returned.
    /// </summary>
    private Car ResolveCarByNaturalKeyNoLock(string id, string code, string serialNumber)
    {
        if (!string.IsNullOrWhiteSpace(id) &&
            DataService.CarById.TryGetValue(id, out var car))
        {
            return car;
        }

        if (!string.IsNullOrWhiteSpace(code) &&
            DataService.CarByCode.TryGetValue(code, out car))
        {
            return car;
        }

        return !string.IsNullOrWhiteSpace(serialNumber) &&
               DataService.CarBySerialNumber.TryGetValue(serialNumber, out car)
            ? car
            : null;
    }

    /// <summary>
    /// Rejects a car whose Code or any child collection is null with ArgumentNullException. It then
    /// aligns the incoming car with any stored car found by natural key by copying that car's Id,
    /// or gives it a new version-7 GUID when its Id is blank. The instance is changed in place and
    /// returned. As a result, CarAdd of a car whose code already exists takes the stored Id, and
    /// CarAddNoLock then returns None.
    /// </summary>
    private Car PrepareCarWriteNoLock(Car car)
    {
        ArgumentNullException.ThrowIfNull(car.Code);
        ArgumentNullException.ThrowIfNull(car.CarCharges);
        ArgumentNullException.ThrowIfNull(car.CarStandbys);
        ArgumentNullException.ThrowIfNull(car.CarAvoids);
        ArgumentNullException.ThrowIfNull(car.CarNodes);
        ArgumentNullException.ThrowIfNull(car.CarEdges);
        if (ResolveCarByNaturalKeyNoLock(car.Id, car.Code, car.SerialNumber) is { } existing)
        {
            car.Id = existing.Id;
        }
        else
        {
            EnsureCarId(car);
        }

        return car;
    }

    /// <summary>
    /// DTO counterpart with the same id alignment; only Code is checked for null.
    /// </summary>
    private CarDto PrepareCarWriteNoLock(CarDto dto)
    {
        ArgumentNullException.ThrowIfNull(dto.Code);
        if (ResolveCarByNaturalKeyNoLock(dto.Id, dto.Code, dto.SerialNumber) is { } existing)
        {
            dto.Id = existing.Id;
        }
        else
        {
            EnsureCarId(dto);
        }

        return dto;
    }

    /// <summary>
    /// Leaves a non-blank Id untouched; a blank or null Id becomes a time-ordered version-7 GUID
    /// string.
    /// </summary>
    private static void EnsureCarId(BaseDto dto)
    {
        if (string.IsNullOrWhiteSpace(dto.Id))
        {
            dto.Id = Guid.CreateVersion7().ToString();
        }
    }

    private static void EnsureCarId(BaseModel model)
    {
        if (string.IsNullOrWhiteSpace(model.Id))
        {
            model.Id = Guid.CreateVersion7().ToString();
        }
    }

    private bool TryGetTaskInstanceNoLock(string keyValue, out TaskInstance taskInstance)
    {
        return DataService.TaskInstanceById.TryGetValue(keyValue, out taskInstance);
    }

    private bool TryGetCarInstantActionNoLock(string keyValue, out CarInstantAction action)
    {
        return DataService.CarInstantActionById.TryGetValue(keyValue, out action);
    }

    /// <summary>
    /// Linear search by exact, case-sensitive Id comparison, costing time proportional to the list
    /// length; returns -1 when no element matches.
    /// </summary>
    private static int FindIndexByIdNoLock<TModel>(List<TModel> models, string keyValue)
        where TModel : SyncModel
    {
        for (var i = 0; i < models.Count; i++)
        {
            if (models[i].Id == keyValue)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Resolves the key to a car first, so any key accepted by ResolveCarReferenceNoLock works. It
    /// then finds the position of that car's Id in DataService.Cars and returns -1 when either step
    /// fails. CarDeleteNoLock needs the index for RemoveAt.
    /// </summary>
    private int CarFindIndexNoLock(string keyValue)
    {
        return TryGetCarNoLock(keyValue, out var car) && car is not null
            ? FindIndexByIdNoLock(DataService.Cars, car.Id)
            : -1;
    }

    /// <summary>
    /// Appends one record to the stored car with the given Id; selectRecords chooses diaries or
    /// alarms. A null model returns 0 before the lock is taken. The car is looked up by Id only, so
    /// an unknown id or a code gives 0.
    /// </summary>
    private int AppendCarRecordWrite<T>(
        string carId,
        Func<Car, List<T>> selectRecords,
        T model)
        where T : class
    {
        if (model is null)
        {
            return 0;
        }

        return ExecuteWrite(() =>
        {
            if (!DataService.CarById.TryGetValue(carId, out var car))
            {
                return 0;
            }

            // After appending, the car's record state is marked changed and a runtime commit
            // notification is queued; ExecuteWrite then records the 1 as a pending commit.
            selectRecords(car).Add(model);
            DataService.MarkCarRecordStateChangedNoLock(carId);
            QueueRuntimeCommitNotificationNoLock();
            return 1;
        });
    }

    /// <summary>
    /// List counterpart. An empty list returns 0 without taking the lock, null entries are skipped,
    /// and the change is marked only if at least one record was appended. Example: [a, null, b]
    /// appends a and b and returns 2; [null] returns 0 with nothing marked.
    /// </summary>
    private int AppendCarRecordWrite<T>(
        string carId,
        Func<Car, List<T>> selectRecords,
        List<T> models)
        where T : class
    {
        if (models.Count == 0)
        {
            return 0;
        }

        return ExecuteWrite(() =>
        {
            if (!DataService.CarById.TryGetValue(carId, out var car))
            {
                return 0;
            }

            var records = selectRecords(car);
            var appendedCount = 0;
            for (var i = 0; i < models.Count; i++)
            {
                if (models[i] is not { } model)
                {
                    continue;
                }

                records.Add(model);
                appendedCount++;
            }

            if (appendedCount == 0)
            {
                return 0;
            }

            DataService.MarkCarRecordStateChangedNoLock(carId);
            QueueRuntimeCommitNotificationNoLock();
            return appendedCount;
        });
    }

    /// <summary>
    /// Standard single write: take the core write lock, open a write scope, run the worker and
    /// record a positive result as a pending commit. Disposing the scope calls WriteLock again
    /// while this outer WriteLock is still held, and that end of the scope is where the commit
    /// happens.
    /// </summary>
    private int ExecuteWrite(Func<int> action)
    {
        return DataService.CoreService.WriteLock(() =>
        {
            using (BeginWriteScopeNoLock())
            {
                return TrackWriteResultNoLock(action());
            }
        });
    }

    private int ExecuteWrite<T>(T item, Func<T, int> action)
    {
        return ExecuteWrite(() => action(item));
    }

    /// <summary>
    /// Runs every item under one lock and one write scope, so refresh, version touch and
    /// notification happen once for the whole list. The return value is the sum of the per-item
    /// counts. An empty list returns 0 without locking. If an item throws, the using block still
    /// ends the scope, and earlier items stay applied.
    /// </summary>
    private int ExecuteWrite<T>(List<T> items, Func<T, int> action)
    {
        if (items.Count == 0)
        {
            return 0;
        }

        return DataService.CoreService.WriteLock(() =>
        {
            using (BeginWriteScopeNoLock())
            {
                var count = 0;
                for (var i = 0; i < items.Count; i++)
                {
                    count += TrackWriteResultNoLock(action(items[i]));
                }

                return count;
            }
        });
    }

    /// <summary>
    /// Car counterpart of ExecuteWrite: the worker returns a CarWriteResult whose flags are merged
    /// into PendingCarRefreshFlags for the scope end.
    /// </summary>
    private int ExecuteCarWrite(Func<CarWriteResult> action)
    {
        return DataService.CoreService.WriteLock(() =>
        {
            using (BeginWriteScopeNoLock())
            {
                return TrackCarWriteResultNoLock(action());
            }
        });
    }

    private int ExecuteCarWrite<T>(T item, Func<T, CarWriteResult> action)
    {
        return ExecuteCarWrite(() => action(item));
    }

    /// <summary>
    /// Car list counterpart: counts are summed and the flags of every changed car are merged, so a
    /// list of 50 adds leads to one car index touch.
    /// </summary>
    private int ExecuteCarWrite<T>(List<T> items, Func<T, CarWriteResult> action)
    {
        if (items.Count == 0)
        {
            return 0;
        }

        return DataService.CoreService.WriteLock(() =>
        {
            using (BeginWriteScopeNoLock())
            {
                var count = 0;
                for (var i = 0; i < items.Count; i++)
                {
                    count += TrackCarWriteResultNoLock(action(items[i]));
                }

                return count;
            }
        });
    }

    /// <summary>
    /// Skips Mapper.Assign when both arguments are the same instance. CarUpdateNoLock reports that
    /// case as inPlace, so the update still forces a full refresh.
    /// </summary>
    private static void AssignIfDifferent<T>(T target, T source)
        where T : class
    {
        if (!ReferenceEquals(target, source))
        {
            Mapper.Assign(
                target,
                source);
        }
    }

    /// <summary>
    /// Opens a nested write scope; each call must be paired with disposing the returned object.
    /// Nesting is allowed, for example when SetResourceState calls CarEnable inside its own
    /// ExecuteWrite, and only the outermost end commits.
    /// </summary>
    internal IDisposable BeginWriteScopeNoLock()
    {
        WriteScopeDepth++;
        return new WriteScope(this);
    }

    /// <summary>
    /// A depth already at 0 is ignored, so a stray end cannot make it negative. Inner ends only
    /// decrement. The outermost end either discards pending state when nothing was written, or
    /// applies the car refresh and commits.
    /// </summary>
    private void EndWriteScopeNoLock()
    {
        if (WriteScopeDepth <= 0)
        {
            return;
        }

        WriteScopeDepth--;
        if (WriteScopeDepth != 0)
        {
            return;
        }

        if (!HasPendingWriteCommit)
        {
            HasPendingRuntimeCommitNotification = false;
            PendingCarRefreshFlags = CarRefreshFlags.None;
            return;
        }

        // Read before the finally block clears the flag, because the notification decision below
        // is made after the pending state has been reset.
        var hasRuntimeCommitNotification = HasPendingRuntimeCommitNotification;
        // The pending flags are cleared in finally so that an exception from a refresh call does
        // not carry them into the next scope.
        try
        {
            ApplyPendingCarRefreshNoLock();
        }
        finally
        {
            HasPendingWriteCommit = false;
            HasPendingRuntimeCommitNotification = false;
            PendingCarRefreshFlags = CarRefreshFlags.None;
        }

        // While a runtime state batch has queued changes, the version touch and commit
        // notification are left to the batch instead of being raised per scope.
        if (DataService.CoreService.HasQueuedRuntimeStateBatchChangeNoLock())
        {
            return;
        }

        DataService.TouchDataVersionNoLock();
        if (hasRuntimeCommitNotification)
        {
            DataService.CoreService.NotifyRuntimeStateCommittedNoLock();
        }
    }

    /// <summary>
    /// Outside an open scope this is a no-op, so NoLock workers called without a scope queue
    /// nothing.
    /// </summary>
    internal void QueueRuntimeCommitNotificationNoLock()
    {
        if (WriteScopeDepth <= 0)
        {
            return;
        }

        HasPendingRuntimeCommitNotification = true;
    }

    /// <summary>
    /// Only a positive count marks the scope as needing a commit; 0 means nothing was written.
    /// </summary>
    private int TrackWriteResultNoLock(int count)
    {
        if (count > 0)
        {
            HasPendingWriteCommit = true;
        }

        return count;
    }

    /// <summary>
    /// A zero or negative count returns 0 and its refresh flags are ignored. Otherwise the count is
    /// returned and the flags are joined to the pending set.
    /// </summary>
    private int TrackCarWriteResultNoLock(CarWriteResult result)
    {
        if (result.Count <= 0)
        {
            return 0;
        }

        HasPendingWriteCommit = true;
        PendingCarRefreshFlags |= result.RefreshFlags;
        return result.Count;
    }

    /// <summary>
    /// Used by NoLock workers that can also be called directly. Outside a scope the count passes
    /// through without setting HasPendingWriteCommit, since no scope end would reset it.
    /// </summary>
    private int TrackNoLockWriteResultNoLock(int count)
    {
        return WriteScopeDepth > 0 ? TrackWriteResultNoLock(count) : count;
    }

    /// <summary>
    /// CarIndex and DispatchableIndex are handled with else-if, so when both are pending only
    /// TouchCarIndexNoLock runs. The dirty occupy and traffic refresh runs before the active
    /// traffic code sync.
    /// </summary>
    private void ApplyPendingCarRefreshNoLock()
    {
        var refreshFlags = PendingCarRefreshFlags;
        if ((refreshFlags & CarRefreshFlags.CarIndex) != 0)
        {
            DataService.TouchCarIndexNoLock();
        }
        else if ((refreshFlags & CarRefreshFlags.DispatchableIndex) != 0)
        {
            DataService.TouchDispatchableCarIndexNoLock();
        }

        if ((refreshFlags & CarRefreshFlags.DirtyOccupyAndTraffic) != 0)
        {
            DataService.RefreshDirtyOccupyAndTrafficNoLock();
        }

        if ((refreshFlags & CarRefreshFlags.SyncActiveTrafficCodes) != 0)
        {
            DataService.SyncActiveCarTrafficCodesNoLock();
        }
    }

    /// <summary>
    /// Snapshot of the car fields whose change decides which refresh work an update needs; it is
    /// compared against the live car after the update runs.
    /// </summary>
    private readonly record struct CarRefreshState(
        bool IsEnable,
        bool IsLock,
        bool IsOnline,
        bool IsNormal,
        string RecoveryState,
        string Code,
        string SerialNumber,
        string CarTypeId,
        string CurrNodeId,
        string CurrEdgeId,
        string NextNodeId,
        string NextEdgeId,
        string StartNodeId,
        string EndNodeId,
        ulong RouteSignature);

    /// <summary>
    /// EnsureRouteSignature is read before the update so the route can be compared afterwards
    /// through one number.
    /// </summary>
    private static CarRefreshState CaptureCarRefreshState(Car car)
    {
        return new CarRefreshState(
            car.IsEnable,
            car.IsLock,
            car.IsOnline,
            car.IsNormal,
            car.RecoveryState,
            car.Code,
            car.SerialNumber,
            car.CarTypeId,
            car.CurrNodeId,
            car.CurrEdgeId,
            car.NextNodeId,
            car.NextEdgeId,
            car.StartNodeId,
            car.EndNodeId,
            car.EnsureRouteSignature());
    }

    /// <summary>
    /// True when any of the six route node and edge ids, or the route signature, differs from the
    /// snapshot.
    /// </summary>
    private static bool HasOccupyAndTrafficChanged(CarRefreshState before, Car car)
    {
        return before.CurrNodeId != car.CurrNodeId
               || before.CurrEdgeId != car.CurrEdgeId
               || before.NextNodeId != car.NextNodeId
               || before.NextEdgeId != car.NextEdgeId
               || before.StartNodeId != car.StartNodeId
               || before.EndNodeId != car.EndNodeId
               || before.RouteSignature != car.EnsureRouteSignature();
    }

    /// <summary>
    /// Derives refresh flags from the before snapshot. A code change adds SyncActiveTrafficCodes
    /// and CarIndex; a serial number change adds CarIndex. An enable toggle returns at once with
    /// DirtyOccupyAndTraffic added. A car that stays disabled gets only the index flags. For an
    /// enabled car, changes to lock, online, normal, recovery, current node or car type add
    /// DispatchableIndex, and route changes add DispatchableIndex plus DirtyOccupyAndTraffic.
    /// Example: an enabled car moving from node N1 to N2 gets DispatchableIndex |
    /// DirtyOccupyAndTraffic.
    /// </summary>
    private static CarRefreshFlags BuildCarUpdateRefreshFlags(
        CarRefreshState before,
        Car car)
    {
        var refreshFlags = CarRefreshFlags.None;
        var codeChanged = before.Code != car.Code;
        if (codeChanged)
        {
            refreshFlags |= CarRefreshFlags.SyncActiveTrafficCodes;
        }

        if (codeChanged || before.SerialNumber != car.SerialNumber)
        {
            refreshFlags |= CarRefreshFlags.CarIndex;
        }

        if (before.IsEnable != car.IsEnable)
        {
            return refreshFlags | CarRefreshFlags.DirtyOccupyAndTraffic;
        }

        if (!car.IsEnable)
        {
            return refreshFlags;
        }

        if (before.IsLock != car.IsLock
            || before.IsOnline != car.IsOnline
            || before.IsNormal != car.IsNormal
            || before.RecoveryState != car.RecoveryState
            || before.CurrNodeId != car.CurrNodeId
            || before.CarTypeId != car.CarTypeId)
        {
            refreshFlags |= CarRefreshFlags.DispatchableIndex;
        }

        if (HasOccupyAndTrafficChanged(before, car))
        {
            refreshFlags |= CarRefreshFlags.DispatchableIndex
                | CarRefreshFlags.DirtyOccupyAndTraffic;
        }

        return refreshFlags;
    }

    /// <summary>
    /// Common update path for one stored car. A null car, such as after a failed CarById lookup,
    /// gives None. The method takes the before snapshot, applies the update, invalidates decisions
    /// and occupy control, refreshes the lookups and stores the car again. When inPlace is true,
    /// the caller's changes were already on the stored object before the snapshot, so a diff would
    /// find nothing; the full flag set is used instead.
    /// </summary>
    private CarWriteResult UpdateCarNoLock(
        Car car,
        Action<Car> update,
        bool inPlace = false)
    {
        if (car is null)
        {
            return CarWriteResult.None;
        }

        var before = CaptureCarRefreshState(car);
        update(car);
        DataService.CoreService.InvalidateExecutionDecisionNoLock(car.Id);
        // Occupy control gets a forced invalidation when any of these five status fields changed,
        // or when the update was in place and no diff is available.
        var occupyState = before.IsEnable != car.IsEnable
            || before.IsLock != car.IsLock
            || before.IsOnline != car.IsOnline
            || before.IsNormal != car.IsNormal
            || before.RecoveryState != car.RecoveryState;
        DataService.CoreService.OccupyService.OccupyControlService.InvalidateCarNoLock(
            car,
            inPlace || occupyState);
        DataService.UpsertCarLookupNoLock(car);
        DataService.SetCarNoLock(car);
        var refreshFlags = inPlace
            ? CarRefreshFlags.CarIndex
              | CarRefreshFlags.SyncActiveTrafficCodes
              | CarRefreshFlags.DirtyOccupyAndTraffic
            : BuildCarUpdateRefreshFlags(before, car);

        // An enable toggle dirties the cars referencing the old route and then runs the enable
        // sync with the previous node and type, so the enable index can move the car. Finally it
        // dirties the cars referencing the new route.
        if (before.IsEnable != car.IsEnable)
        {
            DataService.MarkCarsReferencingRouteDirtyNoLock(
                before.CurrNodeId,
                before.NextNodeId,
                before.CurrEdgeId,
                before.NextEdgeId,
                false);
            SyncCarEnableStateNoLock(car, before.CurrNodeId, before.CarTypeId);
            DataService.MarkCarsReferencingRouteDirtyNoLock(
                car.CurrNodeId,
                car.NextNodeId,
                car.CurrEdgeId,
                car.NextEdgeId,
                false);
        }
        else if ((refreshFlags & CarRefreshFlags.DirtyOccupyAndTraffic) != 0)
        {
            // Without an enable toggle, a route change dirties this car and the cars that
            // referenced its previous route.
            DataService.MarkCarOccupyAndTrafficDirtyNoLock(car.Id);
            DataService.MarkCarsReferencingRouteDirtyNoLock(
                before.CurrNodeId,
                before.NextNodeId,
                before.CurrEdgeId,
                before.NextEdgeId,
                false);
        }

        // A lock change on a car that stays enabled makes pending task distribution be
        // reevaluated.
        if (before.IsEnable == car.IsEnable
            && before.IsLock != car.IsLock
            && car.IsEnable)
        {
            DataService.TouchDistributeTaskInstancesNoLock();
        }

        return CarWriteResult.Success(refreshFlags);
    }

    /// <summary>
    /// A duplicate Id returns None without touching anything. A new enabled car is marked dirty for
    /// occupy and traffic; a disabled one only needs the car index refreshed.
    /// </summary>
    private CarWriteResult CarAddNoLock(Car model)
    {
        if (DataService.CarById.ContainsKey(model.Id))
        {
            return CarWriteResult.None;
        }

        DataService.SetCarNoLock(model);
        DataService.Cars.Add(model);
        DataService.UpsertCarLookupNoLock(model);

        if (model.IsEnable)
        {
            DataService.MarkCarOccupyAndTrafficDirtyNoLock(model.Id);
        }

        return CarWriteResult.Success(model.IsEnable
            ? CarRefreshFlags.CarIndex | CarRefreshFlags.DirtyOccupyAndTraffic
            : CarRefreshFlags.CarIndex);
    }

    /// <summary>
    /// Each entry point prepares the car (id alignment and null checks) inside the lock before
    /// adding, so the duplicate test sees the aligned Id.
    /// </summary>
    internal int CarAdd(Car model)
    {
        return ExecuteCarWrite(model, value => CarAddNoLock(PrepareCarWriteNoLock(value)));
    }

    internal int CarAdd(List<Car> models)
    {
        return ExecuteCarWrite(models, value => CarAddNoLock(PrepareCarWriteNoLock(value)));
    }

    internal int CarAdd(CarDto dto)
    {
        // The DTO is prepared first and then mapped to a new Car, so the aligned Id carries over
        // to the added model.
        return ExecuteCarWrite(dto, value => CarAddNoLock(Mapper.Map<Car>(PrepareCarWriteNoLock(value))));
    }

    internal int CarAdd(List<CarDto> dtos)
    {
        return ExecuteCarWrite(dtos, value => CarAddNoLock(Mapper.Map<Car>(PrepareCarWriteNoLock(value))));
    }

    /// <summary>
    /// A missing stored car leads to None through UpdateCarNoLock. When the caller passes the
    /// stored instance itself, nothing is copied and the update counts as in place.
    /// </summary>
    private CarWriteResult CarUpdateNoLock(Car model)
    {
        DataService.CarById.TryGetValue(model.Id, out var existing);
        return UpdateCarNoLock(
            existing,
            current => AssignIfDifferent(current, model),
            ReferenceEquals(existing, model));
    }

    internal int CarUpdate(Car model)
    {
        return ExecuteCarWrite(model, value => CarUpdateNoLock(PrepareCarWriteNoLock(value)));
    }

    internal int CarUpdate(List<Car> models)
    {
        return ExecuteCarWrite(models, value => CarUpdateNoLock(PrepareCarWriteNoLock(value)));
    }

    /// <summary>
    /// Copies only the listed scalar fields from the DTO and keeps the stored car's other fields.
    /// source is set only by CarReload.
    /// </summary>
    private CarWriteResult CarUpdateNoLock(CarDto dto, Car source = null)
    {
        DataService.CarById.TryGetValue(dto.Id, out var existing);
        return UpdateCarNoLock(existing, model =>
        {
            Mapper.Assign(model, dto, options => options.Only(
                nameof(CarDto.CarTypeId),
                nameof(CarDto.Code),
                nameof(CarDto.Name),
                nameof(CarDto.IpAddress),
                nameof(CarDto.Port),
                nameof(CarDto.Type),
                nameof(CarDto.Manufacturer),
                nameof(CarDto.SerialNumber),
                nameof(CarDto.Length),
                nameof(CarDto.Width),
                nameof(CarDto.Height),
                nameof(CarDto.ControlType),
                nameof(CarDto.AvoidType),
                nameof(CarDto.MinBattery),
                nameof(CarDto.MaxBattery),
                nameof(CarDto.IsLock),
                nameof(CarDto.IsEnable),
                nameof(CarDto.SortNumber),
                nameof(CarDto.Remark),
                nameof(CarDto.Extend),
                nameof(CarDto.UpdateAt),
                nameof(CarDto.UpdateBy)));
            // When the car type id no longer matches the attached CarType, a minimal CarType is
            // built from the DTO's type id, code (empty when null) and name. This keeps the
            // reference from pointing at the old type.
            if (model.CarType?.Id != model.CarTypeId)
            {
                model.CarType = new CarType
                {
                    Id = model.CarTypeId,
                    Code = dto.CarTypeCode ?? string.Empty,
                    Name = dto.CarTypeName
                };
            }

            // During a reload the type and child collections come from the reloaded car, and task
            // distribution is reevaluated.
            if (source is not null)
            {
                model.CarType = source.CarType;
                model.CarExtends = source.CarExtends;
                model.CarCharges = source.CarCharges;
                model.CarStandbys = source.CarStandbys;
                model.CarAvoids = source.CarAvoids;
                DataService.TouchDistributeTaskInstancesNoLock();
            }
        });
    }

    internal int CarUpdate(CarDto dto)
    {
        return ExecuteCarWrite(dto, value => CarUpdateNoLock(PrepareCarWriteNoLock(value)));
    }

    internal int CarUpdate(List<CarDto> dtos)
    {
        return ExecuteCarWrite(dtos, value => CarUpdateNoLock(PrepareCarWriteNoLock(value)));
    }

    /// <summary>
    /// Chooses add or update after preparation, so a car matched by code or serial number is
    /// updated rather than added again.
    /// </summary>
    private CarWriteResult CarAddOrUpdateNoLock(Car model)
    {
        return DataService.CarById.ContainsKey(model.Id)
            ? CarUpdateNoLock(model)
            : CarAddNoLock(model);
    }

    internal int CarAddOrUpdate(Car model)
    {
        return ExecuteCarWrite(model, value => CarAddOrUpdateNoLock(PrepareCarWriteNoLock(value)));
    }

    internal int CarAddOrUpdate(List<Car> models)
    {
        return ExecuteCarWrite(models, value => CarAddOrUpdateNoLock(PrepareCarWriteNoLock(value)));
    }

    /// <summary>
    /// DTO counterpart: a new car is mapped from the DTO, and an existing one gets the
    /// field-limited DTO update.
    /// </summary>
    private CarWriteResult CarAddOrUpdateNoLock(CarDto dto)
    {
        return DataService.CarById.ContainsKey(dto.Id)
            ? CarUpdateNoLock(dto)
            : CarAddNoLock(Mapper.Map<Car>(dto));
    }

    internal int CarAddOrUpdate(CarDto dto)
    {
        return ExecuteCarWrite(dto, value => CarAddOrUpdateNoLock(PrepareCarWriteNoLock(value)));
    }

    internal int CarAddOrUpdate(List<CarDto> dtos)
    {
        return ExecuteCarWrite(dtos, value => CarAddOrUpdateNoLock(PrepareCarWriteNoLock(value)));
    }

    /// <summary>
    /// Reloads a full car. An existing car is updated through a DTO mapped from the model, limited
    /// to the DTO field list, and also takes the model's type and child collections. An unknown car
    /// is added as the given instance.
    /// </summary>
    internal int CarReload(Car car)
    {
        return ExecuteCarWrite(car, model =>
        {
            PrepareCarWriteNoLock(model);
            return DataService.CarById.ContainsKey(model.Id)
                ? CarUpdateNoLock(Mapper.Map<CarDto>(model), model)
                : CarAddNoLock(model);
        });
    }

    /// <summary>
    /// Removes every model whose owner id equals carId by ordinal comparison. In the same RemoveAll
    /// pass, removeIndexes drops each removed model's index entries. Returns the number removed.
    /// </summary>
    private static int RemoveOwnedModelsByCarNoLock<TModel>(
        List<TModel> models,
        string carId,
        Func<TModel, string> ownerIdSelector,
        Action<TModel> removeIndexes)
    {
        return models.RemoveAll(
            model =>
            {
                if (!string.Equals(ownerIdSelector(model), carId, StringComparison.Ordinal))
                {
                    return false;
                }

                removeIndexes(model);
                return true;
            });
    }

    /// <summary>
    /// The instant action snapshot is touched only when at least one action was removed.
    /// </summary>
    private void RemoveCarInstantActionsByCarNoLock(string carId)
    {
        if (RemoveOwnedModelsByCarNoLock(
                DataService.CarInstantActions,
                carId,
                action => action.CarId,
                action =>
                {
                    DataService.RemoveCarInstantActionExecuteIndexNoLock(action.Id);
                    DataService.RemoveCarInstantActionLookupNoLock(action.Id);
                }) > 0)
        {
            DataService.TouchCarInstantActionSnapshotNoLock();
        }
    }

    /// <summary>
    /// Each removed task instance also leaves the dispatch, execute and lookup indexes. The task
    /// runtime snapshot is touched only if any were removed.
    /// </summary>
    private void RemoveTaskInstancesByCarNoLock(string carId)
    {
        if (RemoveOwnedModelsByCarNoLock(
                DataService.TaskInstances,
                carId,
                task => task.CarId,
                task =>
                {
                    DataService.RemoveTaskInstanceDispatchIndexNoLock(task.Id);
                    DataService.RemoveTaskInstanceExecuteIndexNoLock(task.Id);
                    DataService.RemoveTaskInstanceLookupNoLock(task.Id);
                }) > 0)
        {
            DataService.TouchTaskRuntimeSnapshotNoLock();
        }
    }

    /// <summary>
    /// Deletes a car and what depends on it, in this order: its instant actions and task instances,
    /// then a dirty mark for cars referencing its current route (read before removal). After that
    /// come its occupy and traffic entries, the list entry, the route reference index and the
    /// lookups. A key that resolves to no car gives None.
    /// </summary>
    private CarWriteResult CarDeleteNoLock(string keyValue)
    {
        var idx = CarFindIndexNoLock(keyValue);
        if (idx < 0)
        {
            return CarWriteResult.None;
        }

        var model = DataService.Cars[idx];
        var removedCarId = model.Id;
        RemoveCarInstantActionsByCarNoLock(removedCarId);
        RemoveTaskInstancesByCarNoLock(removedCarId);
        DataService.MarkCarsReferencingRouteDirtyNoLock(
            model.CurrNodeId,
            model.NextNodeId,
            model.CurrEdgeId,
            model.NextEdgeId,
            false);
        DataService.RemoveCarOccupyAndTrafficNoLock(model);
        DataService.Cars.RemoveAt(idx);
        DataService.RemoveCarRouteReferenceIndexNoLock(removedCarId);
        DataService.RemoveCarLookupNoLock(model);
        return CarWriteResult.Success(model.IsEnable
            ? CarRefreshFlags.CarIndex | CarRefreshFlags.DirtyOccupyAndTraffic
            : CarRefreshFlags.CarIndex);
    }

    /// <summary>
    /// Brings caches and indexes in line with car.IsEnable after it changed. Disabling removes the
    /// car from the map and from occupy and traffic and drops its route reference index; enabling
    /// rebuilds the route reference index and marks the car dirty. The previous node and type ids
    /// let SyncCarEnableIndexNoLock move the car out of old index buckets; they stay null when
    /// position and type did not change.
    /// </summary>
    internal void SyncCarEnableStateNoLock(
        Car car,
        string previousCurrNodeId = null,
        string previousCarTypeId = null)
    {
        DataService.CoreService.OccupyService.OccupyControlService.InvalidateCarNoLock(car, true);
        DataService.CoreService.InvalidateExecutionDecisionNoLock(car.Id);
        DataService.InvalidateCarExecutionNoLock(car.Id);
        if (!car.IsEnable)
        {
            DataService.RemoveCarFromMapNoLock(car);
            DataService.RemoveCarOccupyAndTrafficNoLock(car);
        }

        DataService.MarkCarUpdateCaptureDirtyNoLock(car.Id, true);
        DataService.SyncCarEnableIndexNoLock(car, previousCurrNodeId, previousCarTypeId);
        if (car.IsEnable)
        {
            DataService.SyncCarRouteReferenceIndexNoLock(car);
            DataService.MarkCarOccupyAndTrafficDirtyNoLock(car.Id);
            return;
        }

        DataService.RemoveCarRouteReferenceIndexNoLock(car.Id);
    }

    /// <summary>
    /// Returns None when the key resolves to no car or the car already has the requested state, so
    /// repeating the call is a no-op counting 0.
    /// </summary>
    private CarWriteResult SetCarEnableStateNoLock(string keyValue, bool isEnable)
    {
        if (!TryGetCarNoLock(keyValue, out var car) || car is null || car.IsEnable == isEnable)
        {
            return CarWriteResult.None;
        }

        car.IsEnable = isEnable;
        SyncCarEnableStateNoLock(car);
        return CarWriteResult.Success(CarRefreshFlags.DirtyOccupyAndTraffic);
    }

    /// <summary>
    /// Enables or disables several cars. Cars that are not found or are already in the target state
    /// are skipped. When more than one key is given, a car reached by two keys is counted once.
    /// Example: keys "c1" and the code of c1 both resolve to car c1, so only one car is changed.
    /// The number of distinct changed cars decides between the per-car path and the batch path.
    /// </summary>
    private CarWriteResult SetCarEnableStateBatchNoLock(IReadOnlyList<string> keyValues, bool isEnable)
    {
        if (keyValues.Count == 0)
        {
            return CarWriteResult.None;
        }

        // Capacity is capped by the number of stored cars, since no more distinct cars than that
        // can be collected.
        var cars = new List<Car>(Math.Min(keyValues.Count, DataService.Cars.Count));
        // A single key cannot produce a duplicate, so no set is allocated in that case.
        var seenCarIds = keyValues.Count == 1
            ? null
            : new HashSet<string>(keyValues.Count, StringComparer.Ordinal);
        for (var i = 0; i < keyValues.Count; i++)
        {
            var keyValue = keyValues[i];
            if (!TryGetCarNoLock(keyValue, out var car)
                || car is null
                || car.IsEnable == isEnable)
            {
                continue;
            }

            if (seenCarIds is not null && !seenCarIds.Add(car.Id))
            {
                continue;
            }

            cars.Add(car);
        }

        if (cars.Count == 0)
        {
            return CarWriteResult.None;
        }

        if (cars.Count < BatchCarEnableStateRebuildThreshold)
        {
            for (var i = 0; i < cars.Count; i++)
            {
                var car = cars[i];
                // Cars referencing this car's route are dirtied once before the flag flips and
                // once after the enable sync.
                DataService.MarkCarsReferencingRouteDirtyNoLock(
                    car.CurrNodeId,
                    car.NextNodeId,
                    car.CurrEdgeId,
                    car.NextEdgeId,
                    false);
                car.IsEnable = isEnable;
                SyncCarEnableStateNoLock(car);
                DataService.MarkCarsReferencingRouteDirtyNoLock(
                    car.CurrNodeId,
                    car.NextNodeId,
                    car.CurrEdgeId,
                    car.NextEdgeId,
                    false);
            }
        }
        else
        {
            SyncCarEnableStateBatchNoLock(cars, isEnable);
        }

        return new CarWriteResult(cars.Count, CarRefreshFlags.DirtyOccupyAndTraffic);
    }

    /// <summary>
    /// Batch form of the enable sync, used for 32 or more cars. The batch enable index is touched
    /// once up front instead of calling SyncCarEnableIndexNoLock per car. For disables, the occupy
    /// and traffic removal is done once for all cars after the loop.
    /// </summary>
    private void SyncCarEnableStateBatchNoLock(IReadOnlyList<Car> cars, bool isEnable)
    {
        DataService.TouchCarEnableStateBatchIndexNoLock();

        for (var i = 0; i < cars.Count; i++)
        {
            var car = cars[i];
            DataService.MarkCarsReferencingRouteDirtyNoLock(
                car.CurrNodeId,
                car.NextNodeId,
                car.CurrEdgeId,
                car.NextEdgeId,
                true);
            car.IsEnable = isEnable;
            DataService.CoreService.OccupyService.OccupyControlService.InvalidateCarNoLock(car, true);
            DataService.InvalidateCarExecutionNoLock(car.Id);
            DataService.CoreService.InvalidateExecutionDecisionNoLock(car.Id);
            if (!isEnable)
            {
                DataService.RemoveCarFromMapNoLock(car);
            }

            DataService.MarkCarUpdateCaptureDirtyNoLock(car.Id, true);
            if (isEnable)
            {
                DataService.MarkCarOccupyAndTrafficDirtyNoLock(car.Id);
            }
            else
            {
                DataService.RemoveCarRouteReferenceIndexNoLock(car.Id);
            }
        }

        if (!isEnable)
        {
            DataService.RemoveCarsOccupyAndTrafficNoLock(cars);
        }
    }

    internal int CarDelete(string keyValue)
    {
        return ExecuteCarWrite(keyValue, CarDeleteNoLock);
    }

    internal int CarDelete(List<string> keyValues)
    {
        return ExecuteCarWrite(keyValues, CarDeleteNoLock);
    }

    internal int CarEnable(string keyValue)
    {
        return ExecuteCarWrite(keyValue, key => SetCarEnableStateNoLock(key, true));
    }

    /// <summary>
    /// The whole list goes to one worker call, so deduplication and the batch threshold apply
    /// across the list. An empty list still takes the lock and returns 0.
    /// </summary>
    internal int CarEnable(List<string> keyValues)
    {
        return ExecuteCarWrite(() => SetCarEnableStateBatchNoLock(keyValues, true));
    }

    internal int CarDisable(string keyValue)
    {
        return ExecuteCarWrite(keyValue, key => SetCarEnableStateNoLock(key, false));
    }

    internal int CarDisable(List<string> keyValues)
    {
        return ExecuteCarWrite(() => SetCarEnableStateBatchNoLock(keyValues, false));
    }

    /// <summary>
    /// Locks or unlocks every car the keys resolve to, skipping keys that resolve to nothing and
    /// cars already in the state. A ReadOnlySpan lets the single-key overloads pass a collection
    /// expression and the list overloads pass the list's storage without copying. Only enabled cars
    /// request a DispatchableIndex refresh. Example: locking one enabled car and one disabled car
    /// returns 2 with DispatchableIndex set.
    /// </summary>
    private CarWriteResult SetCarLockStateNoLock(ReadOnlySpan<string> keyValues, bool isLock)
    {
        var count = 0;
        var refreshFlags = CarRefreshFlags.None;
        foreach (var keyValue in keyValues)
        {
            if (!TryGetCarNoLock(keyValue, out var car) || car is null || car.IsLock == isLock)
            {
                continue;
            }

            car.IsLock = isLock;
            DataService.CoreService.InvalidateExecutionDecisionNoLock(car.Id);
            DataService.CoreService.OccupyService.OccupyControlService.InvalidateCarNoLock(car, true);
            DataService.InvalidateCarExecutionNoLock(car.Id);
            DataService.MarkCarUpdateCaptureDirtyNoLock(car.Id, false);
            if (car.IsEnable)
            {
                refreshFlags |= CarRefreshFlags.DispatchableIndex;
            }
            count++;
        }

        // The runtime snapshot is touched once per call. Task distribution is reevaluated only
        // when an enabled car changed.
        if (count > 0)
        {
            DataService.TouchCarRuntimeSnapshotNoLock();
            if ((refreshFlags & CarRefreshFlags.DispatchableIndex) != 0)
            {
                DataService.TouchDistributeTaskInstancesNoLock();
            }
        }

        return new CarWriteResult(count, refreshFlags);
    }

    /// <summary>
    /// Sets lock (lockState true) or enable (lockState false) to value for resources of one kind.
    /// Cars go through the car entry points, whose ExecuteCarWrite nests inside this ExecuteWrite,
    /// so car refresh and commit happen at this scope's end. Other kinds are looked up by Id only.
    /// Example: kind Node, lockState false and value true enables the listed nodes that are found
    /// and still disabled. An unknown kind throws ArgumentOutOfRangeException inside the lock.
    /// </summary>
    internal int SetResourceState(ResourceKind kind, bool lockState, List<string> ids, bool value)
    {
        return ExecuteWrite(() =>
        {
            if (kind is ResourceKind.Car)
            {
                return lockState ? value ? SetCarLock(ids) : SetCarUnLock(ids) : value ? CarEnable(ids) : CarDisable(ids);
            }
            var count = kind switch
            {
                ResourceKind.Map => SetLockStateNoLock(
                    DataService.MapById,
                    static map => map.IsLock,
                    static (map, value) => map.IsLock = value),
                ResourceKind.Zone => SetLockStateNoLock(
                    DataService.ZoneById,
                    static zone => zone.IsLock,
                    static (zone, value) => zone.IsLock = value),
                ResourceKind.Node => SetLockStateNoLock(
                    DataService.NodeById,
                    static node => node.IsLock,
                    static (node, value) => node.IsLock = value),
                ResourceKind.Edge => SetLockStateNoLock(
                    DataService.EdgeById,
                    static edge => edge.IsLock,
                    static (edge, value) => edge.IsLock = value),
                _ => throw new ArgumentOutOfRangeException(nameof(kind))
            };
            // Any changed map, zone, node or edge invalidates occupy decisions and the execution
            // caches of every stored car, not only those near the changed resources.
            if (count > 0)
            {
                DataService.TouchResourceStateNoLock();
                DataService.CoreService.OccupyService.OccupyControlService.InvalidateDecisionsNoLock();
                foreach (var car in DataService.Cars)
                {
                    DataService.InvalidateCarExecutionNoLock(car.Id);
                    DataService.CoreService.InvalidateExecutionDecisionNoLock(car.Id);
                }
            }
            return count;

            // Local helper that captures ids, lockState and value from the enclosing call. Unknown
            // ids are skipped, and only entries whose compared flag differs from value are changed
            // and counted. In enable mode, getLock and setLock are unused and IsEnable is set
            // directly.
            int SetLockStateNoLock<T>(
                Dictionary<string, T> lookup,
                Func<T, bool> getLock,
                Action<T, bool> setLock)
                where T : SyncModel
            {
                var count = 0;
                foreach (var id in ids)
                {
                    if (lookup.TryGetValue(id, out var model) &&
                        (lockState ? getLock(model) : model.IsEnable) != value)
                    {
                        if (lockState)
                        {
                            setLock(model, value);
                        }
                        else
                        {
                            model.IsEnable = value;
                        }

                        count++;
                    }
                }

                return count;
            }
        });
    }

    /// <summary>
    /// The single key is wrapped in a one-element collection expression to reach the span-based
    /// worker.
    /// </summary>
    internal int SetCarLock(string keyValue)
    {
        return ExecuteCarWrite(() => SetCarLockStateNoLock([keyValue], true));
    }

    /// <summary>
    /// An empty list returns 0 without taking the lock. The span reads the list's storage directly,
    /// so the list must not be changed while the write runs.
    /// </summary>
    internal int SetCarLock(List<string> keyValues)
    {
        return keyValues.Count == 0
            ? 0
            : ExecuteCarWrite(() => SetCarLockStateNoLock(CollectionsMarshal.AsSpan(keyValues), true));
    }

    internal int SetCarUnLock(string keyValue)
    {
        return ExecuteCarWrite(() => SetCarLockStateNoLock([keyValue], false));
    }

    internal int SetCarUnLock(List<string> keyValues)
    {
        return keyValues.Count == 0
            ? 0
            : ExecuteCarWrite(() => SetCarLockStateNoLock(CollectionsMarshal.AsSpan(keyValues), false));
    }

    /// <summary>
    /// Only car.Id is used; the diary is appended to the stored car with that Id, which need not be
    /// the instance passed in.
    /// </summary>
    internal int CarAddDiary(Car car, Diary model)
    {
        return AppendCarRecordWrite(car.Id,
            current => current.Diarys,
            model);
    }

    internal int CarAddDiary(Car car, List<Diary> models)
    {
        return AppendCarRecordWrite(car.Id,
            current => current.Diarys,
            models);
    }

    internal int CarAddAlarm(Car car, Alarm model)
    {
        return AppendCarRecordWrite(car.Id,
            current => current.Alarms,
            model);
    }

    internal int CarAddAlarm(Car car, List<Alarm> models)
    {
        return AppendCarRecordWrite(car.Id,
            current => current.Alarms,
            models);
    }

    /// <summary>
    /// Convenience overload that reads id, car, type and state from the model; the target state
    /// defaults to the model's own state.
    /// </summary>
    private void LogCarInstantActionWriteRejected(
        string operation,
        CarInstantAction model,
        string reason,
        string fromState = null,
        string toState = null)
    {
        LogCarInstantActionWriteRejected(
            operation,
            model.Id,
            model.CarId,
            model.ActionType,
            fromState,
            toState ?? model.State,
            reason);
    }

    /// <summary>
    /// Logs a warning with every field structured; null states are logged as empty strings.
    /// </summary>
    private void LogCarInstantActionWriteRejected(
        string operation,
        string actionId,
        string carId,
        string actionType,
        string fromState,
        string toState,
        string reason)
    {
        DataService.CoreService.Logger.LogWarning(
            "车辆立即动作写入被拒绝：操作[{Operation}] 车辆[{CarId}] 动作[{ActionType}] 标识[{ActionId}] 原状态[{FromState}] 目标状态[{ToState}] 原因[{Reason}]。",
            operation,
            carId,
            actionType,
            actionId,
            fromState ?? string.Empty,
            toState ?? string.Empty,
            reason);
    }

    /// <summary>
    /// Staged update of a stored instant action. The requested state must be reachable from the
    /// stored state. A fresh copy receives the stored values and then the caller's update, and the
    /// car binding and parameters are checked on that copy. Only if all checks pass are the values
    /// written back, the parameters reattached and the action resynchronized. Any rejection is
    /// logged, leaves the stored action as it was and returns 0.
    /// </summary>
    private int UpdateCarInstantActionByIdNoLock(
        string keyValue,
        string operation,
        string toState,
        Action<CarInstantAction> update)
    {
        if (string.IsNullOrWhiteSpace(keyValue) ||
            !TryGetCarInstantActionNoLock(keyValue, out var existing) ||
            existing is null)
        {
            return 0;
        }

        var fromState = existing.State;
        if (!TaskTransitionExtension.IsCarInstantActionTransitionAllowed(fromState, toState))
        {
            LogCarInstantActionWriteRejected(operation, existing, "状态迁移非法。", fromState, toState);
            return 0;
        }

        // UpdateAt starts at its default so that the newer-wins rule in
        // ApplyCarInstantActionUpdate takes the stored timestamp on the first copy.
        var next = new CarInstantAction
        {
            Id = existing.Id,
            CarId = existing.CarId,
            ActionType = existing.ActionType,
            BlockingType = existing.BlockingType,
            State = existing.State,
            UpdateAt = default
        };
        // Copies the stored values into the copy so fields the update does not set keep their
        // current values.
        ApplyCarInstantActionUpdate(next, existing);
        update(next);
        if (!TryAttachCarReferenceNoLock(next) ||
            !CanWriteInstantParameters(next))
        {
            LogCarInstantActionWriteRejected(operation, next, "绑定车辆不存在，或参数标识、键及归属不合法。", fromState, toState);
            return 0;
        }

        // Car is assigned separately because ApplyCarInstantActionUpdate does not copy the Car
        // reference.
        ApplyCarInstantActionUpdate(existing, next);
        existing.Car = next.Car;
        AttachCarInstantParametersNoLock(existing);
        SyncCarInstantActionWriteNoLock(existing);
        return TrackNoLockWriteResultNoLock(1);
    }

    /// <summary>
    /// Common tail of every instant action change, also used as the owner sync for parameter
    /// changes. It invalidates the car's execution decision, finalizes and touches the action with
    /// one timestamp, and refreshes the lookup and execute index. It then touches the snapshot and
    /// queues a runtime commit notification.
    /// </summary>
    private void SyncCarInstantActionWriteNoLock(CarInstantAction action)
    {
        DataService.CoreService.InvalidateExecutionDecisionNoLock(action.CarId);
        var now = Clock.Now;
        action.FinalizeState(now);
        action.Touch(now);
        DataService.UpsertCarInstantActionLookupNoLock(action);
        DataService.SyncCarInstantActionExecuteIndexNoLock(action);
        DataService.TouchCarInstantActionSnapshotNoLock();
        QueueRuntimeCommitNotificationNoLock();
    }

    /// <summary>
    /// Admission checks for a new instant action. A previously deleted id, an id already stored, an
    /// unresolved car or invalid parameters return false without logging; a state other than
    /// Created or Released is logged. Parameters are attached and their keys trimmed before the
    /// last check. They are therefore already changed if the car turns out to have an active action
    /// of the same type and false is returned.
    /// </summary>
    private bool TryPrepareCarInstantActionAddNoLock(CarInstantAction model, string operation)
    {
        if (DataService.DeletedInstantIds.Contains(model.Id) ||
            DataService.CarInstantActionById.ContainsKey(model.Id) ||
            !TryAttachCarReferenceNoLock(model) ||
            !CanWriteInstantParameters(model))
        {
            return false;
        }

        var incomingState = model.State;
        if (incomingState is not ("Created" or "Released"))
        {
            LogCarInstantActionWriteRejected(operation, model, "仅允许入口态新增立即动作。", toState: model.State);
            return false;
        }

        AttachCarInstantParametersNoLock(model);
        return !DataService.HasActiveCarInstantActionNoLock(model.CarId, model.ActionType);
    }

    /// <summary>
    /// Returns 1 untracked; CarInstantActionAddNoLock records it.
    /// </summary>
    private int FinalizeCarInstantActionAddNoLock(CarInstantAction model)
    {
        DataService.CarInstantActions.Add(model);
        SyncCarInstantActionWriteNoLock(model);
        return 1;
    }

    /// <summary>
    /// Adds the id to DeletedInstantIds so TryPrepareCarInstantActionAddNoLock refuses a later add
    /// that reuses it. It then removes the action from the list, the lookup and the execute index.
    /// </summary>
    private void DeleteCarInstantActionCoreNoLock(CarInstantAction action)
    {
        DataService.DeletedInstantIds.Add(action.Id);
        DataService.CarInstantActions.Remove(action);
        DataService.RemoveCarInstantActionLookupNoLock(action.Id);
        DataService.RemoveCarInstantActionExecuteIndexNoLock(action.Id);
        DataService.TouchCarInstantActionSnapshotNoLock();
        QueueRuntimeCommitNotificationNoLock();
    }

    private int DeleteCarInstantActionByIdNoLock(string keyValue)
    {
        return DeleteIfFound<CarInstantAction>(
            keyValue,
            TryGetCarInstantActionNoLock,
            DeleteCarInstantActionCoreNoLock);
    }

    /// <summary>
    /// Resolves CarId through the car resolver and rewrites it to the stored car's Id, so whatever
    /// key the resolver accepted is replaced by the real id.
    /// </summary>
    private bool TryAttachCarReferenceNoLock(CarInstantAction model)
    {
        var car = FindRef<Car>(model.CarId, TryGetCarNoLock);
        if (car is null)
        {
            return false;
        }

        model.Car = car;
        model.CarId = car.Id;
        return true;
    }

    /// <summary>
    /// Sets each parameter's owner and trims its key. Callers run CanWriteInstantParameters first,
    /// which refuses null parameters and blank keys that would otherwise make this loop throw.
    /// </summary>
    private void AttachCarInstantParametersNoLock(CarInstantAction action)
    {
        foreach (var parameter in action.CarInstantParameters)
        {
            AttachCarInstantParameterReferencesNoLock(action, parameter);
            parameter.Key = parameter.Key.Trim();
        }
    }

    /// <summary>
    /// Accepts a parameter list only when it is non-null and every entry is non-null, with a
    /// non-blank id unique by ordinal comparison and a non-blank key unique after trimming,
    /// ignoring case. No entry id may already belong to a different stored action. Example: keys
    /// "Speed" and " speed " collide; an empty list is accepted.
    /// </summary>
    private bool CanWriteInstantParameters(CarInstantAction action)
    {
        if (action.CarInstantParameters is null)
        {
            return false;
        }

        var seenIds = new HashSet<string>(StringComparer.Ordinal);
        var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var parameter in action.CarInstantParameters)
        {
            if (parameter is null || string.IsNullOrWhiteSpace(parameter.Id) || !seenIds.Add(parameter.Id) ||
                string.IsNullOrWhiteSpace(parameter.Key) || !seenKeys.Add(parameter.Key.Trim()) ||
                (DataService.TryGetCarInstantParameterNoLock(parameter.Id, out var owner, out _) &&
                 owner.Id != action.Id))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Checks under the read lock whether the car the key resolves to has an active instant action
    /// of the given type; an unknown car gives false.
    /// </summary>
    internal bool CarInstantActionAny(string carId, string actionType)
    {
        return DataService.CoreService.ReadLock(() =>
        {
            var car = FindRef<Car>(carId, TryGetCarNoLock);
            return car is not null && DataService.HasActiveCarInstantActionNoLock(car.Id, actionType);
        });
    }

    /// <summary>
    /// Can be called inside an existing scope, for example from the AddOrUpdate workers, and then
    /// records its result there.
    /// </summary>
    internal int CarInstantActionAddNoLock(CarInstantAction model)
    {
        return TrackNoLockWriteResultNoLock(TryPrepareCarInstantActionAddNoLock(model, "Add")
            ? FinalizeCarInstantActionAddNoLock(model)
            : 0);
    }

    internal int CarInstantActionAdd(CarInstantAction model)
    {
        return ExecuteWrite(model, CarInstantActionAddNoLock);
    }

    internal int CarInstantActionAdd(List<CarInstantAction> models)
    {
        return ExecuteWrite(models, CarInstantActionAddNoLock);
    }

    internal int CarInstantActionAdd(CarInstantActionDto dto)
    {
        return ExecuteWrite(dto, value => CarInstantActionAddNoLock(Mapper.Map<CarInstantAction>(value)));
    }

    internal int CarInstantActionAdd(List<CarInstantActionDto> dtos)
    {
        return ExecuteWrite<CarInstantActionDto>(dtos, dto => CarInstantActionAddNoLock(Mapper.Map<CarInstantAction>(dto)));
    }

    /// <summary>
    /// Builds an action from the given fields, with default blocking type "NONE" and state
    /// "Released", and runs it through the normal add checks.
    /// </summary>
    internal int CarInstantActionAdd(
        string carId,
        string actionType,
        string remark = "",
        string blockingType = "NONE",
        string state = "Released")
    {
        return CarInstantActionAdd(new CarInstantAction
        {
            CarId = carId,
            ActionType = actionType,
            Remark = remark,
            BlockingType = blockingType,
            State = state
        });
    }

    /// <summary>
    /// The target state for the transition check is the model's own State.
    /// </summary>
    internal int CarInstantActionUpdateNoLock(CarInstantAction model)
    {
        return UpdateCarInstantActionByIdNoLock(
            model.Id,
            "Update",
            model.State,
            action => ApplyCarInstantActionUpdate(action, model));
    }

    internal int CarInstantActionUpdate(CarInstantAction model)
    {
        return ExecuteWrite(model, CarInstantActionUpdateNoLock);
    }

    internal int CarInstantActionUpdate(List<CarInstantAction> models)
    {
        return ExecuteWrite(models, CarInstantActionUpdateNoLock);
    }

    /// <summary>
    /// DTO counterpart: the DTO state is the transition target, and a DTO parameter list, when
    /// present, is mapped to new parameter objects.
    /// </summary>
    internal int CarInstantActionUpdateNoLock(CarInstantActionDto dto)
    {
        return UpdateCarInstantActionByIdNoLock(
            dto.Id,
            "UpdateDto",
            dto.State,
            action => ApplyCarInstantActionDto(action, dto));
    }

    internal int CarInstantActionUpdate(CarInstantActionDto dto)
    {
        return ExecuteWrite(dto, CarInstantActionUpdateNoLock);
    }

    internal int CarInstantActionUpdate(List<CarInstantActionDto> dtos)
    {
        return ExecuteWrite(dtos, CarInstantActionUpdateNoLock);
    }

    /// <summary>
    /// Sets the state through the action's own TransitionTo. Only StateChange.Changed counts as a
    /// write, so an unchanged or refused transition returns 0. No parameter or car checks run here.
    /// </summary>
    internal int SetCarInstantActionState(string actionId, string state)
    {
        return ExecuteWrite(() =>
        {
            if (string.IsNullOrWhiteSpace(actionId) ||
                !TryGetCarInstantActionNoLock(actionId, out var action) ||
                action is null ||
                action.TransitionTo(state) != StateChange.Changed)
            {
                return 0;
            }

            SyncCarInstantActionWriteNoLock(action);
            return 1;
        });
    }

    /// <summary>
    /// Decides by whether the Id is present in the lookup. An Id that was deleted earlier is not
    /// present and is then refused by the add checks.
    /// </summary>
    internal int CarInstantActionAddOrUpdateNoLock(CarInstantAction model)
    {
        return DataService.CarInstantActionById.ContainsKey(model.Id)
            ? CarInstantActionUpdateNoLock(model)
            : CarInstantActionAddNoLock(model);
    }

    internal int CarInstantActionAddOrUpdate(CarInstantAction model)
    {
        return ExecuteWrite(model, CarInstantActionAddOrUpdateNoLock);
    }

    internal int CarInstantActionAddOrUpdate(List<CarInstantAction> models)
    {
        return ExecuteWrite(models, CarInstantActionAddOrUpdateNoLock);
    }

    internal int CarInstantActionAddOrUpdateNoLock(CarInstantActionDto dto)
    {
        return DataService.CarInstantActionById.ContainsKey(dto.Id)
            ? CarInstantActionUpdateNoLock(dto)
            : CarInstantActionAddNoLock(Mapper.Map<CarInstantAction>(dto));
    }

    internal int CarInstantActionAddOrUpdate(CarInstantActionDto dto)
    {
        return ExecuteWrite(dto, CarInstantActionAddOrUpdateNoLock);
    }

    internal int CarInstantActionAddOrUpdate(List<CarInstantActionDto> dtos)
    {
        return ExecuteWrite(dtos, CarInstantActionAddOrUpdateNoLock);
    }

    internal int CarInstantActionDelete(string keyValue)
    {
        return ExecuteWrite(keyValue, DeleteCarInstantActionByIdNoLock);
    }

    internal int CarInstantActionDelete(List<string> keyValues)
    {
        return ExecuteWrite(keyValues, DeleteCarInstantActionByIdNoLock);
    }

    /// <summary>
    /// Resolves by id first, then by code; a blank or unknown key gives null.
    /// </summary>
    private Node ResolveNodeReferenceNoLock(string nodeId)
    {
        return FindRef<Node>(nodeId, TryGetNodeNoLock);
    }

    private Edge ResolveEdgeReferenceNoLock(string edgeId)
    {
        return FindRef<Edge>(edgeId, TryGetEdgeNoLock);
    }

    private bool TryGetNodeNoLock(string keyValue, out Node node)
    {
        return DataService.NodeById.TryGetValue(keyValue, out node) ||
               DataService.NodeByCode.TryGetValue(keyValue, out node);
    }

    private bool TryGetEdgeNoLock(string keyValue, out Edge edge)
    {
        return DataService.EdgeById.TryGetValue(keyValue, out edge) ||
               DataService.EdgeByCode.TryGetValue(keyValue, out edge);
    }

    /// <summary>
    /// Copies the scalar and audit fields from the DTO. The parameter list is replaced only when
    /// the DTO carries one, so a null list keeps the current parameters.
    /// </summary>
    private static void ApplyCarInstantActionDto(CarInstantAction action, CarInstantActionDto dto)
    {
        action.CarId = dto.CarId;
        action.ActionType = dto.ActionType;
        action.ActionDescription = dto.ActionDescription;
        action.BlockingType = dto.BlockingType;
        action.State = dto.State;
        action.StartTime = dto.StartTime;
        action.EndTime = dto.EndTime;
        ApplyAuditFields(dto, action);

        if (dto.CarInstantParameters is not null)
        {
            action.CarInstantParameters = Mapper.Map<List<CarInstantParameter>>(dto.CarInstantParameters);
        }
    }

    /// <summary>
    /// Copies all scalar and audit fields, and UpdateAt never moves backwards. Example: a target at
    /// 10:00 with a source at 09:00 keeps 10:00. A non-null parameter list is taken by reference,
    /// not cloned.
    /// </summary>
    private static void ApplyCarInstantActionUpdate(CarInstantAction action, CarInstantAction source)
    {
        action.CarId = source.CarId;
        action.ActionType = source.ActionType;
        action.ActionDescription = source.ActionDescription;
        action.BlockingType = source.BlockingType;
        action.State = source.State;
        action.StartTime = source.StartTime;
        action.EndTime = source.EndTime;
        action.SortNumber = source.SortNumber;
        action.IsEnable = source.IsEnable;
        action.IsDelete = source.IsDelete;
        action.CreateAt = source.CreateAt;
        action.CreateBy = source.CreateBy;
        if (source.UpdateAt > action.UpdateAt)
        {
            action.UpdateAt = source.UpdateAt;
        }

        action.UpdateBy = source.UpdateBy;
        action.Remark = source.Remark;
        action.Extend = source.Extend;

        if (source.CarInstantParameters is not null)
        {
            action.CarInstantParameters = source.CarInstantParameters;
        }
    }

    /// <summary>
    /// Applies the same newer-wins rule for UpdateAt; the other audit fields are overwritten
    /// unconditionally.
    /// </summary>
    private static void ApplyAuditFields(AuditDto dto, AuditModel model)
    {
        model.SortNumber = dto.SortNumber;
        model.IsEnable = dto.IsEnable;
        model.IsDelete = dto.IsDelete;
        model.CreateAt = dto.CreateAt;
        model.CreateBy = dto.CreateBy;
        if (dto.UpdateAt > model.UpdateAt)
        {
            model.UpdateAt = dto.UpdateAt;
        }

        model.UpdateBy = dto.UpdateBy;
        model.Remark = dto.Remark;
        model.Extend = dto.Extend;
    }

    private static void ApplyCarInstantParameterDto(CarInstantParameter parameter, CarInstantParameterDto dto)
    {
        parameter.ActionId = dto.ActionId;
        parameter.Key = dto.Key;
        parameter.Value = dto.Value;
        ApplyAuditFields(dto, parameter);
    }

    /// <summary>
    /// The action list is supplied by the caller after it was mapped and validated, instead of
    /// being mapped from the DTO here.
    /// </summary>
    private static void ApplyTaskInstanceProcessDto(
        TaskInstanceProcess process,
        TaskInstanceProcessDto dto,
        List<TaskInstanceAction> actions)
    {
        process.TaskInstanceId = dto.TaskInstanceId;
        process.NodeId = dto.NodeId;
        process.EdgeId = dto.EdgeId;
        process.Code = dto.Code;
        process.Name = dto.Name;
        process.Type = dto.Type;
        process.State = dto.State;
        process.StartTime = dto.StartTime;
        process.EndTime = dto.EndTime;
        ApplyAuditFields(dto, process);
        process.TaskInstanceActions = actions;
    }

    private static void ApplyTaskInstanceActionDto(
        TaskInstanceAction action,
        TaskInstanceActionDto dto,
        List<TaskInstanceParameter> parameters)
    {
        action.TaskInstanceProcessId = dto.TaskInstanceProcessId;
        action.ActionType = dto.ActionType;
        action.ActionDescription = dto.ActionDescription;
        action.BlockingType = dto.BlockingType;
        action.State = dto.State;
        action.StartTime = dto.StartTime;
        action.EndTime = dto.EndTime;
        ApplyAuditFields(dto, action);
        action.TaskInstanceParameters = parameters;
    }

    private static void ApplyTaskInstanceParameterDto(TaskInstanceParameter parameter, TaskInstanceParameterDto dto)
    {
        parameter.ActionId = dto.ActionId;
        parameter.Key = dto.Key;
        parameter.Value = dto.Value;
        ApplyAuditFields(dto, parameter);
    }

    /// <summary>
    /// Links a process to its task and resolves NodeId and EdgeId by id or code, rewriting them to
    /// the resolved ids; unresolved ones become null. Example: a NodeId holding the code of node
    /// "n7" becomes "n7". The actions are then linked and sorted, and a newer process UpdateAt is
    /// carried up to the task.
    /// </summary>
    private void AttachTaskInstanceProcessReferencesNoLock(
        TaskInstance taskInstance,
        TaskInstanceProcess process)
    {
        process.TaskInstance = taskInstance;
        process.TaskInstanceId = taskInstance.Id;
        process.Node = ResolveNodeReferenceNoLock(process.NodeId);
        process.NodeId = process.Node?.Id;
        process.Edge = ResolveEdgeReferenceNoLock(process.EdgeId);
        process.EdgeId = process.Edge?.Id;
        foreach (var action in process.TaskInstanceActions)
        {
            AttachTaskInstanceActionReferencesNoLock(process, action);
        }

        DataService.SortChildren(process.TaskInstanceActions);
        if (process.UpdateAt > taskInstance.UpdateAt)
        {
            taskInstance.Touch(process.UpdateAt);
        }
    }

    /// <summary>
    /// Links the action and its parameters, trimming their keys, and carries a newer action
    /// UpdateAt up to the process.
    /// </summary>
    private static void AttachTaskInstanceActionReferencesNoLock(
        TaskInstanceProcess process,
        TaskInstanceAction action)
    {
        action.TaskInstanceProcess = process;
        action.TaskInstanceProcessId = process.Id;
        foreach (var parameter in action.TaskInstanceParameters)
        {
            parameter.Key = parameter.Key.Trim();
            AttachTaskInstanceParameterReferencesNoLock(action, parameter);
        }

        if (action.UpdateAt > process.UpdateAt)
        {
            process.Touch(action.UpdateAt);
        }
    }

    /// <summary>
    /// Links the parameter and carries a newer parameter UpdateAt up to the action, so timestamps
    /// flow from parameter to action to process to task.
    /// </summary>
    private static void AttachTaskInstanceParameterReferencesNoLock(
        TaskInstanceAction action,
        TaskInstanceParameter parameter)
    {
        parameter.TaskInstanceAction = action;
        parameter.ActionId = action.Id;
        if (parameter.UpdateAt > action.UpdateAt)
        {
            action.Touch(parameter.UpdateAt);
        }
    }

    /// <summary>
    /// Same linking and timestamp carry for instant action parameters.
    /// </summary>
    private static void AttachCarInstantParameterReferencesNoLock(
        CarInstantAction action,
        CarInstantParameter parameter)
    {
        parameter.CarInstantAction = action;
        parameter.ActionId = action.Id;
        if (parameter.UpdateAt > action.UpdateAt)
        {
            action.Touch(parameter.UpdateAt);
        }
    }

    /// <summary>
    /// Replaces the route id arrays with the results of NormalizeRouteRefs, which resolves entries
    /// through the node and edge resolvers.
    /// </summary>
    private void NormalizeTaskInstanceRouteRefsNoLock(TaskInstance taskInstance)
    {
        taskInstance.Nodes =
            DataService.NormalizeRouteRefs(taskInstance.Nodes, ResolveNodeReferenceNoLock);
        taskInstance.Edges =
            DataService.NormalizeRouteRefs(taskInstance.Edges, ResolveEdgeReferenceNoLock);
    }

    /// <summary>
    /// Checks one parameter write against the target action's siblings. The key is trimmed, and a
    /// blank id or empty key is logged and refused. Siblings with the same id are skipped, so a
    /// parameter can keep or change its own key. Any other sibling with the same trimmed key,
    /// ignoring case, refuses the write. Example: sibling p1 "Speed" refuses p2 " speed", while p1
    /// itself may become "SPEED".
    /// </summary>
    private bool TryPrepareParameterWrite<TParameter>(
        IReadOnlyList<TParameter> parameters,
        string parameterType,
        string actionId,
        string parameterId,
        string key,
        Func<TParameter, string> idSelector,
        Func<TParameter, string> keySelector,
        out string normalizedKey)
    {
        normalizedKey = key?.Trim() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(parameterId) || normalizedKey.Length == 0)
        {
            LogParameterWriteRejected(parameterType, actionId, parameterId, key, "参数标识或键为空");
            return false;
        }

        for (var i = 0; i < parameters.Count; i++)
        {
            var parameter = parameters[i];
            if (string.Equals(idSelector(parameter), parameterId, StringComparison.Ordinal))
            {
                continue;
            }

            if (!string.Equals(keySelector(parameter)?.Trim(), normalizedKey, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            LogParameterWriteRejected(parameterType, actionId, parameterId, normalizedKey, "同一动作下参数键重复");
            return false;
        }

        return true;
    }

    private void LogParameterWriteRejected(
        string parameterType,
        string actionId,
        string parameterId,
        string key,
        string reason)
    {
        DataService.CoreService.Logger.LogWarning(
            "{ParameterType}写入被拒绝：动作[{ActionId}] 参数[{ParameterId}] 键[{Key}] 原因[{Reason}]。",
            parameterType,
            actionId,
            parameterId,
            key,
            reason);
    }

    /// <summary>
    /// Replaces the entry that IndexOf finds, or appends when none is found, so repeated upserts of
    /// one child do not add it twice.
    /// </summary>
    private static void UpsertRuntimeChildNoLock<TChild>(List<TChild> children, TChild child)
        where TChild : class
    {
        var index = children.IndexOf(child);
        if (index >= 0)
        {
            children[index] = child;
            return;
        }

        children.Add(child);
    }

    /// <summary>
    /// Adds or replaces the child, keeps the list sorted, resynchronizes the owner and reports 1.
    /// </summary>
    private int AddRuntimeChildNoLock<TOwner, TChild>(
        TOwner owner,
        List<TChild> children,
        TChild child,
        Action<TOwner> syncOwner)
        where TOwner : class
        where TChild : SyncModel
    {
        UpsertRuntimeChildNoLock(children, child);
        DataService.SortChildren(children);
        syncOwner(owner);
        return TrackNoLockWriteResultNoLock(1);
    }

    /// <summary>
    /// Removes the child and resynchronizes the owner; callers look the child up beforehand.
    /// </summary>
    private int DeleteRuntimeChildNoLock<TOwner, TChild>(
        TOwner owner,
        List<TChild> children,
        TChild child,
        Action<TOwner> syncOwner)
        where TOwner : class
        where TChild : class
    {
        children.Remove(child);
        syncOwner(owner);
        return TrackNoLockWriteResultNoLock(1);
    }

    /// <summary>
    /// Moves a child between owners. It is removed from the old list only when that list differs
    /// from the target; it is then upserted into the target, and the target is sorted. Both owners
    /// are resynchronized, or one once when they are the same. Example: a task parameter moved to
    /// an action of another task resynchronizes both tasks, and a move within the same action only
    /// replaces the entry.
    /// </summary>
    private int MoveRuntimeChildNoLock<TOwner, TChild>(
        TOwner currentOwner,
        TOwner targetOwner,
        List<TChild> currentChildren,
        List<TChild> targetChildren,
        TChild child,
        Action<TOwner> syncOwner)
        where TOwner : class
        where TChild : SyncModel
    {
        if (!ReferenceEquals(currentChildren, targetChildren))
        {
            currentChildren.Remove(child);
        }

        UpsertRuntimeChildNoLock(targetChildren, child);
        DataService.SortChildren(targetChildren);
        syncOwner(currentOwner);
        if (!ReferenceEquals(currentOwner, targetOwner))
        {
            syncOwner(targetOwner);
        }

        return TrackNoLockWriteResultNoLock(1);
    }

    /// <summary>
    /// Adds or moves an instant action parameter. The target action from dto.ActionId must exist,
    /// and the key must pass TryPrepareParameterWrite against its siblings; the trimmed key is
    /// written back into the DTO. An existing parameter is updated in place and moved to the target
    /// action; otherwise a new one is mapped and added. Each affected action is resynchronized.
    /// </summary>
    internal int CarInstantParameterAddOrUpdateNoLock(CarInstantParameterDto dto)
    {
        var exists = DataService.TryGetCarInstantParameterNoLock(dto.Id, out var currentAction, out var current) &&
            currentAction is not null &&
            current is not null;
        if (!TryGetCarInstantActionNoLock(dto.ActionId, out var targetAction) || targetAction is null)
        {
            return 0;
        }

        if (!TryPrepareParameterWrite(targetAction.CarInstantParameters, "即时动作参数", targetAction.Id, dto.Id, dto.Key, parameter => parameter.Id, parameter => parameter.Key, out var normalizedKey))
        {
            return 0;
        }
        dto.Key = normalizedKey;

        var model = exists ? current : Mapper.Map<CarInstantParameter>(dto);
        if (exists)
        {
            ApplyCarInstantParameterDto(model, dto);
        }

        AttachCarInstantParameterReferencesNoLock(targetAction, model);
        return exists
            ? MoveRuntimeChildNoLock(
                currentAction,
                targetAction,
                currentAction.CarInstantParameters,
                targetAction.CarInstantParameters,
                model,
                SyncCarInstantActionWriteNoLock)
            : AddRuntimeChildNoLock(
                targetAction,
                targetAction.CarInstantParameters,
                model,
                SyncCarInstantActionWriteNoLock);
    }

    internal int CarInstantParameterAddOrUpdate(CarInstantParameterDto dto)
    {
        return ExecuteWrite(dto, CarInstantParameterAddOrUpdateNoLock);
    }

    internal int CarInstantParameterAddOrUpdate(List<CarInstantParameterDto> dtos)
    {
        return ExecuteWrite(dtos, CarInstantParameterAddOrUpdateNoLock);
    }

    /// <summary>
    /// The parameter and its owning action come from one lookup; removing it resynchronizes that
    /// action.
    /// </summary>
    private int DeleteCarInstantParameterByIdNoLock(string keyValue)
    {
        if (!DataService.TryGetCarInstantParameterNoLock(keyValue, out var action, out var parameter) ||
            action is null ||
            parameter is null)
        {
            return 0;
        }

        return DeleteRuntimeChildNoLock(
            action,
            action.CarInstantParameters,
            parameter,
            SyncCarInstantActionWriteNoLock);
    }

    internal int CarInstantParameterDelete(string keyValue)
    {
        return ExecuteWrite(keyValue, DeleteCarInstantParameterByIdNoLock);
    }

    internal int CarInstantParameterDelete(List<string> keyValues)
    {
        return ExecuteWrite(keyValues, DeleteCarInstantParameterByIdNoLock);
    }

    /// <summary>
    /// A blank next id or code means no change is requested for that value. The result is true only
    /// when a non-blank next value differs ordinally from the current one. Example: current
    /// "t1"/"C1" with next ""/"C2" is a change, while next ""/"" never is.
    /// </summary>
    private static bool HasTaskTemplateReferenceChanged(
        string currentTaskTemplateId,
        string currentTaskTemplateCode,
        string nextTaskTemplateId,
        string nextTaskTemplateCode)
    {
        return
            (!string.IsNullOrWhiteSpace(nextTaskTemplateId) &&
             !string.Equals(nextTaskTemplateId, currentTaskTemplateId, StringComparison.Ordinal)) ||
            (!string.IsNullOrWhiteSpace(nextTaskTemplateCode) &&
             !string.Equals(nextTaskTemplateCode, currentTaskTemplateCode, StringComparison.Ordinal));
    }

    /// <summary>
    /// Builds a working copy for staged updates. ApplyTaskInstance assigns references, so lists,
    /// arrays and related objects are shared with the original. Only replacing a property on the
    /// copy keeps the original untouched.
    /// </summary>
    private static TaskInstance CopyTaskInstance(TaskInstance taskInstance)
    {
        var copy = new TaskInstance
        {
            Id = taskInstance.Id,
            Code = taskInstance.Code,
            State = taskInstance.State
        };
        ApplyTaskInstance(copy, taskInstance);
        return copy;
    }

    /// <summary>
    /// Copies every field and reference from snapshot; UpdateAt only moves forward.
    /// </summary>
    private static void ApplyTaskInstance(TaskInstance taskInstance, TaskInstance snapshot)
    {
        taskInstance.TaskTemplateId = snapshot.TaskTemplateId;
        taskInstance.TaskTemplateCode = snapshot.TaskTemplateCode;
        taskInstance.AppendId = snapshot.AppendId;
        taskInstance.CarId = snapshot.CarId;
        taskInstance.CarTypeId = snapshot.CarTypeId;
        taskInstance.Code = snapshot.Code;
        taskInstance.Name = snapshot.Name;
        taskInstance.Type = snapshot.Type;
        taskInstance.Priority = snapshot.Priority;
        taskInstance.IsBreak = snapshot.IsBreak;
        taskInstance.IsPreempt = snapshot.IsPreempt;
        taskInstance.IsLoop = snapshot.IsLoop;
        taskInstance.InterruptMode = snapshot.InterruptMode;
        taskInstance.InterruptTime = snapshot.InterruptTime;
        taskInstance.State = snapshot.State;
        taskInstance.StartTime = snapshot.StartTime;
        taskInstance.EndTime = snapshot.EndTime;
        taskInstance.Nodes = snapshot.Nodes;
        taskInstance.Edges = snapshot.Edges;
        taskInstance.Remark = snapshot.Remark;
        taskInstance.Extend = snapshot.Extend;
        taskInstance.Recovery = snapshot.Recovery;
        taskInstance.SortNumber = snapshot.SortNumber;
        taskInstance.IsEnable = snapshot.IsEnable;
        taskInstance.IsDelete = snapshot.IsDelete;
        taskInstance.CreateAt = snapshot.CreateAt;
        taskInstance.CreateBy = snapshot.CreateBy;
        if (snapshot.UpdateAt > taskInstance.UpdateAt)
        {
            taskInstance.UpdateAt = snapshot.UpdateAt;
        }
        taskInstance.UpdateBy = snapshot.UpdateBy;
        taskInstance.TaskTemplate = snapshot.TaskTemplate;
        taskInstance.Append = snapshot.Append;
        taskInstance.Car = snapshot.Car;
        taskInstance.CarType = snapshot.CarType;
        taskInstance.TaskInstanceNodes = snapshot.TaskInstanceNodes;
        taskInstance.TaskInstanceEdges = snapshot.TaskInstanceEdges;
        taskInstance.TaskInstanceProcesses = snapshot.TaskInstanceProcesses;
    }

    /// <summary>
    /// Resolves and normalizes the car and append bindings. A non-blank CarId must resolve. A
    /// non-blank AppendId must resolve unless it equals detachedAppendId and a car is bound, which
    /// lets a stored task keep an append target that no longer resolves. When the resolved append
    /// task has a car, this task takes that car, and a different own car is refused. Example: a
    /// task without CarId appending to a task on car c1 ends with CarId c1.
    /// </summary>
    private bool TryResolveTaskInstanceBindingsNoLock(
        TaskInstance taskInstance,
        string operation,
        string detachedAppendId = null)
    {
        // Assigned even for a blank CarId, so a stale Car reference is cleared.
        taskInstance.Car = FindRef<Car>(taskInstance.CarId, TryGetCarNoLock);
        if (!string.IsNullOrWhiteSpace(taskInstance.CarId))
        {
            if (taskInstance.Car is null)
            {
                LogTaskInstanceWriteRejected(operation, taskInstance, "绑定车辆不存在。");
                return false;
            }

            taskInstance.CarId = taskInstance.Car.Id;
        }

        if (!string.IsNullOrWhiteSpace(taskInstance.AppendId))
        {
            taskInstance.Append = DataService.ResolveTaskInstanceReferenceNoLock(taskInstance.AppendId, taskInstance.Append);
            if (taskInstance.Append is null)
            {
                var allowDetachedAppend = string.Equals(taskInstance.AppendId, detachedAppendId, StringComparison.Ordinal)
                    && !string.IsNullOrWhiteSpace(taskInstance.CarId);
                if (!allowDetachedAppend)
                {
                    LogTaskInstanceWriteRejected(operation, taskInstance, "追加任务引用不存在。");
                    return false;
                }
            }
            else
            {
                var appendCarId = taskInstance.Append.CarId;
                if (!string.IsNullOrWhiteSpace(appendCarId))
                {
                    var resolvedCar = FindRef<Car>(appendCarId, TryGetCarNoLock);
                    if (resolvedCar is null)
                    {
                        LogTaskInstanceWriteRejected(operation, taskInstance, "追加任务绑定车辆不存在。");
                        return false;
                    }

                    appendCarId = resolvedCar.Id;
                    if (taskInstance.Car is not null &&
                        !string.Equals(taskInstance.Car.Id, appendCarId, StringComparison.Ordinal))
                    {
                        LogTaskInstanceWriteRejected(operation, taskInstance, "追加任务绑定车辆必须与源任务一致。");
                        return false;
                    }

                    taskInstance.CarId = appendCarId;
                    taskInstance.Car = resolvedCar;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Staged update of a stored task instance. In order, it finds the task, checks the state
    /// transition, evaluates the runtime mutation flags and applies the update to a copy. It then
    /// checks the process subtree, completion and stop-state containment, resolves bindings and the
    /// template, and checks priority. Only after that does it copy back into the stored instance
    /// and resynchronize. Every rejection is logged and returns 0 with the stored task unchanged.
    /// </summary>
    private int UpdateTaskInstanceByIdNoLock(
        string keyValue,
        string operation,
        string toState,
        string nextTaskTemplateId,
        string nextTaskTemplateCode,
        Action<TaskInstance> update)
    {
        if (string.IsNullOrWhiteSpace(keyValue) ||
            !TryGetTaskInstanceNoLock(keyValue, out var taskInstance) ||
            taskInstance is null)
        {
            return 0;
        }

        var fromState = taskInstance.State;
        if (!TaskTransitionExtension.IsTaskInstanceTransitionAllowed(fromState, toState))
        {
            LogTaskInstanceWriteRejected(operation, taskInstance, "状态迁移非法。", fromState, toState);
            return 0;
        }

        // Taken from the stored state before the update, because template snapshots apply only to
        // tasks still in Created.
        var isCreateState = taskInstance.State == "Created";
        var mutation = EvaluateTaskRuntimeMutation(
            taskInstance,
            toState,
            nextTaskTemplateId,
            nextTaskTemplateCode);
        if (!mutation.IsAllowed)
        {
            LogTaskInstanceWriteRejected(operation, taskInstance, mutation.RejectReason ?? "运行期任务变更不符合契约。", fromState, toState);
            return 0;
        }

        // All checks below run on this copy, so a rejected update changes nothing stored.
        var next = CopyTaskInstance(taskInstance);
        update(next);
        // Refused when the processes cannot be replaced as given, when Completed is requested but
        // CanComplete is false, or when a stored task in a stop state would hold a process that
        // the copy's state cannot contain.
        if (!CanReplaceTaskProcesses(taskInstance.TaskInstanceProcesses, next.TaskInstanceProcesses) ||
            (next.State == "Completed" && !next.CanComplete()) ||
            (taskInstance.State.IsTaskInstanceStopState() &&
             next.TaskInstanceProcesses.Exists(process => !CanContainTaskProcess(next, process.State, process.TaskInstanceActions))))
        {
            LogTaskInstanceWriteRejected(operation, taskInstance, "子树结构、状态迁移不合法，或标识重复。");
            return 0;
        }
        // The stored AppendId is passed as the one allowed to stay unresolved.
        if (!TryResolveTaskInstanceBindingsNoLock(next, operation, taskInstance.AppendId))
        {
            return 0;
        }

        TaskTemplate taskTemplate = next.TaskTemplate;
        // An explicit template change must resolve. Otherwise a missing template is looked up from
        // the copy's id and code, and a failure is ignored.
        if (mutation.Has(TaskRuntimeMutationFlags.Template))
        {
            if (!DataService.TryResolveTaskTemplateReferenceNoLock(
                    nextTaskTemplateId,
                    nextTaskTemplateCode,
                    out taskTemplate,
                    out var templateError))
            {
                LogTaskInstanceWriteRejected(operation, taskInstance, templateError);
                return 0;
            }
        }
        else if (taskTemplate is null)
        {
            DataService.TryResolveTaskTemplateReferenceNoLock(
                next.TaskTemplateId,
                next.TaskTemplateCode,
                out taskTemplate,
                out _);
        }

        // A Created task takes the template snapshot and the template's own code.
        if (isCreateState && taskTemplate is not null)
        {
            DataService.ApplyTaskTemplateSnapshotNoLock(next, taskTemplate);
            next.TaskTemplateCode = taskTemplate.Code;
        }
        // Moving a Created task to Released requires a template.
        if (isCreateState && next.State == "Released" && taskTemplate is null)
        {
            LogTaskInstanceWriteRejected(operation, taskInstance, "任务模板不存在。", fromState, toState);
            return 0;
        }
        // NaN and infinities are refused; a null priority is allowed.
        if (next.Priority is { } priority && !double.IsFinite(priority))
        {
            LogTaskInstanceWriteRejected(operation, taskInstance, "优先级必须为有限数值。");
            return 0;
        }

        // Entering Pausing without an interrupt records a manual interrupt at the current time.
        if (next.State == "Pausing" && !next.IsInterrupted())
        {
            next.SetInterrupt("Manual", Clock.Now);
        }

        // The validated copy is written back into the stored instance. References are reattached,
        // the state finalized and the children sorted before the indexes are synced.
        ApplyTaskInstance(taskInstance, next);
        DataService.AttachTaskInstanceRuntimeReferencesNoLock(taskInstance, true);
        taskInstance.FinalizeState(Clock.Now);
        DataService.SortTaskInstanceChildrenNoLock(taskInstance);
        SyncTaskInstanceWriteNoLock(taskInstance);
        // Every mutation except a bare template switch marks the task runtime state as changed.
        if (RequiresTaskRuntimeCommit(mutation))
        {
            DataService.MarkTaskRuntimeStateChangedInWriteScopeNoLock();
        }
        LogTaskRuntimeMutation(operation, taskInstance, mutation);
        return TrackNoLockWriteResultNoLock(1);
    }

    /// <summary>
    /// Allows the write unless a template switch is requested for a task that is no longer Created.
    /// Example: a Released task with a new template id is refused with a reason, while the same
    /// request on a Created task passes.
    /// </summary>
    internal static TaskRuntimeMutationDecision EvaluateTaskRuntimeMutation(
        TaskInstance taskInstance,
        string nextState,
        string nextTaskTemplateId,
        string nextTaskTemplateCode)
    {
        var flags = ResolveTaskRuntimeMutationFlags(
            taskInstance,
            nextState,
            nextTaskTemplateId,
            nextTaskTemplateCode);
        if ((flags & TaskRuntimeMutationFlags.Template) == 0)
        {
            return new TaskRuntimeMutationDecision(flags, true);
        }

        return taskInstance.State != "Created"
            ? new TaskRuntimeMutationDecision(flags, false, "非创建态任务实例不允许切换任务模板。")
            : new TaskRuntimeMutationDecision(flags, true);
    }

    /// <summary>
    /// The Redistribute and Replan/Interrupt bits depend on the stored state, not the target. A
    /// Released task being updated therefore always gets Redistribute, even if its state stays the
    /// same.
    /// </summary>
    private static TaskRuntimeMutationFlags ResolveTaskRuntimeMutationFlags(
        TaskInstance taskInstance,
        string nextState,
        string nextTaskTemplateId,
        string nextTaskTemplateCode)
    {
        var flags = TaskRuntimeMutationFlags.None;
        if (taskInstance.State != nextState)
        {
            flags |= TaskRuntimeMutationFlags.Lifecycle;
        }

        if (HasTaskTemplateReferenceChanged(
                taskInstance.TaskTemplateId,
                taskInstance.TaskTemplateCode,
                nextTaskTemplateId,
                nextTaskTemplateCode))
        {
            flags |= TaskRuntimeMutationFlags.Template;
        }

        if (taskInstance.State is
            "Released" or
            "Distributed")
        {
            flags |= TaskRuntimeMutationFlags.Redistribute;
        }

        if (taskInstance.State.IsTaskInstanceExecuteState())
        {
            flags |= TaskRuntimeMutationFlags.Replan | TaskRuntimeMutationFlags.Interrupt;
        }

        return flags;
    }

    /// <summary>
    /// Writes a debug log only for mutations that affect distribution, planning or interruption.
    /// </summary>
    private void LogTaskRuntimeMutation(
        string operation,
        TaskInstance taskInstance,
        TaskRuntimeMutationDecision mutation)
    {
        if (!mutation.Has(TaskRuntimeMutationFlags.Replan) &&
            !mutation.Has(TaskRuntimeMutationFlags.Redistribute) &&
            !mutation.Has(TaskRuntimeMutationFlags.Interrupt))
        {
            return;
        }

        DataService.CoreService.Logger.LogDebug(
            "任务实例运行期变更已接收：操作[{Operation}] 任务[{TaskCode}] 标识[{TaskId}] 状态[{State}] 标记[{Flags}]。",
            operation,
            taskInstance.Code,
            taskInstance.Id,
            taskInstance.State,
            mutation.Flags);
    }

    /// <summary>
    /// True for any flag except Template. Example: a Created task that only switches template needs
    /// no runtime commit mark, while a state change always does.
    /// </summary>
    private static bool RequiresTaskRuntimeCommit(TaskRuntimeMutationDecision mutation)
    {
        return mutation.Has(TaskRuntimeMutationFlags.Lifecycle)
               || mutation.Has(TaskRuntimeMutationFlags.Redistribute)
               || mutation.Has(TaskRuntimeMutationFlags.Replan)
               || mutation.Has(TaskRuntimeMutationFlags.Interrupt);
    }

    /// <summary>
    /// Logs a warning with structured fields; the target state falls back to the model's state and
    /// then to an empty string.
    /// </summary>
    private void LogTaskInstanceWriteRejected(
        string operation,
        TaskInstance model,
        string reason,
        string fromState = null,
        string toState = null)
    {
        DataService.CoreService.Logger.LogWarning(
            "任务实例写入被拒绝：操作[{Operation}] 编号[{TaskCode}] 标识[{TaskId}] 原状态[{FromState}] 目标状态[{ToState}] 原因[{Reason}]。",
            operation,
            model.Code,
            model.Id,
            fromState ?? string.Empty,
            toState ?? model.State ?? string.Empty,
            reason);
    }

    /// <summary>
    /// Admission checks for a new task instance. A blank, previously deleted or already stored id
    /// is refused silently. Only Created or Released may be added, and any state other than Created
    /// needs a template that is given or resolvable by TaskTemplateId. With initialize true the
    /// template snapshot is applied. Every process must be valid as a new one, and runtime
    /// references are attached last. AddTaskInstance's second lock phase calls this again with
    /// initialize false, so the snapshot is not applied twice.
    /// </summary>
    private bool TryPrepareTaskInstanceAddNoLock(
        TaskInstance taskInstance,
        string operation,
        TaskTemplate taskTemplate = null,
        bool initialize = true)
    {
        if (string.IsNullOrWhiteSpace(taskInstance.Id) ||
            DataService.DeletedTaskIds.Contains(taskInstance.Id) ||
            DataService.TaskInstanceById.ContainsKey(taskInstance.Id))
        {
            return false;
        }

        var incomingState = taskInstance.State;
        if (incomingState is not ("Created" or "Released"))
        {
            LogTaskInstanceWriteRejected(operation, taskInstance, "仅允许入口态新增任务实例。", toState: taskInstance.State);
            return false;
        }

        if (taskTemplate is null &&
            string.IsNullOrWhiteSpace(taskInstance.TaskTemplateId) &&
            taskInstance.State != "Created")
        {
            LogTaskInstanceWriteRejected(operation, taskInstance, "缺少任务模板标识。");
            return false;
        }

        // Only TaskTemplateId is used here; a failed lookup leaves the template null.
        taskTemplate ??= DataService.TryResolveTaskTemplateReferenceNoLock(
            taskInstance.TaskTemplateId,
            out var resolvedByIdTemplate)
            ? resolvedByIdTemplate
            : null;
        if (taskTemplate is null && taskInstance.State != "Created")
        {
            LogTaskInstanceWriteRejected(operation, taskInstance, "任务模板不存在。");
            return false;
        }
        if (initialize && taskTemplate is not null)
        {
            DataService.ApplyTaskTemplateSnapshotNoLock(taskInstance, taskTemplate);
        }

        // An empty current list makes every given process count as new, so each must be in an
        // entry state and have an unused id.
        if (!CanReplaceTaskProcesses(new List<TaskInstanceProcess>(), taskInstance.TaskInstanceProcesses))
        {
            LogTaskInstanceWriteRejected(operation, taskInstance, "新增流程和动作必须为入口态，且标识不能重复。");
            return false;
        }

        DataService.AttachTaskInstanceRuntimeReferencesNoLock(taskInstance, false);
        return true;
    }

    /// <summary>
    /// Commits a new task instance under the write lock. Unless the task is already prepared, it
    /// repeats admission. It then rebinds car and append, checks priority, and checks conflicts
    /// with the given constraint resources. canCommit may still veto; committed runs after the task
    /// is added, still inside the lock. Returns 1 untracked, for ExecuteWrite to record.
    /// </summary>
    private int FinalizeTaskInstanceAddNoLock(
        TaskInstance taskInstance,
        string operation,
        IReadOnlyList<TaskConstraintResource> resources,
        Func<bool> canCommit,
        Action committed,
        bool prepared = false)
    {
        if ((!prepared &&
             !TryPrepareTaskInstanceAddNoLock(taskInstance, operation, null, false)) ||
            !TryResolveTaskInstanceBindingsNoLock(taskInstance, operation) ||
            taskInstance.Priority is { } priority && !double.IsFinite(priority))
        {
            return 0;
        }

        if (HasAddConflictNoLock(taskInstance, resources))
        {
            DataService.CoreService.Logger.LogDebug(
                "任务实例新增被拒绝（资源冲突、约束查询失败或重复标识）：操作[{Operation}] 编号[{TaskCode}] 标识[{TaskId}]。",
                operation,
                taskInstance.Code,
                taskInstance.Id);
            return 0;
        }

        if (canCommit is not null && !canCommit())
        {
            return 0;
        }

        NormalizeTaskInstanceRouteRefsNoLock(taskInstance);
        DataService.TaskInstances.Add(taskInstance);
        DataService.SortTaskInstanceChildrenNoLock(taskInstance);
        SyncTaskInstanceWriteNoLock(taskInstance);
        // Only tasks already in a distribute state mark the task runtime state as changed.
        if (taskInstance.State.IsTaskInstanceDistributeState())
        {
            DataService.MarkTaskRuntimeStateChangedInWriteScopeNoLock();
        }

        committed?.Invoke();
        return 1;
    }

    /// <summary>
    /// Runs the extension validation handlers and the priority check. The handlers must run without
    /// the core lock held, otherwise InvalidOperationException is thrown. A slot is taken with
    /// Wait(0); when none is free, the add is refused without a log entry. A handler result of null
    /// or true passes, and false refuses with the handler's reason. Example: a handler returning
    /// null with priority 3.5 passes, while priority NaN is refused with the priority reason.
    /// </summary>
    private bool TryValidateTaskInstanceAdd(TaskInstance taskInstance, string operation)
    {
        string failure = null;
        bool? allowed = null;
        if (DataService.CoreService.TaskAddValidationHandlers is not null)
        {
            if (DataService.CoreService.IsCoreLockHeld)
            {
                throw new InvalidOperationException("新增校验须在核心锁外执行。");
            }
            if (!_taskValidationSlots.Wait(0))
            {
                return false;
            }

            try
            {
                allowed = DataService.CoreService.OnTryValidateTaskInstanceAdd(taskInstance, ref failure);
            }
            finally
            {
                _taskValidationSlots.Release();
            }
        }

        bool prioritySafe = taskInstance.Priority is not { } priority || double.IsFinite(priority);
        if (allowed != false && prioritySafe)
        {
            return true;
        }

        LogTaskInstanceWriteRejected(operation, taskInstance,
            !prioritySafe ? "优先级必须为有限数值。" : (failure ?? "任务实例新增被扩展校验拒绝。"));
        return false;
    }

    /// <summary>
    /// Common tail of every task instance change, also used as the owner sync for process, action
    /// and parameter changes. It invalidates the car's execution decision, touches the task and
    /// refreshes the lookup and indexes. It then touches the runtime snapshot and queues a
    /// notification.
    /// </summary>
    private void SyncTaskInstanceWriteNoLock(TaskInstance taskInstance)
    {
        DataService.CoreService.InvalidateExecutionDecisionNoLock(taskInstance.CarId);
        taskInstance.Touch(Clock.Now);
        DataService.UpsertTaskInstanceLookupNoLock(taskInstance);
        DataService.SyncTaskInstanceIndexesNoLock(taskInstance);
        DataService.TouchTaskRuntimeSnapshotNoLock();
        QueueRuntimeCommitNotificationNoLock();
    }

    /// <summary>
    /// Adds the id to DeletedTaskIds so TryPrepareTaskInstanceAddNoLock refuses its reuse. It then
    /// removes the task from the list, the lookup and both indexes.
    /// </summary>
    private void DeleteTaskInstanceCoreNoLock(TaskInstance taskInstance)
    {
        DataService.DeletedTaskIds.Add(taskInstance.Id);
        DataService.TaskInstances.Remove(taskInstance);
        DataService.RemoveTaskInstanceLookupNoLock(taskInstance.Id);
        DataService.RemoveTaskInstanceDispatchIndexNoLock(taskInstance.Id);
        DataService.RemoveTaskInstanceExecuteIndexNoLock(taskInstance.Id);
        DataService.TouchTaskRuntimeSnapshotNoLock();
        QueueRuntimeCommitNotificationNoLock();
    }

    private int DeleteTaskInstanceByIdNoLock(string keyValue)
    {
        return DeleteIfFound<TaskInstance>(
            keyValue,
            TryGetTaskInstanceNoLock,
            DeleteTaskInstanceCoreNoLock);
    }

    /// <summary>
    /// Adds one task instance. Without validation handlers, and with constraints absent or
    /// disabled, preparation and commit run in one write lock. Otherwise the add runs in phases.
    /// Phase one prepares under the write lock and records the bound car and its execution version,
    /// and validation handlers then run outside the lock. Phase two re-prepares and records the car
    /// and version again, and constraint resources are computed outside the lock. The final write
    /// commits only if the handler sets and both recorded car versions are unchanged.
    /// </summary>
    private int AddTaskInstance(
        TaskInstance taskInstance,
        string operation,
        TaskTemplate taskTemplate = null,
        Func<bool> canCommit = null,
        Action committed = null)
    {
        var core = DataService.CoreService;
        var validation = core.TaskAddValidationHandlers;
        var constraints = core.TaskConstraintHandlers;
        if (validation is null && (constraints is null || !core.IsTaskConstraintEnabledNoLock()))
        {
            return ExecuteWrite(() => TryPrepareTaskInstanceAddNoLock(
                taskInstance,
                operation,
                taskTemplate)
                ? FinalizeTaskInstanceAddNoLock(
                    taskInstance,
                    operation,
                    Array.Empty<TaskConstraintResource>(),
                    canCommit,
                    committed,
                    true)
                : 0);
        }

        // Car and execution version from phase one and from phase two; the final commit compares
        // them by reference to detect changes made while the lock was released.
        Car constrainedCar = null;
        object constrainedVersion = null;
        Car finalConstrainedCar = null;
        object finalConstrainedVersion = null;
        if (!core.WriteLock(() =>
            {
                if (!TryPrepareTaskInstanceAddNoLock(taskInstance, operation, taskTemplate)
                    || !TryResolveTaskInstanceBindingsNoLock(taskInstance, operation))
                {
                    return false;
                }
                constrainedCar = taskInstance.Car;
                constrainedVersion = constrainedCar is null ? null : core.GetExecutionVersionNoLock(constrainedCar);
                if (validation is not null)
                {
                    // The task goes through SnapshotHelper.DetachTaskReferences before the
                    // handlers receive it.
                    SnapshotHelper.DetachTaskReferences(taskInstance);
                }
                return true;
            }))
        {
            return 0;
        }

        // 候选须在入口同一执行车身上取得完整约束；运行时版本用于识别期间变化。
        var validationCar = taskInstance.Car;
        // The task's car, car id and id are recorded so that a handler changing them is detected
        // below.
        var validationCarId = taskInstance.CarId;
        var validationTaskId = taskInstance.Id;
        if (!TryValidateTaskInstanceAdd(taskInstance, operation))
        {
            return 0;
        }
        // A handler that changed the task Id voids the add.
        if (taskInstance.Id != validationTaskId)
        {
            return 0;
        }
        // With handlers present, swapping the Car object while keeping CarId also voids the add.
        if (validation is not null &&
            taskInstance.CarId == validationCarId && !ReferenceEquals(validationCar, taskInstance.Car))
        {
            return 0;
        }

        // Phase two repeats admission without reapplying the template and rebinds, because the
        // lock was released while the handlers ran.
        if (!core.WriteLock(() =>
            {
                if (!TryPrepareTaskInstanceAddNoLock(
                        taskInstance,
                        operation,
                        null,
                        false)
                    || !TryResolveTaskInstanceBindingsNoLock(taskInstance, operation))
                {
                    return false;
                }
                finalConstrainedCar = taskInstance.Car;
                finalConstrainedVersion =
                    finalConstrainedCar is null ? null : core.GetExecutionVersionNoLock(finalConstrainedCar);
                return true;
            }))
        {
            return 0;
        }

        // Resources are computed on a detached copy made under the read lock. An exception means
        // the resource declaration is not ready, and the add returns 0 after a debug log.
        var resources = new List<TaskConstraintResource>();
        if (core.IsTaskConstraintEnabledNoLock() && constraints is not null)
        {
            try
            {
                var finalSnapshot = core.ReadLock(() =>
                {
                    var detached = SnapshotHelper.CopyTask(taskInstance);
                    SnapshotHelper.DetachTaskReferences(detached);
                    return detached;
                });
                resources = DataService.GetTaskConstraintResources(finalSnapshot);
                DataService.RefreshTaskConstraints();
            }
            catch (Exception ex)
            {
                core.Logger.LogDebug(ex,
                    "任务新增资源声明未就绪：任务[{TaskId}]。", taskInstance.Id);
                return 0;
            }
        }

        // Commits only if the handler sets are the same objects as at the start and each recorded
        // car is still current with the same execution version object; otherwise the result is 0.
        return ExecuteWrite(() =>
            ReferenceEquals(core.TaskAddValidationHandlers, validation)
            && ReferenceEquals(core.TaskConstraintHandlers, constraints)
            && ((constrainedCar is null)
                || (DataService.IsCurrentCarNoLock(constrainedCar)
                    && ReferenceEquals(constrainedVersion, core.GetExecutionVersionNoLock(constrainedCar))))
            && ((finalConstrainedCar is null)
                || (DataService.IsCurrentCarNoLock(finalConstrainedCar)
                    && ReferenceEquals(
                        finalConstrainedVersion,
                        core.GetExecutionVersionNoLock(finalConstrainedCar))))
            ? FinalizeTaskInstanceAddNoLock(
                taskInstance,
                operation,
                resources,
                canCommit,
                committed)
            : 0);
    }

    /// <summary>
    /// With constraints enabled, a conflict, or any exception from the conflict query, counts as a
    /// conflict. A task bound to a car is also checked for duplicate active tasks on that car.
    /// </summary>
    private bool HasAddConflictNoLock(
        TaskInstance model,
        IReadOnlyList<TaskConstraintResource> resources)
    {
        if (DataService.CoreService.IsTaskConstraintEnabledNoLock())
        {
            try
            {
                if (DataService.HasTaskConstraintConflictNoLock(resources, model.CarId))
                {
                    return true;
                }
            }
            catch
            {
                return true;
            }
        }

        return !string.IsNullOrWhiteSpace(model.CarId) && HasDuplicateActiveTaskInstanceNoLock(model);
    }

    /// <summary>
    /// Looks for an active task on the same car that this one duplicates. Append, Avoid, Charge and
    /// Standby are single per car. Other types are compared only when a template id resolves;
    /// otherwise no duplicate is reported.
    /// </summary>
    private bool HasDuplicateActiveTaskInstanceNoLock(TaskInstance model)
    {
        var carId = model.CarId;
        if (string.IsNullOrWhiteSpace(carId))
        {
            return false;
        }

        var taskTemplateId = model.Type switch
        {
            "Append" or "Avoid" or "Charge" or "Standby" => null,
            _ => ResolveTaskTemplateIdForDuplicateCheckNoLock(model)
        };
        var singletonTask = model.Type is
            "Append" or
            "Avoid" or
            "Charge" or
            "Standby";
        if (!singletonTask && string.IsNullOrWhiteSpace(taskTemplateId))
        {
            return false;
        }

        var taskInstances = DataService.GetTaskInstancesByCarIdNoLock(carId);
        for (var i = 0; i < taskInstances.Count; i++)
        {
            var activeTask = taskInstances[i];
            // Tasks not in an activate state are ignored, and the car id is compared again
            // ordinally.
            if (!activeTask.State.IsTaskInstanceActivateState() ||
                !string.Equals(activeTask.CarId, carId, StringComparison.Ordinal))
            {
                continue;
            }

            if (IsDuplicateActiveTaskInstance(model, activeTask, taskTemplateId))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// An Append task duplicates a task with the same AppendId. Avoid, Charge and Standby duplicate
    /// any task of the same type. Other types duplicate a task with the same template and a
    /// conflicting route. Example: a Charge for car c1 while c1 has an active Charge is a
    /// duplicate.
    /// </summary>
    private static bool IsDuplicateActiveTaskInstance(
        TaskInstance incomingTask,
        TaskInstance activeTask,
        string taskTemplateId)
    {
        return incomingTask.Type switch
        {
            "Append" => activeTask.AppendId == incomingTask.AppendId,
            "Avoid" or "Charge" or "Standby" => activeTask.Type == incomingTask.Type,
            _ => activeTask.TaskTemplateId == taskTemplateId && HasConflictingNormalTaskRoute(incomingTask, activeTask)
        };
    }

    /// <summary>
    /// If either task is not Normal, the same template is enough for a duplicate. For two Normal
    /// tasks, one without route keys is not a duplicate; otherwise nodes and edges must match in
    /// order. Example: nodes [A,B] on both with no edges is a duplicate, while [A,B] against [B,A]
    /// is not.
    /// </summary>
    private static bool HasConflictingNormalTaskRoute(TaskInstance incomingTask, TaskInstance activeTask)
    {
        if (incomingTask.Type != "Normal" ||
            activeTask.Type != "Normal")
        {
            return true;
        }

        if (!HasRouteKeys(incomingTask) ||
            !HasRouteKeys(activeTask))
        {
            return false;
        }

        return AreTaskRouteKeysEqual(incomingTask.Nodes, activeTask.Nodes) &&
               AreTaskRouteKeysEqual(incomingTask.Edges, activeTask.Edges);
    }

    private static bool HasRouteKeys(TaskInstance taskInstance)
    {
        return taskInstance.Nodes is { Length: > 0 } || taskInstance.Edges is { Length: > 0 };
    }

    /// <summary>
    /// Equal when both are the same reference, both null included, or both non-null with the same
    /// elements in order by ordinal comparison. One null and one non-null gives false.
    /// </summary>
    private static bool AreTaskRouteKeysEqual(string[] left, string[] right)
    {
        return ReferenceEquals(left, right) ||
               (left is not null && right is not null && left.AsSpan().SequenceEqual(right));
    }

    /// <summary>
    /// Prefers the attached template's Id, then resolves TaskTemplateId; null when neither gives
    /// one.
    /// </summary>
    private string ResolveTaskTemplateIdForDuplicateCheckNoLock(TaskInstance model)
    {
        var taskTemplateId = model.TaskTemplate?.Id;
        if (!string.IsNullOrWhiteSpace(taskTemplateId))
        {
            return taskTemplateId;
        }

        return DataService.TryResolveTaskTemplateReferenceNoLock(
            model.TaskTemplateId,
            out var resolvedTaskTemplate)
            ? resolvedTaskTemplate?.Id
            : null;
    }

    /// <summary>
    /// Resolves by id and code, and a resolver failure is logged with its error. A null template is
    /// accepted only for tasks in Created.
    /// </summary>
    private bool TryResolveTaskTemplateForAddNoLock(
        TaskInstance model,
        string operation,
        out TaskTemplate taskTemplate)
    {
        if (!DataService.TryResolveTaskTemplateReferenceNoLock(
                model.TaskTemplateId,
                model.TaskTemplateCode,
                out taskTemplate,
                out var error))
        {
            LogTaskInstanceWriteRejected(operation, model, error ?? "任务模板解析失败。");
            return false;
        }
        if (taskTemplate is not null || model.State == "Created")
        {
            return true;
        }

        LogTaskInstanceWriteRejected(operation, model, "缺少任务模板标识或编码。");
        return false;
    }

    /// <summary>
    /// Checks whether adding the task would conflict, using a copy taken under the read lock so the
    /// caller's model is not changed.
    /// </summary>
    internal bool TaskInstanceAny(TaskInstance model)
    {
        return TaskInstanceAnyPrepared(DataService.CoreService.ReadLock(() =>
            SnapshotHelper.CopyTask(model)));
    }

    /// <summary>
    /// Returns false when the bindings do not resolve. Constraint resources are computed outside
    /// the lock, and an exception there is reported as a conflict. The final check under the write
    /// lock also reports true when the constraint handler set changed in the meantime.
    /// </summary>
    private bool TaskInstanceAnyPrepared(TaskInstance probe)
    {
        var core = DataService.CoreService;
        var handler = core.TaskConstraintHandlers;
        if (!core.ReadLock(() => TryResolveTaskInstanceBindingsNoLock(probe, "Any")))
        {
            return false;
        }

        var resources = new List<TaskConstraintResource>();
        if (core.IsTaskConstraintEnabledNoLock() && handler is not null)
        {
            try
            {
                core.ReadLock(() => SnapshotHelper.DetachTaskReferences(probe));
                resources = DataService.GetTaskConstraintResources(probe);
                DataService.RefreshTaskConstraints();
            }
            catch
            {
                return true;
            }
        }

        return core.WriteLock(() =>
            !ReferenceEquals(handler, core.TaskConstraintHandlers)
            || HasAddConflictNoLock(probe, resources));
    }

    /// <summary>
    /// Maps the DTO and resolves its template under the read lock, returning false if resolution
    /// fails. It sets TaskTemplateId to the resolved id, or keeps the DTO value, before probing.
    /// </summary>
    internal bool TaskInstanceAny(TaskInstanceDto dto)
    {
        var model = Mapper.Map<TaskInstance>(dto);
        return DataService.CoreService.ReadLock(() =>
               {
                   if (!DataService.TryResolveTaskTemplateReferenceNoLock(
                           dto.TaskTemplateId, dto.TaskTemplateCode, out var template, out _))
                   {
                       return false;
                   }

                   model.TaskTemplateId = template?.Id ?? dto.TaskTemplateId;
                   return true;
               })
               && TaskInstanceAnyPrepared(model);
    }

    internal int TaskInstanceAdd(TaskInstance model)
    {
        return AddTaskInstance(model, "Add");
    }

    internal int TaskInstanceAdd(TaskInstance model, Func<bool> canCommit, Action committed)
    {
        return AddTaskInstance(model, "Add", canCommit: canCommit, committed: committed);
    }

    /// <summary>
    /// Inside a runtime state batch each add still commits its own scope, but while the batch has
    /// queued changes the version touch and notification are left to the batch. The result is the
    /// number of tasks added.
    /// </summary>
    internal int TaskInstanceAdd(List<TaskInstance> models)
    {
        using var _ = DataService.CoreService.BeginRuntimeStateBatch();
        var count = 0;
        foreach (var model in models)
        {
            count += TaskInstanceAdd(model);
        }

        return count;
    }

    /// <summary>
    /// The template is resolved under a read lock first and passed on, so AddTaskInstance applies
    /// its snapshot.
    /// </summary>
    internal int TaskInstanceAdd(TaskInstanceDto dto)
    {
        var model = Mapper.Map<TaskInstance>(dto);
        TaskTemplate template = null;
        return DataService.CoreService.ReadLock(()
                   => TryResolveTaskTemplateForAddNoLock(model, "AddDto", out template))
               ? AddTaskInstance(model, "AddDto", template)
               : 0;
    }

    internal int TaskInstanceAdd(List<TaskInstanceDto> dtos)
    {
        using var _ = DataService.CoreService.BeginRuntimeStateBatch();
        var count = 0;
        foreach (var dto in dtos)
        {
            count += TaskInstanceAdd(dto);
        }

        return count;
    }

    /// <summary>
    /// The template is looked up by code under a read lock; a blank or unknown code is logged and
    /// gives 0.
    /// </summary>
    internal int TaskInstanceAdd(TaskInstance model, string taskTemplateCode)
    {
        var template = DataService.CoreService.ReadLock(()
            => string.IsNullOrWhiteSpace(taskTemplateCode)
                ? null
                : DataService.TaskTemplateByCode.GetValueOrDefault(taskTemplateCode));
        return template is not null
            ? AddTaskInstance(model, "AddByTemplateCode", template)
            : RejectByTemplateCode();
        int RejectByTemplateCode()
        {
            LogTaskInstanceWriteRejected("AddByTemplateCode", model, "任务模板不存在。");
            return 0;
        }
    }

    internal int TaskInstanceAdd(TaskInstanceDto dto, string taskTemplateCode)
    {
        return TaskInstanceAdd(Mapper.Map<TaskInstance>(dto), taskTemplateCode);
    }

    /// <summary>
    /// Builds a task from loose values, with default state "Released" and type "Normal", and adds
    /// it by template code.
    /// </summary>
    internal int TaskInstanceAdd(
        string taskTemplateCode,
        string code,
        string state = "Released",
        string carTypeId = null,
        string carId = null,
        string name = null,
        string type = "Normal",
        double? priority = null,
        bool? isBreak = null,
        bool? isPreempt = null,
        string[] nodes = null,
        string[] edges = null)
    {
        return TaskInstanceAdd(new TaskInstance
        {
            Code = code,
            State = state,
            CarTypeId = carTypeId,
            CarId = carId,
            Name = name,
            Type = type,
            Priority = priority,
            IsBreak = isBreak,
            IsPreempt = isPreempt,
            Nodes = nodes,
            Edges = edges
        }, taskTemplateCode);
    }

    /// <summary>
    /// The model's state and template reference are the targets, and the whole model is applied to
    /// the working copy.
    /// </summary>
    internal int TaskInstanceUpdateNoLock(TaskInstance model)
    {
        return UpdateTaskInstanceByIdNoLock(
            model.Id,
            "Update",
            model.State,
            model.TaskTemplateId,
            model.TaskTemplateCode,
            taskInstance => ApplyTaskInstance(taskInstance, model));
    }

    internal int TaskInstanceUpdate(TaskInstance model)
    {
        return ExecuteWrite(model, TaskInstanceUpdateNoLock);
    }

    internal int TaskInstanceUpdate(List<TaskInstance> models)
    {
        return ExecuteWrite(models, TaskInstanceUpdateNoLock);
    }

    /// <summary>
    /// DTO counterpart that applies only part of the fields, through
    /// ApplyTaskInstanceDtoUpdateNoLock.
    /// </summary>
    internal int TaskInstanceUpdateNoLock(TaskInstanceDto dto)
    {
        return UpdateTaskInstanceByIdNoLock(
            dto.Id,
            "UpdateDto",
            dto.State,
            dto.TaskTemplateId,
            dto.TaskTemplateCode,
            taskInstance => ApplyTaskInstanceDtoUpdateNoLock(taskInstance, dto));
    }

    internal int TaskInstanceUpdate(TaskInstanceDto dto)
    {
        return ExecuteWrite(dto, TaskInstanceUpdateNoLock);
    }

    internal int TaskInstanceUpdate(List<TaskInstanceDto> dtos)
    {
        return ExecuteWrite(dtos, TaskInstanceUpdateNoLock);
    }

    /// <summary>
    /// Sets a task state directly, and the same state returns 0. A Created task goes through the
    /// full staged update, so the template is applied and checked. Other tasks use TransitionTo and
    /// count only a Changed result. They get a manual interrupt when moving to Pausing, and the
    /// runtime state is marked changed.
    /// </summary>
    internal int SetTaskInstanceState(string taskId, string state)
    {
        return ExecuteWrite(() =>
        {
            if (string.IsNullOrWhiteSpace(taskId) ||
                !TryGetTaskInstanceNoLock(taskId, out var existing) ||
                existing is null ||
                existing.State == state)
            {
                return 0;
            }

            if (existing.State == "Created")
            {
                return UpdateTaskInstanceByIdNoLock(
                    taskId,
                    "SetTaskInstanceState",
                    state,
                    existing.TaskTemplateId,
                    existing.TaskTemplateCode,
                    next => next.State = state);
            }

            if (existing.TransitionTo(state) != StateChange.Changed)
            {
                return 0;
            }

            if (state == "Pausing")
            {
                existing.SetInterrupt(
                    "Manual",
                    Clock.Now);
            }

            SyncTaskInstanceWriteNoLock(existing);
            DataService.MarkTaskRuntimeStateChangedInWriteScopeNoLock();
            return 1;
        });
    }

    /// <summary>
    /// Non-finite values throw before the lock is taken. Null clears the priority, and an equal
    /// value writes nothing.
    /// </summary>
    internal int SetTaskInstancePriority(string taskId, double? priority)
    {
        if (priority.HasValue && !double.IsFinite(priority.Value))
        {
            throw new ArgumentOutOfRangeException(nameof(priority));
        }
        return ExecuteWrite(() =>
        {
            if (string.IsNullOrWhiteSpace(taskId) || !TryGetTaskInstanceNoLock(taskId, out var existing) || existing is null || existing.Priority == priority)
            {
                return 0;
            }
            existing.Priority = priority;
            SyncTaskInstanceWriteNoLock(existing);
            return 1;
        });
    }

    /// <summary>
    /// Writes and resynchronizes only when the flag differs; an unknown id returns 0.
    /// </summary>
    internal int SetTaskInstanceBreak(string taskId, bool value)
    {
        return ExecuteWrite(() =>
        {
            if (string.IsNullOrWhiteSpace(taskId) || !TryGetTaskInstanceNoLock(taskId, out var existing) || existing is null || existing.IsBreak == value)
            {
                return 0;
            }
            existing.IsBreak = value;
            SyncTaskInstanceWriteNoLock(existing);
            return 1;
        });
    }

    internal int SetTaskInstancePreempt(string taskId, bool value)
    {
        return ExecuteWrite(() =>
        {
            if (string.IsNullOrWhiteSpace(taskId) || !TryGetTaskInstanceNoLock(taskId, out var existing) || existing is null || existing.IsPreempt == value)
            {
                return 0;
            }
            existing.IsPreempt = value;
            SyncTaskInstanceWriteNoLock(existing);
            return 1;
        });
    }

    /// <summary>
    /// Existence is checked under a read lock, and the chosen write then takes the lock again
    /// separately.
    /// </summary>
    internal int TaskInstanceAddOrUpdate(TaskInstance model)
    {
        return DataService.CoreService.ReadLock(()
            => DataService.TaskInstanceById.ContainsKey(model.Id))
            ? TaskInstanceUpdate(model)
            : TaskInstanceAdd(model);
    }

    internal int TaskInstanceAddOrUpdate(TaskInstanceDto dto)
    {
        return DataService.CoreService.ReadLock(()
            => DataService.TaskInstanceById.ContainsKey(dto.Id))
            ? TaskInstanceUpdate(dto)
            : TaskInstanceAdd(dto);
    }

    /// <summary>
    /// Runs inside one runtime state batch; the result adds up the counts of all adds and updates.
    /// </summary>
    internal int TaskInstanceAddOrUpdate(List<TaskInstance> models)
    {
        using var _ = DataService.CoreService.BeginRuntimeStateBatch();
        var count = 0;
        foreach (var model in models)
        {
            count += TaskInstanceAddOrUpdate(model);
        }

        return count;
    }

    internal int TaskInstanceAddOrUpdate(List<TaskInstanceDto> dtos)
    {
        using var _ = DataService.CoreService.BeginRuntimeStateBatch();
        var count = 0;
        foreach (var dto in dtos)
        {
            count += TaskInstanceAddOrUpdate(dto);
        }

        return count;
    }

    internal int TaskInstanceDelete(string keyValue)
    {
        return ExecuteWrite(keyValue, DeleteTaskInstanceByIdNoLock);
    }

    internal int TaskInstanceDelete(List<string> keyValues)
    {
        return ExecuteWrite(keyValues, DeleteTaskInstanceByIdNoLock);
    }

    private void LogTaskInstanceProcessRejected(
        string operation,
        string code,
        string id,
        string state,
        string reason,
        string fromState = null)
    {
        DataService.CoreService.Logger.LogWarning(
            "任务流程{Operation}被拒绝：流程[{ProcessCode}] 标识[{ProcessId}] 原状态[{FromState}] 目标状态[{ToState}] 原因[{Reason}]。",
            operation,
            code,
            id,
            fromState,
            state,
            reason);
    }

    private void LogTaskInstanceActionRejected(
        string operation,
        string actionType,
        string id,
        string state,
        string reason,
        string fromState = null)
    {
        DataService.CoreService.Logger.LogWarning(
            "任务动作{Operation}被拒绝：动作[{ActionType}] 标识[{ActionId}] 原状态[{FromState}] 目标状态[{ToState}] 原因[{Reason}]。",
            operation,
            actionType,
            id,
            fromState,
            state,
            reason);
    }

    /// <summary>
    /// Checks whether the next process list may replace the current one; the same list instance
    /// passes unchecked. Each next process needs a non-blank id unique in the list. A new process
    /// must not exist in any stored task and must be Released or Distributed. A kept process must
    /// follow an allowed transition and, if stopped, stay deletable. Action and parameter ids are
    /// collected across all processes, so they must be unique across the whole tree. Processes left
    /// out must be deletable. Example: current [p1 Running] with next [] is refused.
    /// </summary>
    private bool CanReplaceTaskProcesses(
        List<TaskInstanceProcess> current,
        List<TaskInstanceProcess> next)
    {
        if (next is null)
        {
            return false;
        }

        if (ReferenceEquals(current, next))
        {
            return true;
        }

        var currentById = current.ToDictionary(process => process.Id, StringComparer.Ordinal);
        var targetIds = new HashSet<string>(StringComparer.Ordinal);
        var nextActionIds = new HashSet<string>(StringComparer.Ordinal);
        var nextParameterIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var process in next)
        {
            if (process is null || string.IsNullOrWhiteSpace(process.Id) || !targetIds.Add(process.Id))
            {
                return false;
            }

            var existing = currentById.Remove(process.Id, out var currentProcess);
            if (!existing &&
                DataService.TryGetTaskInstanceProcessNoLock(process.Id, out _, out _))
            {
                return false;
            }

            if ((!existing && process.State is not "Released"
                    and not "Distributed") ||
                (existing &&
                 !TaskTransitionExtension.IsTaskInstanceProcessTransitionAllowed(
                     currentProcess.State,
                     process.State)))
            {
                return false;
            }

            if (!CanReplaceTaskActions(
                    currentProcess?.TaskInstanceActions ?? [],
                    process.TaskInstanceActions,
                    nextActionIds,
                    nextParameterIds))
            {
                return false;
            }

            if ((currentProcess is not null &&
                 currentProcess.State.IsTaskInstanceProcessStopState() &&
                 !CanDeleteTaskProcess(process)) ||
                (process.State == "Completed" &&
                 !process.CanComplete()))
            {
                return false;
            }
        }

        return currentById.Values.All(CanDeleteTaskProcess);
    }

    /// <summary>
    /// A process can be dropped only when it and every action in it are in stop states.
    /// </summary>
    private static bool CanDeleteTaskProcess(TaskInstanceProcess process)
    {
        return process.State.IsTaskInstanceProcessStopState() &&
               process.TaskInstanceActions.All(action => action.State.IsTaskInstanceActionStopState());
    }

    /// <summary>
    /// Any process fits a task that is not stopped. A Completed task allows only Completed or
    /// Canceled processes whose actions are all Completed or Canceled. Other stopped tasks need a
    /// stopped process with stopped actions. Example: a Completed task with a Canceled process
    /// holding a Running action is refused.
    /// </summary>
    private static bool CanContainTaskProcess(
        TaskInstance task,
        string state,
        List<TaskInstanceAction> actions)
    {
        if (!task.State.IsTaskInstanceStopState())
        {
            return true;
        }

        if (task.State is "Completed")
        {
            return state switch
            {
                "Completed" or "Canceled" =>
                    actions.All(action => action.State is "Completed" or "Canceled"),
                _ => false
            };
        }

        return state.IsTaskInstanceProcessStopState()
               && actions.All(action => action.State.IsTaskInstanceActionStopState());
    }

    /// <summary>
    /// Under a Completed task or process, only Completed or Canceled actions fit. Otherwise any
    /// state fits while neither the task nor the process is stopped, and only stop states fit once
    /// one of them is.
    /// </summary>
    private static bool CanContainTaskAction(
        TaskInstance task,
        TaskInstanceProcess process,
        string state)
    {
        if (task.State is "Completed" ||
            process.State is "Completed")
        {
            return state is "Completed" or "Canceled";
        }

        return (!task.State.IsTaskInstanceStopState() && !process.State.IsTaskInstanceProcessStopState()) ||
               state.IsTaskInstanceActionStopState();
    }

    /// <summary>
    /// Same checks as for processes, one level down. The shortcut for the same list applies only
    /// when no shared id set is passed, so within CanReplaceTaskProcesses even unchanged action
    /// lists have their ids collected. New action ids must not exist anywhere in the store, and new
    /// actions must be in an entry state. Kept actions must follow allowed transitions, and omitted
    /// ones must be stopped.
    /// </summary>
    private bool CanReplaceTaskActions(
        List<TaskInstanceAction> current,
        List<TaskInstanceAction> next,
        HashSet<string> ids = null,
        HashSet<string> parameterIds = null)
    {
        if (next is null)
        {
            return false;
        }

        if (ReferenceEquals(current, next) && ids is null)
        {
            return true;
        }

        var currentById = current.ToDictionary(action => action.Id, StringComparer.Ordinal);
        ids ??= new HashSet<string>(StringComparer.Ordinal);
        parameterIds ??= new HashSet<string>(StringComparer.Ordinal);
        foreach (var action in next)
        {
            if (action is null || string.IsNullOrWhiteSpace(action.Id) || !ids.Add(action.Id) ||
                !CanWriteTaskParameters(action.Id, action.TaskInstanceParameters, parameterIds))
            {
                return false;
            }

            var existing = currentById.Remove(action.Id, out var currentAction);
            if (!existing &&
                DataService.TryGetTaskInstanceActionNoLock(action.Id, out _, out _, out _))
            {
                return false;
            }

            if ((!existing && action.State is not "Released"
                    and not "Distributed") ||
                (existing &&
                 !TaskTransitionExtension.IsTaskInstanceActionTransitionAllowed(
                     currentAction.State,
                     action.State)))
            {
                return false;
            }
        }

        return currentById.Values.All(action => action.State.IsTaskInstanceActionStopState());
    }

    /// <summary>
    /// A null list is refused. Keys must be unique per action after trimming, ignoring case. Ids go
    /// into the shared set when one is passed, so they stay unique across the tree.
    /// </summary>
    private bool CanWriteTaskParameters(
        string actionId,
        List<TaskInstanceParameter> parameters,
        HashSet<string> ids = null)
    {
        if (parameters is null)
        {
            return false;
        }

        ids ??= new HashSet<string>(StringComparer.Ordinal);
        var seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var parameter in parameters)
        {
            // 参数存在双主关联，逐项校验唯一并保留现有归属以约束跨动作移动。
            if (parameter is null || string.IsNullOrWhiteSpace(parameter.Id) || !ids.Add(parameter.Id) ||
                string.IsNullOrWhiteSpace(parameter.Key) || !seenKeys.Add(parameter.Key.Trim()) ||
                (DataService.TryGetTaskInstanceParameterNoLock(parameter.Id, out _, out var ownerAction, out _) &&
                 ownerAction.Id != actionId))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Adds or updates a task process. An existing process must follow an allowed transition, and
    /// the target task must exist. Its actions, from the DTO or the current list, must pass the
    /// replacement, containment, stopped-process and Completed rules; the process is then updated,
    /// reattached and moved. A new process needs an existing parent task, an entry state, and new
    /// actions with unused ids.
    /// </summary>
    internal int TaskInstanceProcessAddOrUpdateNoLock(TaskInstanceProcessDto dto)
    {
        if (DataService.TryGetTaskInstanceProcessNoLock(dto.Id, out var currentTask, out var current)
            && currentTask is not null
            && current is not null)
        {
            if (!((TaskTransitionExtension.IsTaskInstanceProcessTransitionAllowed(current.State, dto.State))))
            {
                LogTaskInstanceProcessRejected("写入", current.Code, current.Id, dto.State, "状态迁移非法", current.State);
                return 0;
            }

            if (!TryGetTaskInstanceNoLock(dto.TaskInstanceId, out var targetTask) || targetTask is null)
            {
                return 0;
            }

            // A null action list in the DTO keeps the current actions.
            var targetActions = dto.TaskInstanceActions is null
                ? current.TaskInstanceActions
                : Mapper.Map<List<TaskInstanceAction>>(dto.TaskInstanceActions);
            if (!CanReplaceTaskActions(
                    current.TaskInstanceActions,
                    targetActions)
                || !CanContainTaskProcess(targetTask, dto.State, targetActions)
                || current.State.IsTaskInstanceProcessStopState() && targetActions.Exists(action => !action.State.IsTaskInstanceActionStopState())
                || (dto.State == "Completed" &&
                    targetActions.Exists(action =>
                        action.State is not "Completed" and not "Canceled")))
            {
                LogTaskInstanceProcessRejected("写入", current.Code, current.Id, dto.State, "动作的新增、删除、状态迁移不合法，或标识重复。");
                return 0;
            }

            ApplyTaskInstanceProcessDto(current, dto, targetActions);
            AttachTaskInstanceProcessReferencesNoLock(targetTask, current);
            current.FinalizeState(Clock.Now);
            return MoveRuntimeChildNoLock(
                currentTask,
                targetTask,
                currentTask.TaskInstanceProcesses,
                targetTask.TaskInstanceProcesses,
                current,
                SyncTaskInstanceWriteNoLock);
        }

        if (!TryGetTaskInstanceNoLock(dto.TaskInstanceId, out var parentTask) || parentTask is null)
        {
            return 0;
        }

        if (dto.State is not ("Released" or "Distributed"))
        {
            LogTaskInstanceProcessRejected("写入", dto.Code, dto.Id, dto.State, "仅允许入口态新增");
            return 0;
        }

        var model = Mapper.Map<TaskInstanceProcess>(dto);
        if (!CanContainTaskProcess(parentTask, model.State, model.TaskInstanceActions) ||
            !CanReplaceTaskActions([], model.TaskInstanceActions))
        {
            LogTaskInstanceProcessRejected("写入", dto.Code, dto.Id, dto.State, "新增动作必须为入口态，且标识不能重复。");
            return 0;
        }
        AttachTaskInstanceProcessReferencesNoLock(parentTask, model);
        return AddRuntimeChildNoLock(
            parentTask,
            parentTask.TaskInstanceProcesses,
            model,
            SyncTaskInstanceWriteNoLock);
    }

    internal int TaskInstanceProcessAddOrUpdate(TaskInstanceProcessDto dto)
    {
        return ExecuteWrite(dto, TaskInstanceProcessAddOrUpdateNoLock);
    }

    internal int TaskInstanceProcessAddOrUpdate(List<TaskInstanceProcessDto> dtos)
    {
        return ExecuteWrite(dtos, TaskInstanceProcessAddOrUpdateNoLock);
    }

    /// <summary>
    /// The containment check compares the target state against the owning task before TransitionTo
    /// is tried. Only a Changed result counts, and the owning task is then resynchronized.
    /// </summary>
    internal int SetTaskInstanceProcessState(string processId, string state)
    {
        return ExecuteWrite(() =>
        {
            if (string.IsNullOrWhiteSpace(processId) ||
                !DataService.TryGetTaskInstanceProcessNoLock(processId, out var task, out var process) ||
                task is null ||
                process is null ||
                !CanContainTaskProcess(task, state, process.TaskInstanceActions) ||
                process.TransitionTo(state) != StateChange.Changed)
            {
                return 0;
            }

            SyncTaskInstanceWriteNoLock(task);
            return 1;
        });
    }

    /// <summary>
    /// Only a process that is stopped, with all its actions stopped, may be deleted; otherwise the
    /// refusal is logged.
    /// </summary>
    private int DeleteTaskInstanceProcessByIdNoLock(string keyValue)
    {
        if (!DataService.TryGetTaskInstanceProcessNoLock(keyValue, out var task, out var process) ||
            task is null ||
            process is null)
        {
            return 0;
        }

        if (!CanDeleteTaskProcess(process))
        {
            LogTaskInstanceProcessRejected("删除", process.Code, process.Id, process.State, "流程及其动作均须为终态");
            return 0;
        }

        return DeleteRuntimeChildNoLock(task, task.TaskInstanceProcesses, process, SyncTaskInstanceWriteNoLock);
    }

    internal int TaskInstanceProcessDelete(string keyValue)
    {
        return ExecuteWrite(keyValue, DeleteTaskInstanceProcessByIdNoLock);
    }

    internal int TaskInstanceProcessDelete(List<string> keyValues)
    {
        return ExecuteWrite(keyValues, DeleteTaskInstanceProcessByIdNoLock);
    }

    /// <summary>
    /// Adds or updates a task action. An existing action must follow an allowed transition into a
    /// target process that exists, fit that process and task, and have valid parameters; it is then
    /// updated, reattached and moved. A new action needs an existing parent process, an entry state
    /// and valid parameters.
    /// </summary>
    internal int TaskInstanceActionAddOrUpdateNoLock(TaskInstanceActionDto dto)
    {
        if (DataService.TryGetTaskInstanceActionNoLock(dto.Id, out var currentTask, out var currentProcess, out var current)
            && currentTask is not null
            && currentProcess is not null
            && current is not null)
        {
            if (!((TaskTransitionExtension.IsTaskInstanceActionTransitionAllowed(current.State, dto.State))))
            {
                LogTaskInstanceActionRejected("写入", current.ActionType, current.Id, dto.State, "状态迁移非法", current.State);
                return 0;
            }

            if (!DataService.TryGetTaskInstanceProcessNoLock(dto.TaskInstanceProcessId, out var targetTask, out var targetProcess)
                || targetTask is null
                || targetProcess is null)
            {
                return 0;
            }

            // A null parameter list in the DTO keeps the current parameters.
            var targetParameters = dto.TaskInstanceParameters is null
                ? current.TaskInstanceParameters
                : Mapper.Map<List<TaskInstanceParameter>>(dto.TaskInstanceParameters);
            if (!CanContainTaskAction(targetTask, targetProcess, dto.State) ||
                !CanWriteTaskParameters(current.Id, targetParameters))
            {
                return 0;
            }

            ApplyTaskInstanceActionDto(current, dto, targetParameters);
            AttachTaskInstanceActionReferencesNoLock(targetProcess, current);
            current.FinalizeState(Clock.Now);
            return MoveRuntimeChildNoLock(
                currentTask,
                targetTask,
                currentProcess.TaskInstanceActions,
                targetProcess.TaskInstanceActions,
                current,
                SyncTaskInstanceWriteNoLock);
        }

        if (!DataService.TryGetTaskInstanceProcessNoLock(dto.TaskInstanceProcessId, out var parentTask, out var parentProcess)
            || parentTask is null
            || parentProcess is null)
        {
            return 0;
        }

        if (dto.State is not ("Released" or "Distributed"))
        {
            LogTaskInstanceActionRejected("写入", dto.ActionType, dto.Id, dto.State, "仅允许入口态新增");
            return 0;
        }

        var model = Mapper.Map<TaskInstanceAction>(dto);
        if (!CanContainTaskAction(parentTask, parentProcess, model.State) ||
            !CanWriteTaskParameters(model.Id, model.TaskInstanceParameters))
        {
            return 0;
        }
        AttachTaskInstanceActionReferencesNoLock(parentProcess, model);
        return AddRuntimeChildNoLock(
            parentTask,
            parentProcess.TaskInstanceActions,
            model,
            SyncTaskInstanceWriteNoLock);
    }

    internal int TaskInstanceActionAddOrUpdate(TaskInstanceActionDto dto)
    {
        return ExecuteWrite(dto, TaskInstanceActionAddOrUpdateNoLock);
    }

    internal int TaskInstanceActionAddOrUpdate(List<TaskInstanceActionDto> dtos)
    {
        return ExecuteWrite(dtos, TaskInstanceActionAddOrUpdateNoLock);
    }

    /// <summary>
    /// The containment check against task and process runs before TransitionTo. Only a Changed
    /// result counts and resynchronizes the task.
    /// </summary>
    internal int SetTaskInstanceActionState(string actionId, string state)
    {
        return ExecuteWrite(() =>
        {
            if (string.IsNullOrWhiteSpace(actionId) ||
                !DataService.TryGetTaskInstanceActionNoLock(actionId, out var task, out var process, out var action) ||
                task is null ||
                process is null ||
                action is null ||
                !CanContainTaskAction(task, process, state) ||
                action.TransitionTo(state) != StateChange.Changed)
            {
                return 0;
            }

            SyncTaskInstanceWriteNoLock(task);
            return 1;
        });
    }

    private int DeleteTaskInstanceActionByIdNoLock(string keyValue)
    {
        if (!DataService.TryGetTaskInstanceActionNoLock(keyValue, out var task, out var process, out var action) ||
            task is null ||
            process is null ||
            action is null)
        {
            return 0;
        }

        // 动作删除必须先有终态，运行中聚合的局部移除将失去可审计终点。
        if (action.State is not ("Completed" or "Canceled" or "Faulted"))
        {
            LogTaskInstanceActionRejected("删除", action.ActionType, action.Id, action.State, "仅允许终态删除");
            return 0;
        }

        return DeleteRuntimeChildNoLock(
            task,
            process.TaskInstanceActions,
            action,
            SyncTaskInstanceWriteNoLock);
    }

    internal int TaskInstanceActionDelete(string keyValue)
    {
        return ExecuteWrite(keyValue, DeleteTaskInstanceActionByIdNoLock);
    }

    internal int TaskInstanceActionDelete(List<string> keyValues)
    {
        return ExecuteWrite(keyValues, DeleteTaskInstanceActionByIdNoLock);
    }

    /// <summary>
    /// Adds or moves a task action parameter, as in the instant action parameter path. The target
    /// action must exist, the key must be unique among its siblings, and the trimmed key is written
    /// back into the DTO. The parameter is then either updated in place and moved, or mapped and
    /// added.
    /// </summary>
    internal int TaskInstanceParameterAddOrUpdateNoLock(TaskInstanceParameterDto dto)
    {
        var exists = DataService.TryGetTaskInstanceParameterNoLock(
            dto.Id,
            out var currentTask,
            out var currentAction,
            out var current)
            && currentTask is not null
            && currentAction is not null
            && current is not null;
        if (!DataService.TryGetTaskInstanceActionNoLock(
                dto.ActionId,
                out var targetTask,
                out _,
                out var targetAction)
            || targetTask is null
            || targetAction is null)
        {
            return 0;
        }
        if (!TryPrepareParameterWrite(
                targetAction.TaskInstanceParameters,
                "任务动作参数",
                targetAction.Id,
                dto.Id,
                dto.Key,
                parameter => parameter.Id,
                parameter => parameter.Key,
                out var normalizedKey))
        {
            return 0;
        }
        dto.Key = normalizedKey;

        var model = exists ? current : Mapper.Map<TaskInstanceParameter>(dto);
        if (exists)
        {
            ApplyTaskInstanceParameterDto(model, dto);
        }

        AttachTaskInstanceParameterReferencesNoLock(targetAction, model);
        return exists
            ? MoveRuntimeChildNoLock(
                currentTask,
                targetTask,
                currentAction.TaskInstanceParameters,
                targetAction.TaskInstanceParameters,
                model,
                SyncTaskInstanceWriteNoLock)
            : AddRuntimeChildNoLock(
                targetTask,
                targetAction.TaskInstanceParameters,
                model,
                SyncTaskInstanceWriteNoLock);
    }

    internal int TaskInstanceParameterAddOrUpdate(TaskInstanceParameterDto dto)
    {
        return ExecuteWrite(dto, TaskInstanceParameterAddOrUpdateNoLock);
    }

    internal int TaskInstanceParameterAddOrUpdate(List<TaskInstanceParameterDto> dtos)
    {
        return ExecuteWrite(dtos, TaskInstanceParameterAddOrUpdateNoLock);
    }

    /// <summary>
    /// Parameters are deleted without a state check; the owning task is resynchronized.
    /// </summary>
    private int DeleteTaskInstanceParameterByIdNoLock(string keyValue)
    {
        if (!DataService.TryGetTaskInstanceParameterNoLock(
                keyValue,
                out var task,
                out var action,
                out var parameter) ||
            task is null ||
            action is null ||
            parameter is null)
        {
            return 0;
        }

        return DeleteRuntimeChildNoLock(
            task,
            action.TaskInstanceParameters,
            parameter,
            SyncTaskInstanceWriteNoLock);
    }

    internal int TaskInstanceParameterDelete(string keyValue)
    {
        return ExecuteWrite(keyValue, DeleteTaskInstanceParameterByIdNoLock);
    }

    internal int TaskInstanceParameterDelete(List<string> keyValues)
    {
        return ExecuteWrite(keyValues, DeleteTaskInstanceParameterByIdNoLock);
    }

    /// <summary>
    /// Partial update from a DTO. Code, state, name, times, recovery and audit fields are always
    /// taken. Template, append, car, car type and type are taken only when non-blank, so the DTO
    /// cannot clear them. Nullable flags, priority, interrupt and route arrays keep their current
    /// value when null, and processes are replaced only when the DTO carries a list. Example: CarId
    /// "" and Priority null leave the car and priority as they were.
    /// </summary>
    private static void ApplyTaskInstanceDtoUpdateNoLock(
        TaskInstance taskInstance,
        TaskInstanceDto dto)
    {
        taskInstance.Code = dto.Code;
        taskInstance.State = dto.State;
        taskInstance.Name = dto.Name;
        taskInstance.StartTime = dto.StartTime;
        taskInstance.EndTime = dto.EndTime;
        taskInstance.Recovery = dto.Recovery;
        ApplyAuditFields(dto, taskInstance);

        if (!string.IsNullOrWhiteSpace(dto.TaskTemplateId))
        {
            taskInstance.TaskTemplateId = dto.TaskTemplateId;
        }

        if (!string.IsNullOrWhiteSpace(dto.TaskTemplateCode))
        {
            taskInstance.TaskTemplateCode = dto.TaskTemplateCode;
        }

        if (!string.IsNullOrWhiteSpace(dto.AppendId))
        {
            taskInstance.AppendId = dto.AppendId;
        }

        if (!string.IsNullOrWhiteSpace(dto.CarId))
        {
            taskInstance.CarId = dto.CarId;
        }

        if (!string.IsNullOrWhiteSpace(dto.CarTypeId))
        {
            taskInstance.CarTypeId = dto.CarTypeId;
        }

        if (!string.IsNullOrWhiteSpace(dto.Type))
        {
            taskInstance.Type = dto.Type;
        }

        taskInstance.InterruptMode = dto.InterruptMode ?? taskInstance.InterruptMode;
        taskInstance.InterruptTime = dto.InterruptTime ?? taskInstance.InterruptTime;
        taskInstance.Priority = dto.Priority ?? taskInstance.Priority;
        taskInstance.IsBreak = dto.IsBreak ?? taskInstance.IsBreak;
        taskInstance.IsPreempt = dto.IsPreempt ?? taskInstance.IsPreempt;
        taskInstance.IsLoop = dto.IsLoop ?? taskInstance.IsLoop;
        taskInstance.Nodes = dto.Nodes ?? taskInstance.Nodes;
        taskInstance.Edges = dto.Edges ?? taskInstance.Edges;

        if (dto.TaskInstanceProcesses is not null)
        {
            taskInstance.TaskInstanceProcesses = Mapper.Map<List<TaskInstanceProcess>>(dto.TaskInstanceProcesses);
        }
    }

    /// <summary>
    /// Disposable returned by BeginWriteScopeNoLock; disposing it ends the scope under the write
    /// lock.
    /// </summary>
    private sealed class WriteScope : IDisposable
    {
        private DataAccessService _owner;

        public WriteScope(DataAccessService dataAccessService)
        {
            _owner = dataAccessService;
        }

        public void Dispose()
        {
            // Interlocked.Exchange clears the owner on the first dispose, so a second dispose does
            // nothing and the depth is decremented only once.
            var owner = Interlocked.Exchange(ref _owner, null);
            if (owner is null)
            {
                return;
            }

            owner.DataService.CoreService.WriteLock(owner.EndWriteScopeNoLock);
        }
    }

    /// <summary>
    /// Matches the TryGetValue shape, so lookup and resolver methods can be passed to FindRef and
    /// DeleteIfFound.
    /// </summary>
    private delegate bool TryGetModel<TModel>(string keyValue, out TModel model)
        where TModel : class;

    /// <summary>
    /// Result of EvaluateTaskRuntimeMutation: the computed flags, whether the write may proceed,
    /// and a reason when it may not.
    /// </summary>
    internal readonly record struct TaskRuntimeMutationDecision(
        TaskRuntimeMutationFlags Flags,
        bool IsAllowed,
        string RejectReason = null)
    {
        internal bool Has(TaskRuntimeMutationFlags flag) => (Flags & flag) != 0;
    }
}
