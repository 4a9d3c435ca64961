/*
 * Wires up CoreService's sub-services, exposes their health and consistency snapshots, and runs
 * two scoped mechanisms that change how other code behaves. The snapshot getters forward to the
 * sub-service that owns each snapshot, and the data-consistency ones are wrapped in a read lock.
 * CapturePreemptDecision records a preempt-selection handler call against copied car and task
 * data, keyed by operation and task id, so the handler can be evaluated later and its answer
 * replayed by id against the live candidates. A runtime-state batch opened with
 * BeginRuntimeStateBatch is held in the _runtimeStateBatchScope slot. While it is open, the NoLock
 * queue methods set its flags, and disposing the outermost scope sends DataService one combined
 * change notification.
 */
using WELBEZO.Core.Locks;
using WELBEZO.Core.Models;
using WELBEZO.Core.Services.Cars;
using WELBEZO.Core.Services.Data;
using WELBEZO.Core.Services.Flows;
using WELBEZO.Core.Services.Occupies;
using WELBEZO.Core.Services.Routes;
using WELBEZO.Core.Services.Traffics;
using WELBEZO.Core.Utility;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Flow;
using Microsoft.Extensions.Logging;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace WELBEZO.Core.Services
{
    /// <summary>
    /// 服务
    /// </summary>
    /// <remarks>
    /// 构造函数
    /// </remarks>
    /// <param name="serviceProvider"></param>
    /// <param name="logger"></param>
    public partial class CoreService : ICoreService, IAsyncDisposable
    {
        #region 属性和变量
        internal IServiceProvider ServiceProvider { get; }
        internal Microsoft.Extensions.Logging.ILogger<CoreService> Logger { get; }
        /// <summary>
        /// These sub-service properties stay null until InitializeService assigns them; default!
        /// only silences the nullable warning, so members that dereference them must run after
        /// initialization.
        /// </summary>
        internal DataService DataService { get; private set; } = default!;
        internal RouteService RouteService { get; private set; } = default!;
        internal OccupyService OccupyService { get; private set; } = default!;
        internal TrafficService TrafficService { get; private set; } = default!;
        internal FlowService FlowService { get; private set; } = default!;
        internal CarService CarService { get; private set; } = default!;
        internal bool IsTaskConstraintEnabledNoLock()
        {
            // With no value stored in the scope slot the constraint counts as enabled, so only an
            // explicit false in the slot turns it off.
            return this._taskConstraintEnabledScope.Value ?? true;
        }

        /// <summary>
        /// Holds the captured handler calls in _executionDecisions; at most one entry can be
        /// Pending, because CapturePreemptDecision refuses to capture a new call while Pending is
        /// set.
        /// </summary>
        private sealed class ExecutionDecisions
        {
            internal ExecutionDecision? Pending;
            internal bool Invalidated;

            /// <summary>
            /// Keyed by operation name and task id, so a repeated call for the same previous task
            /// finds its earlier entry instead of capturing again.
            /// </summary>
            internal readonly Dictionary<(string Operation, string Key), ExecutionDecision> Calls = [];
        }

        /// <summary>
        /// One captured handler call: Handler and Source identify the call that created it, and
        /// Evaluate fills Result and SelectedId when it is run.
        /// </summary>
        private sealed class ExecutionDecision(Delegate handler, Common.Service.Models.SyncModel source, Action<ExecutionDecision> evaluate)
        {
            internal readonly Delegate Handler = handler;
            internal readonly Common.Service.Models.SyncModel Source = source;
            internal readonly Action<ExecutionDecision> Evaluate = evaluate;
            internal bool? Result;
            internal WELBEZO.Core.Helpers.SnapshotHelper.LifePatch? Patch;
            internal object? State;
            internal WELBEZO.Core.Helpers.TaskInstanceHelper.ExecutionState CarState;
            internal bool Applied;
            internal string? SelectedId;
            internal Common.Service.Models.SyncModel? IndexedSource;
        }

        /// <summary>
        /// Returns false whenever it has no answer yet: no evaluation context, a null previous
        /// task, a cached entry from another handler or task object, an entry still pending, or a
        /// fresh capture. Only a cached entry that is no longer pending yields its stored Result
        /// and sets result.
        /// </summary>
        private bool? CapturePreemptDecision(TrySelectPreemptTaskInstanceHandler handler, WELBEZO.Data.Models.Data.Car car, TaskInstance previous, List<TaskInstance> candidates, ref TaskInstance? result)
        {
            var evaluation = this._executionDecisions;
            if (evaluation is null || previous is null) return false;
            var key = ("TrySelectPreemptTaskInstance", previous.Id);
            if (evaluation.Calls.TryGetValue(key, out var cached))
            {
                // Reference checks make the cache hit only for the exact handler delegate and task
                // instance that were captured; the entry still marked Pending is not replayed.
                if (!ReferenceEquals(cached.Handler, handler) || !ReferenceEquals(cached.Source, previous) || ReferenceEquals(evaluation.Pending, cached)) return false;
                // The handler chose among copies, so its choice is mapped back by Id to the live
                // candidate; if the handler chose nothing or no candidate has that Id, result
                // becomes null.
                result = candidates.Find(item => item.Id == cached.SelectedId);
                return cached.Result;
            }
            // Only one capture may wait for evaluation; a second, different call made meanwhile is
            // not recorded and returns false.
            if (evaluation.Pending is not null) return false;
            // The handler is given snapshots from CopyDecision in place of the live car and
            // previous task.
            var input = WELBEZO.Core.Helpers.SnapshotHelper.CopyDecision(car, previous);
            // Each candidate is taken from the copied car's own task list when it is there, so it
            // is the same object the copy holds; candidates missing from that list get a copy of
            // their own.
            var copies = candidates.Select(task =>
                input.Car.TaskInstances.Find(item => item.Id == task.Id) ??
                WELBEZO.Core.Helpers.SnapshotHelper.CopyDecision(car, task).Entity).ToList();
            // Evaluate is stored, not run here; when invoked it calls the handler through
            // EventInvoker.InvokeDecision on the copies and records the returned flag and the
            // chosen task's Id.
            cached = new ExecutionDecision(handler, previous, decision =>
            {
                TaskInstance? selected = null;
                decision.Result = Utility.EventInvoker.InvokeDecision(
                    Logger, handler, input.Car, input.Entity, copies, ref selected,
                    "TrySelectPreemptTaskInstance",
                    static (h, c, p, l, ref r) => h(c, p, l, ref r));
                decision.SelectedId = selected?.Id;
            });
            // Registering the entry and marking it Pending together means the next call with the
            // same key finds it but returns false until Pending no longer points at it.
            evaluation.Calls.Add(key, cached);
            evaluation.Pending = cached;
            return false;
        }

        /// <summary>
        /// 获取路线规划健康快照
        /// </summary>
        public Services.Routes.RoutePlanHealthSnapshot GetRoutePlanHealthSnapshot()
        {
            return this.RouteService.GetRoutePlanHealthSnapshot();
        }

        /// <summary>
        /// 获取流量预测健康快照
        /// </summary>
        public TrafficPredictHealthSnapshot GetTrafficPredictHealthSnapshot()
        {
            return this.TrafficService.GetPredictHealthSnapshot();
        }

        public OccupyTrafficHealthSnapshot GetOccupyTrafficHealthSnapshot()
        {
            return this.DataService.GetOccupyTrafficHealthSnapshot();
        }

        public OccupyDecisionHealthSnapshot GetOccupyDecisionHealthSnapshot()
        {
            return this.OccupyService.OccupyControlService.GetHealthSnapshot();
        }

        public TaskLifecycleHealthSnapshot GetTaskLifecycleHealthSnapshot()
        {
            return this.DataService.GetTaskLifecycleHealthSnapshot();
        }

        public DataConsistencySnapshot GetDataConsistencySnapshot()
        {
            return this.ReadLock(this.DataService.GetDataConsistencySnapshotNoLock);
        }

        public DataConsistencySnapshot GetDataConsistencySnapshot(bool includeRelations)
        {
            // true picks the deep snapshot under the read lock; false falls back to the
            // parameterless overload and gives the same result as calling it directly.
            return includeRelations ? this.ReadLock(this.DataService.GetDeepDataConsistencySnapshotNoLock) : this.GetDataConsistencySnapshot();
        }

        public LockHealthSnapshot GetCoreLockHealthSnapshot()
        {
            return this._lockManager.GetHealthSnapshot();
        }

        public LockHealthSnapshot GetCoreLockLifetimeSnapshot()
        {
            return this._lockManager.GetLifetimeSnapshot();
        }

        protected internal void RepairRecoveredCars(IEnumerable<string> carIds)
        {
            this.DataService.RepairRecoveredCars(carIds);
        }
        #endregion

        #region 服务初始化
        /// <summary>
        /// Builds every sub-service in a fixed order, starting with DataService and passing this
        /// core instance to each; calling it again replaces the existing instances. TrafficService
        /// receives null as its second argument.
        /// </summary>
        internal void InitializeService()
        {
            this.DataService = new DataService(this);
            this.RouteService = new RouteService(this);
            this.OccupyService = new OccupyService(this);
            this.TrafficService = new TrafficService(this, null);
            this.FlowService = new FlowService(this);
            this.CarService = new CarService(this);
        }

        protected internal IDisposable BeginDataWriteScope()
        {
            // The write lock is taken around the call to BeginWriteScopeNoLock, and the
            // IDisposable that method produces is returned unchanged.
            return this.WriteLock(this.DataService.DataAccessService.BeginWriteScopeNoLock);
        }
        #endregion
        internal bool LoadExecutionState(WELBEZO.Data.Models.Data.Car car, bool publishStateChange)
        {
            return this.CarService.CarDataService.LoadExecutionState(car, publishStateChange);
        }

        public void AdvanceTaskFlow(WELBEZO.Data.Models.Data.Car car)
        {
            this.CarService.CarFlowService.AdvanceTaskFlow(car);
        }

        /// <summary>
        /// Value snapshot of a car's publish-relevant fields; equality compares all five fields, so
        /// a before/after pair compared with == detects a change in any of them.
        /// </summary>
        internal readonly struct CarExecutionPublishState(
                WELBEZO.Core.Helpers.TaskInstanceHelper.ExecutionState Execution,
                WELBEZO.Core.Helpers.TaskInstanceHelper.OccupyState Occupy,
                bool IsDispatchable,
                string? CurrNodeId,
                string? WaitReason)
            : System.IEquatable<CarExecutionPublishState>
        {
            public WELBEZO.Core.Helpers.TaskInstanceHelper.ExecutionState Execution { get; init; } = Execution;

            public WELBEZO.Core.Helpers.TaskInstanceHelper.OccupyState Occupy { get; init; } = Occupy;

            public bool IsDispatchable { get; init; } = IsDispatchable;

            public string? CurrNodeId { get; init; } = CurrNodeId;

            public string? WaitReason { get; init; } = WaitReason;

            /// <summary>
            /// Output has the form "CarExecutionPublishState { Execution = x, Occupy = y,
            /// IsDispatchable = True, CurrNodeId = N1, WaitReason =  }", where x and y are those
            /// fields' ToString text and a null string appends nothing.
            /// </summary>
            public override string ToString()
            {
                var builder = new StringBuilder();
                builder.Append("CarExecutionPublishState");
                builder.Append(" { ");
                if (this.PrintMembers(builder))
                {
                    builder.Append(' ');
                }

                builder.Append('}');
                return builder.ToString();
            }

            private bool PrintMembers(StringBuilder builder)
            {
                builder.Append("Execution = ");
                builder.Append(this.Execution.ToString());
                builder.Append(", Occupy = ");
                builder.Append(this.Occupy.ToString());
                builder.Append(", IsDispatchable = ");
                builder.Append(this.IsDispatchable.ToString());
                builder.Append(", CurrNodeId = ");
                builder.Append(this.CurrNodeId);
                builder.Append(", WaitReason = ");
                builder.Append(this.WaitReason);
                return true;
            }

            public static bool operator !=(CarExecutionPublishState left, CarExecutionPublishState right)
            {
                return !(left == right);
            }

            public static bool operator ==(CarExecutionPublishState left, CarExecutionPublishState right)
            {
                return left.Equals(right);
            }

            public override int GetHashCode()
            {
                // Folds each field's hash into the running value in declaration order by
                // multiplying by the constant and adding the next hash, so field order affects the
                // result; overflow wraps in the default unchecked context. Equal states hash
                // equally because both methods use the default comparers.
                return ((((EqualityComparer<WELBEZO.Core.Helpers.TaskInstanceHelper.ExecutionState>.Default.GetHashCode(this.Execution) * -1521134295 +
                    EqualityComparer<WELBEZO.Core.Helpers.TaskInstanceHelper.OccupyState>.Default.GetHashCode(this.Occupy)) * -1521134295 +
                    EqualityComparer<bool>.Default.GetHashCode(this.IsDispatchable)) * -1521134295 +
                    EqualityComparer<string?>.Default.GetHashCode(this.CurrNodeId)) * -1521134295 +
                    EqualityComparer<string?>.Default.GetHashCode(this.WaitReason));
            }

            public override bool Equals(object? obj)
            {
                return obj is CarExecutionPublishState state && this.Equals(state);
            }

            public bool Equals(CarExecutionPublishState other)
            {
                // Strings compare by ordinal value through the default comparer, and two nulls
                // count as equal.
                return EqualityComparer<WELBEZO.Core.Helpers.TaskInstanceHelper.ExecutionState>.Default.Equals(this.Execution, other.Execution) &&
                    EqualityComparer<WELBEZO.Core.Helpers.TaskInstanceHelper.OccupyState>.Default.Equals(this.Occupy, other.Occupy) &&
                    EqualityComparer<bool>.Default.Equals(this.IsDispatchable, other.IsDispatchable) &&
                    EqualityComparer<string?>.Default.Equals(this.CurrNodeId, other.CurrNodeId) &&
                    EqualityComparer<string?>.Default.Equals(this.WaitReason, other.WaitReason);
            }

            public void Deconstruct(
                out WELBEZO.Core.Helpers.TaskInstanceHelper.ExecutionState Execution,
                out WELBEZO.Core.Helpers.TaskInstanceHelper.OccupyState Occupy,
                out bool IsDispatchable,
                out string? CurrNodeId,
                out string? WaitReason)
            {
                Execution = this.Execution;
                Occupy = this.Occupy;
                IsDispatchable = this.IsDispatchable;
                CurrNodeId = this.CurrNodeId;
                WaitReason = this.WaitReason;
            }
        }

        /// <summary>
        /// Runs under the core read lock through DataService's ForRead method, which is a different
        /// method from the one the NoLock overload below calls.
        /// </summary>
        internal CarExecutionPublishState CaptureCarExecutionPublishState(WELBEZO.Data.Models.Data.Car car)
        {
            return this.ReadLock(() => this.DataService.CaptureCarExecutionPublishStateForReadNoLock(car));
        }

        internal CarExecutionPublishState CaptureCarExecutionPublishStateNoLock(WELBEZO.Data.Models.Data.Car car)
        {
            return this.DataService.CaptureCarExecutionPublishStateNoLock(car);
        }

        internal bool PublishCarExecutionStateChange(WELBEZO.Data.Models.Data.Car car, CarExecutionPublishState beforeState)
        {
            // Makes the same call as the NoLock overload, wrapped in the core write lock; both
            // pass false as the third argument.
            return this.WriteLock(() => this.DataService.PublishCarExecutionStateChangeNoLock(car, beforeState, false));
        }

        internal bool PublishCarExecutionStateChangeNoLock(WELBEZO.Data.Models.Data.Car car, CarExecutionPublishState beforeState)
        {
            return this.DataService.PublishCarExecutionStateChangeNoLock(car, beforeState, false);
        }

        /// <summary>
        /// Starts a new batch only when none is open (null, or Depth at or below zero); otherwise
        /// nested calls reuse the open batch and raise Depth. Example: an outer Begin sets Depth 1
        /// and an inner Begin sets 2; disposing the inner scope drops Depth to 1 and commits
        /// nothing, and disposing the outer drops it to 0 and commits once.
        /// </summary>
        public IDisposable BeginRuntimeStateBatch()
        {
            return this.WriteLock(() =>
            {
                var state = this._runtimeStateBatchScope.Value;
                if (state is null || state.Depth <= 0)
                {
                    this._runtimeStateBatchScope.Value = state = new RuntimeStateBatch();
                }

                state.Depth++;
                return new RuntimeStateBatchScope(this, state);
            });
        }

        /// <summary>
        /// Returns false when no batch is open, so the caller knows nothing was queued. The flags
        /// only accumulate: once any call passes refreshDispatchableIndex true it stays true, and
        /// ScanPayload ends true unless every queued call passes false.
        /// </summary>
        internal bool TryQueueRuntimeStateChangeNoLock(bool refreshDispatchableIndex, bool scanRuntimePayload = true)
        {
            var state = this._runtimeStateBatchScope.Value;
            if (state is null || state.Depth <= 0) return false;
            state.RuntimePending = true;
            state.RefreshDispatchableIndex |= refreshDispatchableIndex;
            state.ScanPayload |= scanRuntimePayload;
            return true;
        }

        internal bool TryQueueTaskStateChangeNoLock()
        {
            var state = this._runtimeStateBatchScope.Value;
            if (state is null || state.Depth <= 0) return false;
            state.TaskPending = true;
            return true;
        }

        /// <summary>
        /// True only while a batch is open and holds at least one queued runtime or task change;
        /// the refresh and scan flags are not checked.
        /// </summary>
        internal bool HasQueuedRuntimeStateBatchChangeNoLock()
        {
            var state = this._runtimeStateBatchScope.Value;
            return state is not null && state.Depth > 0 && (state.RuntimePending || state.TaskPending);
        }

        internal void NotifyRuntimeStateCommittedNoLock()
        {
            this.OnRuntimeStateCommitted();
        }

        /// <summary>
        /// Empty hook reached only through NotifyRuntimeStateCommittedNoLock; derived classes
        /// override it to react to commits.
        /// </summary>
        protected virtual void OnRuntimeStateCommitted()
        {
        }

        private sealed class RuntimeStateBatch
        {
            internal int Depth;
            internal bool RuntimePending;
            internal bool TaskPending;
            internal bool RefreshDispatchableIndex;
            internal bool ScanPayload;
        }

        /// <summary>
        /// Keeps the value the slot held before the scope began, and Dispose writes it back so
        /// nested scopes unwind to the outer setting. Interlocked.Exchange clears the owner, so
        /// only the first Dispose restores the value, even when two threads dispose at once.
        /// </summary>
        private sealed class TaskConstraintScope(CoreService coreService, bool? previous) : IDisposable
        {
            private CoreService? _coreService = coreService;

            public void Dispose()
            {
                var coreService = Interlocked.Exchange(ref this._coreService, null);
                if (coreService is null) return;
                coreService._taskConstraintEnabledScope.Value = previous;
            }
        }

        private sealed class RuntimeStateBatchScope(CoreService coreService, RuntimeStateBatch state) : IDisposable
        {
            private CoreService? _coreService = coreService;

            public void Dispose()
            {
                // Clearing the owner with an exchange makes a second Dispose a no-op, so Depth
                // drops only once per scope; the decrement and any commit run under the write
                // lock.
                var owner = Interlocked.Exchange(ref this._coreService, null);
                if (owner is null) return;
                owner.WriteLock(() => owner.EndRuntimeStateBatchNoLock(state));
            }
        }

        private void EndRuntimeStateBatchNoLock(RuntimeStateBatch state)
        {
            // Stops Depth from going negative when the batch is already closed.
            if (state.Depth <= 0) return;
            state.Depth--;
            if (state.Depth != 0) return;
            // Clears the slot only if it still holds this batch, leaving any newer batch alone.
            // Clearing before the commit means a queue call made during the commit sees no open
            // batch and is not folded into one that has finished.
            if (ReferenceEquals(this._runtimeStateBatchScope.Value, state))
                this._runtimeStateBatchScope.Value = null;
            this.CommitRuntimeStateBatchNoLock(state);
        }

        private void CommitRuntimeStateBatchNoLock(RuntimeStateBatch state)
        {
            // When both kinds of change were queued, one combined DataService call replaces two
            // separate marks. Example: runtime with refresh false, runtime with refresh true and
            // the default scan, then a task change gives
            // MarkRuntimeAndTaskStateChangedNoLock(true, true).
            if (state.RuntimePending && state.TaskPending)
            {
                this.DataService.MarkRuntimeAndTaskStateChangedNoLock(state.RefreshDispatchableIndex, state.ScanPayload);
                return;
            }
            if (state.RuntimePending)
                this.DataService.MarkRuntimeStateChangedNoLock(state.RefreshDispatchableIndex, state.ScanPayload);
            else if (state.TaskPending)
                this.DataService.MarkTaskRuntimeStateChangedNoLock();
            else if (this.DataService.HasPendingOccupyAndTrafficRefreshNoLock())
                this.DataService.RefreshDirtyOccupyAndTrafficNoLock();
        }
    }
}
