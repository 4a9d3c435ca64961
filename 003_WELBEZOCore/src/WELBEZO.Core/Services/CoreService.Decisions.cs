/*
 * Lets scheduling code consult decision handlers while it changes core state, without running
 * those handlers inside the write lock. When decisions are active and the caller does not already
 * hold the lock, ExecuteCarWrite runs the mutation in passes: the first decision call met inside
 * the lock is recorded as pending in the car's ExecutionDecisions and answered false, the handler
 * is then evaluated outside the lock, and the mutation reruns and replays the recorded answer.
 * Before each replay the car's execution state, the indexed entity instance and its captured state
 * are checked again, and any change or invalidation ends the write with false. Small lookup and
 * matching helpers for read paths sit alongside.
 */
using WELBEZO.Core.Helpers;
using WELBEZO.Core.Locks;
using WELBEZO.Core.Services.Cars;
using WELBEZO.Core.Services.Data;
using WELBEZO.Core.Utility;
using WELBEZO.Data.Models.Base;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Flow;
using WELBEZO.Data.Models.Instant;
using Common.Service.Models;
using Common.Service.Utility;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace WELBEZO.Core.Services;

/// <summary>
/// 调度引擎的高频读写入口。
/// 读接口面向切换、扫描和执行热点，避免把核心内部结构直接暴露成公共 API。
/// </summary>
public partial class CoreService : ICoreService, IAsyncDisposable
{
    /// <summary> 按 Id、编码或序列号查询实体。 </summary>
    private TModel? FindByKey<TModel>(
        string key,
        Func<DataReadSnapshot, IReadOnlyDictionary<string, TModel>> byId,
        Func<DataReadSnapshot, IReadOnlyDictionary<string, TModel>> byCode,
        Func<DataReadSnapshot, IReadOnlyDictionary<string, TModel>>? bySerial = null) where TModel : class
    {
        // A blank or whitespace key returns null without taking the read lock.
        if (string.IsNullOrWhiteSpace(key))
            return null;
        // The lambda is static and gets everything through the state tuple, so it captures
        // nothing.
        return ReadLock((this, key, byId, byCode, bySerial), static state =>
        {
            var snapshot = state.Item1.Snapshot;
            // Lookup order is Id, then code, then serial (only when bySerial is given); the first
            // non-null hit wins, so a key that is one entity's Id and another's code resolves to
            // the Id match.
            return state.Item3(snapshot).GetValueOrDefault(state.Item2)
                ?? state.Item4(snapshot).GetValueOrDefault(state.Item2)
                ?? state.Item5?.Invoke(snapshot).GetValueOrDefault(state.Item2);
        });
    }

    /// <summary> 节点编码命中当前高频节点集合。 </summary>
    private static bool IsNodeCodeMatch(Node? node, HashSet<string> nodeCodeSet)
        => node?.Code != null && nodeCodeSet.Contains(node.Code);

    /// <summary> 车辆当前状态或下一状态命中目标状态。 </summary>
    private static bool MatchCarState(Car car, string carState)
        => car.CurrState == carState || car.NextState == carState;

    /// <summary> 按序号顺序构造文本比较节点集合；空节点编码不会产生命中。 </summary>
    private static HashSet<string> CreateNodeCodeSet(string[] nodeCodes)
    {
        // Ordinal, so matching is case-sensitive; blank codes are skipped, so a node whose code is
        // whitespace never matches.
        var set = new HashSet<string>(nodeCodes.Length, StringComparer.Ordinal);
        for (var i = 0; i < nodeCodes.Length; i++)
        {
            var nodeCode = nodeCodes[i];
            if (!string.IsNullOrWhiteSpace(nodeCode))
                set.Add(nodeCode);
        }
        return set;
    }

    /// <summary> 派发带当前车辆和变更前快照的调度事件。 </summary>
    private void NotifyCarEvent<THandler>(
        THandler? handler,
        string eventName,
        Car currCar,
        CarEventState? prevCar,
        Action<THandler, Car, CarEventState?> invoker)
        where THandler : Delegate
        => EventInvoker.Invoke(Logger, handler, currCar, prevCar, eventName, invoker, this);

    /// <summary> 当前线程是否持有 Core 写锁。 </summary>
    public bool IsCoreLockHeld => _lockManager.IsHeldByCurrentThread;

    /// <summary>
    /// Produces a comparable value of the fields a replayed decision depends on; Node and Edge
    /// become value tuples, so Equals compares them field by field. Task types pass the earlier
    /// capture only when it has the matching type, else default. Any other type throws
    /// ArgumentException.
    /// </summary>
    private static object CaptureDecisionState(SyncModel entity, object? previous = null)
        => entity switch
        {
            TaskInstance task => TaskInstanceHelper.Capture(task, previous is TaskInstanceHelper.TaskState taskState ? taskState : default),
            TaskInstanceProcess process => TaskInstanceHelper.Capture(process, previous is TaskInstanceHelper.ProcessState processState ? processState : default),
            TaskInstanceAction action => TaskInstanceHelper.Capture(action, previous is TaskInstanceHelper.ActionState actionState ? actionState : default),
            CarInstantAction action => TaskInstanceHelper.Capture(action, previous is TaskInstanceHelper.ActionState instantState ? instantState : default),
            Node node => (node.Id, node.IsEnable, node.IsLock, node.IsOccupy, node.OccupyCarId),
            Edge edge => (edge.Id, edge.IsEnable, edge.IsLock, edge.IsOccupy, edge.OccupyCarId, edge.Length, edge.StartNodeId, edge.EndNodeId),
            _ => throw new ArgumentException("不支持的执行实体。", nameof(entity))
        };
    /// <summary>
    /// Looks up the instance the data indexes currently hold under the same Id; null when it is
    /// gone or the type is unsupported. Callers compare the result by reference to notice that an
    /// entity was replaced between passes.
    /// </summary>
    private SyncModel? GetIndexedSource(SyncModel source)
        => source switch
        {
            TaskInstance task => DataService.TaskInstanceById.GetValueOrDefault(task.Id),
            TaskInstanceProcess process => DataService.TryGetTaskInstanceProcessNoLock(process.Id, out _, out var indexedProcess) ? indexedProcess : null,
            TaskInstanceAction action => DataService.TryGetTaskInstanceActionNoLock(action.Id, out _, out _, out var indexedAction) ? indexedAction : null,
            CarInstantAction action => DataService.CarInstantActionById.GetValueOrDefault(action.Id),
            Node node => DataService.NodeById.GetValueOrDefault(node.Id),
            Edge edge => DataService.EdgeById.GetValueOrDefault(edge.Id),
            _ => null
        };

    /// <summary>
    /// With no decision handlers, or when the core lock is already held, the mutation runs once
    /// under the write lock; otherwise it goes through the deferred-decision loop.
    /// </summary>
    internal bool ExecuteCarWrite(Car car, Func<bool> mutation)
        => !HasExecutionDecisions || IsCoreLockHeld
            ? WriteLock(mutation)
            : ExecuteCarDecisions(car, mutation);

    private bool ExecuteCarDecisions(Car car, Func<bool> mutation)
    {
        var decisions = new ExecutionDecisions();
        // Only one decision loop may run per car; a concurrent write for the same car fails at
        // once with false instead of waiting.
        if (!_pendingExecutionCars.TryAdd(car.Id, decisions))
            return false;
        // Holds the decision evaluated in the previous pass; null on the first pass.
        ExecutionDecision? completed = null;
        try
        {
            while (true)
            {
                var result = WriteLock(() =>
                {
                    // An invalidation from InvalidateExecutionDecisionNoLock, or a car object that
                    // is no longer the indexed one, ends the write without mutating.
                    if (decisions.Invalidated || !DataService.IsCurrentCarNoLock(car))
                        return false;
                    // A replay is valid only if what the handler saw is unchanged: the car's
                    // execution state apart from pose, the same indexed instance and equal
                    // captured state.
                    if (completed != null &&
                        (!MatchesExecutionDecision(car, completed.CarState) ||
                         !ReferenceEquals(completed.IndexedSource, GetIndexedSource(completed.Source)) ||
                         !Equals(completed.State, CaptureDecisionState(completed.Source, completed.State))))
                        return false;
                    // Installing the context lets the Capture*Decision methods called by the
                    // mutation find it; restoring the previous value keeps nested contexts intact.
                    var previous = _executionDecisions;
                    _executionDecisions = decisions;
                    try { return mutation(); }
                    finally
                    {
                        _executionDecisions = previous;
                        // Still under the lock, the baseline for the next pass's check is taken;
                        // the entity state reuses the completed capture as its predecessor only
                        // when it is the same source object.
                        if (decisions.Pending is { } pending)
                        {
                            pending.CarState = TaskInstanceHelper.CaptureExecution(
                                car, completed?.CarState ?? DataService.ReadCarExecutionStateNoLock(car));
                            pending.State = CaptureDecisionState(pending.Source, completed?.Source == pending.Source ? completed?.State : null);
                            pending.IndexedSource = GetIndexedSource(pending.Source);
                        }
                    }
                });
                // No pending decision means the mutation ran through, so its result is final.
                if (decisions.Pending is not { } decision)
                    return result;
                decisions.Pending = null;
                // Handler evaluations are limited by slots; when none is free the write fails
                // rather than blocking.
                if (!_executionSlots.Wait(0))
                    return false;
                // Both scope values are cleared while the handler runs outside the lock and
                // restored afterwards, and the slot is released even if Evaluate throws.
                var batch = _runtimeStateBatchScope.Value;
                var constraint = _taskConstraintEnabledScope.Value;
                _runtimeStateBatchScope.Value = null;
                _taskConstraintEnabledScope.Value = null;
                try
                {
                    decision.Evaluate(decision);
                }
                finally
                {
                    _runtimeStateBatchScope.Value = batch;
                    _taskConstraintEnabledScope.Value = constraint;
                    _executionSlots.Release();
                }
                // Example: pass 1 records decision D and gets false; D is evaluated to Result
                // true; pass 2 finds D in Calls, applies its patch and receives true.
                completed = decision;
            }
        }
        finally
        {
            // Runs on every exit, including exceptions, so the next write for this car can start a
            // loop.
            _pendingExecutionCars.TryRemove(car.Id, out _);
        }
    }

    /// <summary>
    /// Copies the earlier X, Y, Theta and Updated into the current capture before record equality,
    /// so a car moving from (1, 2) to (1.5, 2) still matches while any other field change does not.
    /// </summary>
    private static bool MatchesExecutionDecision(Car car, TaskInstanceHelper.ExecutionState previous)
    {
        var current = TaskInstanceHelper.CaptureExecution(car, previous);
        return current with { Runtime = current.Runtime with
        {
            X = previous.Runtime.X,
            Y = previous.Runtime.Y,
            Theta = previous.Runtime.Theta,
            Updated = previous.Runtime.Updated
        } } == previous;
    }

    /// <summary>
    /// Returns the same token for a car until InvalidateExecutionDecisionNoLock removes it; the
    /// next call creates a new object, so holders of the old token can detect the change by
    /// reference.
    /// </summary>
    internal object GetExecutionVersionNoLock(Car car)
        => _executionVersions.GetValue(car, static _ => new object());

    internal void InvalidateExecutionDecisionNoLock(string? carId)
    {
        if (carId == null)
            return;
        if (_pendingExecutionCars.TryGetValue(carId, out var pending))
        {
            // A loop whose own mutation is running is not invalidated by it, and its version token
            // is kept.
            if (ReferenceEquals(pending, _executionDecisions))
                return;
            pending.Invalidated = true;
        }
        // The token is dropped only when the car is still indexed under this Id.
        if (DataService.CarById.TryGetValue(carId, out var car))
            _executionVersions.Remove(car);
    }

    private bool? InvokeExecutionDecision<THandler, T>(
        THandler? handler,
        Car car,
        ref T entity,
        string name,
        EventInvoker.Decision1<THandler, Car, T> invoke,
        bool dispatch = false,
        bool isRequired = true,
        bool continueOnAllow = false)
        where THandler : Delegate
        where T : SyncModel
    {
        // The lifecycle value handler is consulted first under a "Values:" key; any non-null
        // answer, including false for a call that has just become pending, takes precedence over
        // the specific handler.
        if (TryLifecycleDecision is { } values && IsCoreLockHeld &&
            CaptureExecutionDecision(values, car, ref entity, "Values:" + name,
                static (_, _, ref _) => null, dispatch) is { } lifecycle)
            return lifecycle;
        // Null tells the caller no handler is registered, so its default applies.
        if (handler == null)
            return null;
        // Without the core lock there is nothing to defer, so the handler is invoked directly.
        return IsCoreLockHeld
            ? CaptureExecutionDecision(handler, car, ref entity, name, invoke, dispatch, isRequired, continueOnAllow)
            : EventInvoker.InvokeDecision(Logger, handler, car, ref entity, name, invoke, isRequired: isRequired, continueAfterResult: continueOnAllow, ignoreMissingWriter: true);
    }

    private bool? CaptureExecutionDecision<THandler, T>(
        THandler handler,
        Car car,
        ref T entity,
        string name,
        EventInvoker.Decision1<THandler, Car, T> invoke,
        bool dispatch,
        bool isRequired = true,
        bool continueOnAllow = false)
        where THandler : Delegate
        where T : SyncModel
    {
        // Outside a decision loop there is nowhere to record the call, so it is denied.
        if (_executionDecisions is not { } execution)
            return false;
        // Name plus entity Id identifies a call across passes; a rerun of the mutation finds its
        // record here.
        var key = (name, entity.Id);
        if (execution.Calls.TryGetValue(key, out var recorded))
        {
            // The same key with another handler or another entity instance is denied.
            if (!ReferenceEquals(recorded.Handler, handler) || !ReferenceEquals(recorded.Source, entity))
                return false;
            if (ReferenceEquals(execution.Pending, recorded))
                return false;
            // The patch is applied only on the first replay. A missing or rejected patch gives
            // false; a null result from a non-dispatch call whose patched state differs from the
            // captured state also becomes false. Later replays return the stored result.
            if (!recorded.Applied)
            {
                recorded.Applied = true;
                if (recorded.Patch is null || !SnapshotHelper.TryApplyLifecycle(entity, recorded.Patch))
                {
                    // Rejections are counted with a timestamp, and a log entry is written only
                    // when Record returns a positive count.
                    var rejected = _rejectedLifecyclePatches.Record(Stopwatch.GetTimestamp());
                    if (rejected > 0)
                        EventInvoker.LogRejectedLifecyclePatch(Logger, name, entity.Id, rejected);
                    recorded.Result = false;
                }
                else if (recorded.Result is null && !dispatch &&
                         recorded.Patch.State != recorded.State switch
                         {
                             TaskInstanceHelper.TaskState task => task.Life.State,
                             TaskInstanceHelper.ProcessState process => process.Life.State,
                             TaskInstanceHelper.ActionState action => action.Life.State,
                             _ => null
                         })
                    recorded.Result = false;
            }
            return recorded.Result;
        }
        // Only one call may be pending per pass; any later call in the same pass is denied and
        // answered after the rerun.
        if (execution.Pending != null)
            return false;
        var callback = handler as TryLifecycleDecisionHandler;
        if (callback != null)
        {
            // Requires name to start with "Values:", as InvokeExecutionDecision builds it.
            var nameKey = name["Values:".Length..];
            // Car and task snapshots are taken now, under the lock, so the callback sees the state
            // at recording time.
            var lifecycleCar = SnapshotHelper.ReadCar(car, Stopwatch.GetTimestamp());
            var task = car.CurrTaskInstance;
            var context = new LifecycleContext(
                nameKey,
                lifecycleCar,
                task is null ? null : SnapshotHelper.ReadTask(task, Stopwatch.GetTimestamp(), includeChildren: true));
            var input = SnapshotHelper.ReadLifecycle(entity);
            recorded = new ExecutionDecision(handler, entity, decision =>
            {
                var lifecycle = input;
                try
                {
                    decision.Result = EventInvoker.InvokeDecision(
                        Logger,
                        callback,
                        context,
                        ref lifecycle!,
                        name,
                        static (callback, context, ref item) => callback(context, ref item),
                        ignoreMissingWriter: true,
                        allowReplacement: true);
                    // A null lifecycle leaves Patch null, which the replay treats as rejected.
                    if (lifecycle != null)
                        decision.Patch = SnapshotHelper.ValuePatch(lifecycle);
                }
                catch
                {
                    // Any exception from the lifecycle callback records a denial.
                    decision.Result = false;
                }
            });
        }
        else
        {
            // Prepared under the lock; the deferred handler receives input.Car and input.Entity
            // instead of the live arguments.
            var input = SnapshotHelper.CopyDecision(car, entity);
            recorded = new ExecutionDecision(handler, entity, decision =>
            {
                var value = input.Entity;
                decision.Result = EventInvoker.InvokeDecision(
                    Logger, handler, input.Car, ref value, name, invoke, isRequired: isRequired, continueAfterResult: continueOnAllow, ignoreMissingWriter: true);
                // Only these two exception types during patch capture turn the result into false;
                // others propagate out of Evaluate.
                try { decision.Patch = SnapshotHelper.CaptureLifecycle(value); }
                catch (Exception ex) when (ex is ArgumentException or NullReferenceException)
                {
                    decision.Result = false;
                }
            });
        }
        execution.Calls.Add(key, recorded);
        execution.Pending = recorded;
        // Recording the call ends this pass with a denial; ExecuteCarDecisions evaluates it and
        // reruns.
        return false;
    }

    private bool? InvokeResourceDecision<THandler, T>(
        THandler? handler,
        Car car,
        T candidate,
        ref T result,
        string name,
        EventInvoker.Decision2<THandler?, Car, T, T?> invoke) where THandler : Delegate where T : SyncModel
    {
        // Null tells the caller no resource handler is registered.
        if (handler == null)
            return null;
        return IsCoreLockHeld
            ? CaptureResourceDecision(handler, car, candidate, name, invoke)
            : EventInvoker.InvokeDecision(Logger, handler, car, candidate, ref result, name, invoke);
    }

    private bool? CaptureResourceDecision<THandler, T>(
        THandler handler,
        Car car,
        T candidate,
        string name,
        EventInvoker.Decision2<THandler, Car, T, T?> invoke)
        where THandler : Delegate
        where T : SyncModel
    {
        if (_executionDecisions is not { } execution)
            return false;
        var key = (name, candidate.Id);
        if (execution.Calls.TryGetValue(key, out var recorded))
        {
            if (!ReferenceEquals(recorded.Handler, handler) || !ReferenceEquals(recorded.Source, candidate) ||
                ReferenceEquals(execution.Pending, recorded))
                return false;
            // The stored result counts only if the handler kept this candidate; when candidate A
            // was offered and the handler chose B, SelectedId is B and the replay yields false.
            return recorded.SelectedId == candidate.Id
                ? recorded.Result
                : false;
        }
        // As for execution decisions, only one call may be pending per pass.
        if (execution.Pending != null)
            return false;
        var input = SnapshotHelper.CopyDecision(car, candidate);
        recorded = new ExecutionDecision(handler, candidate, decision =>
        {
            var value = input.Entity;
            decision.Result = EventInvoker.InvokeDecision(
                Logger, handler, input.Car, input.Entity, ref value, name, invoke);
            // A null selection leaves SelectedId null, so the replay answers false.
            decision.SelectedId = value?.Id;
        });
        execution.Calls.Add(key, recorded);
        execution.Pending = recorded;
        return false;
    }

    private bool? InvokePreemptDecision(
        Car car,
        TaskInstance previous,
        List<TaskInstance> candidates,
        ref TaskInstance? result)
    {
        // Null means no preempt handler is registered.
        if (TrySelectPreemptTaskInstance is not { } handler)
            return null;
        // Under the core lock the choice is deferred through CapturePreemptDecision; otherwise the
        // handler is invoked directly.
        return IsCoreLockHeld
            ? CapturePreemptDecision(handler, car, previous, candidates, ref result)
            : EventInvoker.InvokeDecision(
                Logger, handler, car, previous, candidates, ref result, "TrySelectPreemptTaskInstance",
                static (callback, car, previous, planned, ref result) => callback(car, previous, planned, ref result));
    }
}
