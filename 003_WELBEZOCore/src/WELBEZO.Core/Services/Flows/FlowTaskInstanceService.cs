/*
 * Creates system tasks (standby, charge, avoid) for a car, expands a released task instance into
 * processes, actions and parameters from its template, and assigns released tasks to cars. Each
 * distribution runs in two phases. Planning runs under a read lock on a copy of the task and picks
 * a car: an explicitly bound car first, otherwise a search from the task's start node. Committing
 * optionally runs the dispatch validation handler outside any lock. It then rechecks under the
 * write lock that the live task, the car's execution version and the handler are unchanged before
 * marking the task Distributed or recording a failure. In batch distribution, cars chosen by
 * earlier plans are reserved so that later tasks with no bound car don't auto-select the same car.
 */
using Common.NETCore.Timing;
using WELBEZO.Core.Enums.Routes;
using WELBEZO.Core.Extensions;
using WELBEZO.Core.Helpers;
using WELBEZO.Core.Services.Data;
using WELBEZO.Core.Services.Routes;
using WELBEZO.Core.Utility;
using WELBEZO.Data.Models.Base;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Flow;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WELBEZO.Core.Services.Flows
{
    /// <summary>
    /// 任务实例服务，负责任务实例的派发调度、流程节点寻找以及状态管理
    /// </summary>
    internal sealed class FlowTaskInstanceService
    {
        /// <summary>
        /// These codes serve both as the template code to look up and as the task Type;
        /// ValidateDispatchCar compares Type against the charge code to skip its battery check.
        /// </summary>
        private const string StandbyTaskTemplateCode = "Standby";
        private const string ChargeTaskTemplateCode = "Charge";
        private const string AvoidTaskTemplateCode = "Avoid";

        public FlowTaskInstanceService(FlowService flowService)
        {
            FlowService = flowService;
        }

        internal FlowService FlowService { get; }

        /// <summary>
        /// Builds a standby task for the car; the target node id prefers the standby's NodeId and
        /// falls back to its Node's Id. Returns false when no standby is found or it has no node.
        /// </summary>
        internal bool TryGetStandbyTaskInstance(Car car, Func<Standby, double> evaluator, out TaskInstance result)
        {
            return TryGetSystemTaskInstance(
                car,
                evaluator,
                FlowService.CoreService.TryGetStandby,
                standby => standby.Code,
                standby => ResolveResourceId(standby.NodeId, standby.Node?.Id),
                StandbyTaskTemplateCode,
                StandbyTaskTemplateCode,
                standbyCode => $"车辆[{car.Code}]去待命点[{standbyCode}]",
                out result);
        }

        internal bool TryGetChargeTaskInstance(Car car, Func<Charge, double> evaluator, out TaskInstance result)
        {
            return TryGetSystemTaskInstance(
                car,
                evaluator,
                FlowService.CoreService.TryGetCharge,
                charge => charge.Code,
                charge => ResolveResourceId(charge.NodeId, charge.Node?.Id),
                ChargeTaskTemplateCode,
                ChargeTaskTemplateCode,
                chargeCode => $"车辆[{car.Code}]去充电点[{chargeCode}]",
                out result);
        }

        internal bool TryGetAvoidTaskInstance(Car car, Func<Avoid, double> evaluator, out TaskInstance result)
        {
            return TryGetSystemTaskInstance(
                car,
                evaluator,
                FlowService.CoreService.TryGetAvoid,
                avoid => avoid.Code,
                avoid => ResolveResourceId(avoid.NodeId, avoid.Node?.Id),
                AvoidTaskTemplateCode,
                AvoidTaskTemplateCode,
                avoidCode => $"车辆[{car.Code}]去避让点[{avoidCode}]",
                out result);
        }

        /// <summary>
        /// Makes an "Append" copy linked to the source through AppendId. It copies the Nodes and
        /// Edges arrays with ToArray, so override edits on the copy leave the source's arrays
        /// alone. The copy is not stored or indexed here, and its processes are not copied from the
        /// source. This method always returns true.
        /// </summary>
        internal bool TryGetAppendTaskInstance(TaskInstance taskInstance, out TaskInstance result)
        {
            var task = new TaskInstance
            {
                TaskTemplateId = taskInstance.TaskTemplateId,
                TaskTemplateCode = taskInstance.TaskTemplateCode,
                AppendId = taskInstance.Id,
                CarId = taskInstance.CarId,
                CarTypeId = taskInstance.CarTypeId,
                Code = taskInstance.Code,
                Name = taskInstance.Name,
                Type = "Append",
                State = "Released",
                Priority = taskInstance.Priority,
                IsBreak = taskInstance.IsBreak,
                IsPreempt = taskInstance.IsPreempt,
                IsLoop = taskInstance.IsLoop,
                Nodes = taskInstance.Nodes?.ToArray(),
                Edges = taskInstance.Edges?.ToArray()
            };
            result = task;
            return true;
        }

        /// <summary>
        /// Under the write lock, builds the task's processes from its template when it has none
        /// yet. Existing processes are left as they are.
        /// </summary>
        internal bool TryReleaseTaskInstance(TaskInstance taskInstance, out TaskInstance result)
        {
            return ExecuteTaskInstanceWrite(
                taskInstance,
                TryEnsureReleasedProcessesNoLock,
                out result);
        }

        /// <summary>
        /// Under the write lock, reapplies the task's Nodes and Edges overrides to its current
        /// processes. It returns false, without changing anything, when a process marked for
        /// removal has already started.
        /// </summary>
        internal bool TryReplaceTaskInstance(TaskInstance taskInstance, out TaskInstance result)
        {
            return ExecuteTaskInstanceWrite(
                taskInstance,
                ApplyProcessOverridesNoLock,
                out result);
        }

        /// <summary>
        /// Distributes a single task with no reserved cars, so the auto search may pick any
        /// eligible car.
        /// </summary>
        internal bool TryDistributeTaskInstance(TaskInstance taskInstance, out TaskInstance result)
        {
            return TryCommitTaskDistribution(taskInstance, PlanTaskDistribution(taskInstance, null), out result);
        }

        /// <summary>
        /// Planning step. The live task's state is captured and a copy is expanded inside the read
        /// lock, so the live instance is not modified. The car search then runs on the copy after
        /// the lock is released, which means the plan can be stale by commit time.
        /// </summary>
        private TaskDistributionPlan PlanTaskDistribution(
            TaskInstance taskInstance,
            IReadOnlySet<string>? reservedCarIds)
        {
            var snapshot = FlowService.CoreService.ReadLock(() =>
            {
                // Captured from the live task, not the copy, so IsCurrentPlanNoLock can later
                // detect any change made to the live task since planning.
                var state = TaskInstanceHelper.Capture(taskInstance);
                var task = SnapshotHelper.CopyTask(taskInstance);
                return (task, state, TryEnsureReleasedProcessesNoLock(task));
            });
            var task = snapshot.task;
            var state = snapshot.state;
            // Item3 is the result of building processes on the copy; without processes there is
            // nothing to distribute.
            if (!snapshot.Item3)
                return new TaskDistributionPlan(TaskResult.ReleaseTaskInstanceFaulted, state);
            var candidate = ResolveDistributionCandidateNoLock(CreateTaskDistributionContext(task, reservedCarIds));
            if (candidate.Car is null)
                return new TaskDistributionPlan(candidate.Result, state);
            // Only a Normal plan carries a car id, and that id is what the batch loop reserves.
            return new TaskDistributionPlan(TaskResult.Normal, state, candidate.Car.Id);
        }

        /// <summary>
        /// Runs under the write lock. A false Success means the plan went stale and the task was
        /// left untouched, so a later pass can retry it. A committed failure result returns false
        /// as well, but the task has been changed.
        /// </summary>
        private (bool Success, TaskInstance Result) CommitTaskDistributionNoLock(
            TaskInstance taskInstance,
            TaskDistributionPlan plan,
            DispatchValidation validation)
        {
            if (!IsCurrentPlanNoLock(taskInstance, plan))
                return (false, taskInstance);
            var core = FlowService.CoreService;
            // For a Normal plan, the validation gathered before the lock must still hold: the car
            // object is current, its execution version is unchanged, and the handler delegate is
            // the same reference. Otherwise the handler's decision no longer applies.
            if (plan.Result == TaskResult.Normal
                && (validation is null
                    || !core.DataService.IsCurrentCarNoLock(validation.Car)
                    || validation.Version != core.GetExecutionVersionNoLock(validation.Car)
                    || !ReferenceEquals(validation.Handler, core.DispatchValidationHandlers)))
                return (false, taskInstance);
            // Planning built processes only on a copy, so the live task is expanded here, just
            // before its state changes.
            if (!TryEnsureReleasedProcessesNoLock(taskInstance))
                return CommitDistributionResultNoLock(taskInstance, TaskResult.ReleaseTaskInstanceFaulted);
            if (plan.Result != TaskResult.Normal)
                return CommitDistributionResultNoLock(taskInstance, plan.Result);

            // Recaptures the state after the expansion above, so the recheck below doesn't count
            // the newly built processes as an outside change.
            plan = plan with { State = TaskInstanceHelper.Capture(taskInstance, plan.State) };
            // Re-evaluates the planned car against the live task, reusing the handler decision
            // stored in validation instead of calling the handler again while the write lock is
            // held.
            var candidate = ResolveExplicitDistributionCarNoLock(CreateTaskDistributionContext(taskInstance), plan.CarId, validation.Car, validation);
            if (!IsCurrentPlanNoLock(taskInstance, plan)
                || candidate.car is not null && !FlowService.CoreService.DataService.IsCurrentCarNoLock(candidate.car))
                return (false, taskInstance);
            if (candidate.car is null)
                return CommitDistributionResultNoLock(taskInstance, candidate.result);
            return CompleteTaskDistributionNoLock(taskInstance, candidate.car);
        }

        /// <summary>
        /// A plan is current only if all of the following hold: the task is still Released and
        /// enabled; its captured state equals the one stored in the plan; the cache still maps its
        /// Id to this same object; and, for a Normal plan, the task is either unbound or bound to
        /// the planned car.
        /// </summary>
        private bool IsCurrentPlanNoLock(TaskInstance task, TaskDistributionPlan plan)
        {
            return task.State == "Released"
                && task.IsEnable
                && TaskInstanceHelper.Capture(task, plan.State) == plan.State
                && FlowService.CoreService.DataService.TaskInstanceById.TryGetValue(task.Id, out var cached)
                && ReferenceEquals(cached, task)
                && (plan.Result != TaskResult.Normal
                    || string.IsNullOrWhiteSpace(task.CarId)
                    || task.CarId == plan.CarId);
        }

        /// <summary>
        /// Moves the task, every one of its processes and every action of each process to
        /// Distributed, in that order.
        /// </summary>
        private static void SetTaskInstanceDistributed(TaskInstance taskInstance)
        {
            taskInstance.TransitionTo(nameof(TaskState.Distributed));
            var taskInstanceProcesses = taskInstance.TaskInstanceProcesses;
            for (var processIndex = 0; processIndex < taskInstanceProcesses.Count; processIndex++)
            {
                var taskInstanceProcess = taskInstanceProcesses[processIndex];
                taskInstanceProcess.TransitionTo(nameof(TaskState.Distributed));
                var taskInstanceActions = taskInstanceProcess.TaskInstanceActions;
                for (var actionIndex = 0; actionIndex < taskInstanceActions.Count; actionIndex++)
                    taskInstanceActions[actionIndex].TransitionTo(nameof(TaskState.Distributed));
            }
        }

        /// <summary>
        /// Returns true only when at least one task was committed as distributed. Tasks whose
        /// failure result was recorded are not included in the result.
        /// </summary>
        internal bool TryDistributeTaskInstances(List<TaskInstance> taskInstances, out List<TaskInstance> result)
        {
            // An empty input returns false with an empty list, and no batch is opened.
            if (taskInstances.Count == 0)
            {
                result = [];
                return false;
            }

            var plans = new List<(TaskInstance Task, TaskDistributionPlan Plan)>(taskInstances.Count);
            var reservedCarIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (var taskInstance in taskInstances)
            {
                try
                {
                    // Example: tasks A and B both have no CarId. A plans car C1, so C1 is
                    // reserved. B's search then skips C1 and picks another car, or reports the car
                    // unavailable. Reservation applies only during planning.
                    var plan = PlanTaskDistribution(taskInstance, reservedCarIds);
                    plans.Add((taskInstance, plan));
                    if (plan.Result == TaskResult.Normal && !string.IsNullOrWhiteSpace(plan.CarId))
                        reservedCarIds.Add(plan.CarId!);
                }
                catch (Exception ex)
                {
                    FlowService.CoreService.Logger.LogError(
                        ex,
                        "任务分发预规划异常：编号[{TaskCode}] 标识[{TaskId}]。",
                        taskInstance.Code,
                        taskInstance.Id);
                }
            }

            var tasks = new List<TaskInstance>(taskInstances.Count);
            // A single runtime-state batch covers every commit and is disposed when the method
            // returns.
            using var runtimeBatch = FlowService.CoreService.BeginRuntimeStateBatch();
            foreach (var item in plans)
            {
                var taskInstance = item.Task;
                var plan = item.Plan;
                try
                {
                    // Each task commits on its own. One task's stale plan or exception doesn't
                    // stop the others.
                    if (TryCommitTaskDistribution(taskInstance, plan, out var committedTask))
                        tasks.Add(committedTask);
                }
                catch (Exception ex)
                {
                    FlowService.CoreService.Logger.LogError(
                        ex,
                        "任务分发项执行异常：编号[{TaskCode}] 标识[{TaskId}]。",
                        taskInstance.Code,
                        taskInstance.Id);
                }
            }

            result = tasks;
            return tasks.Count != 0;
        }

        /// <summary>
        /// Commits in three steps: read-lock gathering, the handler call with no lock held, then
        /// the write-lock commit that rechecks everything gathered.
        /// </summary>
        private bool TryCommitTaskDistribution(
            TaskInstance taskInstance,
            TaskDistributionPlan plan,
            out TaskInstance result)
        {
            var core = FlowService.CoreService;
            var validation = core.ReadLock(() =>
            {
                // Validation is null for non-Normal plans, stale plans or missing cars. The commit
                // then records the plan's failure result, or returns false when the plan claimed a
                // car.
                if (plan.Result != TaskResult.Normal
                    || !IsCurrentPlanNoLock(taskInstance, plan)
                    || plan.CarId is null
                    || !core.DataService.CarById.TryGetValue(plan.CarId, out var car))
                    return null;

                var handler = core.DispatchValidationHandlers;
                // The handler receives an expanded copy, so it sees the full process tree and
                // cannot modify the live instance.
                var candidate = handler is null
                    ? null
                    : SnapshotHelper.CopyTask(taskInstance);
                if (candidate is not null && !TryEnsureReleasedProcessesNoLock(candidate))
                    return null;

                return new DispatchValidation(car, core.GetExecutionVersionNoLock(car), handler, candidate);
            });
            // When no handler is registered, Decision stays null and Concurrent stays false.
            // EvaluateDispatchCar reads a null decision as neither a veto nor a grant of
            // concurrency.
            if (validation?.Handler is { } validationHandler)
            {
                var concurrent = false;
                // The concurrent flag is passed by reference so the handler can allow dispatch
                // alongside the car's current non-interruptible task.
                var decision = EventInvoker.InvokeDecision<TryValidateTaskInstanceDispatchHandler, TaskInstance, Car, bool>(
                    core.Logger,
                    validationHandler,
                    validation.Candidate,
                    validation.Car,
                    ref concurrent,
                    "TryValidateTaskInstanceDispatch",
                    InvokeDispatchValidationHandler);
                validation = validation with { Decision = decision, Concurrent = concurrent };
            }
            // Starts as the input instance so result is assigned even when the commit returns
            // early.
            TaskInstance committedTask = taskInstance;
            var success = core.WriteLock(() =>
            {
                var outcome = CommitTaskDistributionNoLock(taskInstance, plan, validation);
                committedTask = outcome.Result;
                return outcome.Success;
            });
            result = committedTask;
            return success;
        }

        /// <summary>
        /// Adapts the handler delegate to the callback shape EventInvoker.InvokeDecision expects,
        /// forwarding the by-reference flag.
        /// </summary>
        private static bool? InvokeDispatchValidationHandler(
            TryValidateTaskInstanceDispatchHandler handler,
            TaskInstance task,
            Car car,
            ref bool result)
        {
            return handler(task, car, ref result);
        }

        /// <summary>
        /// Binds the car and clears any Remark left by an earlier waiting or unavailable result.
        /// Runtime state is always marked as changed because the state transitions here always
        /// alter the task.
        /// </summary>
        private (bool Success, TaskInstance Result) CompleteTaskDistributionNoLock(
            TaskInstance taskInstance,
            Car car)
        {
            taskInstance.Car = car;
            taskInstance.CarId = car.Id;
            taskInstance.Remark = null;
            SetTaskInstanceDistributed(taskInstance);
            return FinalizeTaskDistribution(taskInstance, success: true, runtimeChanged: true);
        }

        /// <summary>
        /// Waiting for a start node and car-unavailable are retryable: only Remark is set, so the
        /// task stays Released for a later pass. Every other result faults the whole task tree,
        /// using the enum name as the reason.
        /// </summary>
        private (bool Success, TaskInstance Result) CommitDistributionResultNoLock(
            TaskInstance taskInstance,
            TaskResult taskResult)
        {
            var now = Clock.Now;
            var beforeState = TaskInstanceHelper.Capture(taskInstance);
            var resultText = Enum.GetName(taskResult);
            if (taskResult is TaskResult.TaskInstanceFindStartWaiting
                or TaskResult.TaskInstanceCarUnavailable)
            {
                taskInstance.Remark = resultText;
            }
            else
            {
                taskInstance.FinalizeFaultedTree(now, resultText);
            }

            // The runtime-changed flag is set only when the captured state differs after the
            // update.
            var runtimeChanged = beforeState != TaskInstanceHelper.Capture(taskInstance, beforeState);
            return FinalizeTaskDistribution(taskInstance, success: false, runtimeChanged);
        }

        /// <summary>
        /// Indexes are resynced on every outcome. Touch and the runtime-change mark happen only
        /// when something changed.
        /// </summary>
        private (bool Success, TaskInstance Result) FinalizeTaskDistribution(
            TaskInstance taskInstance,
            bool success,
            bool runtimeChanged)
        {
            FlowService.CoreService.DataService.SyncTaskInstanceIndexesNoLock(taskInstance);

            if (runtimeChanged)
            {
                taskInstance.Touch(Clock.Now);
                FlowService.CoreService.DataService.MarkTaskRuntimeStateChangedNoLock();
            }

            return (success, taskInstance);
        }

        /// <summary>
        /// Takes a copy of the pending list under the read lock, in priority order. The hook can
        /// replace that order or, by returning false, cancel the pass. A null decision or a null
        /// ordered list keeps the priority order.
        /// </summary>
        internal bool TryDistributePendingTaskInstances(out List<TaskInstance> result)
        {
            var tasks = FlowService.CoreService.ReadLock(() => new List<TaskInstance>(
                FlowService.CoreService.DataService.GetDistributeTaskInstancesByPriorityNoLock()));
            List<TaskInstance>? orderedTasks = null;
            var orderDecision = FlowService.CoreService.OnTryOrderDistributeTaskInstances(tasks, ref orderedTasks);
            if (orderDecision == false)
            {
                result = [];
                return false;
            }
            if (orderedTasks is not null)
                tasks = orderedTasks;
            return TryDistributeTaskInstances(tasks, out result);
        }

        /// <summary>
        /// The hook decides first when it returns a value. By default, the start node comes from
        /// the process with the lowest SortNumber among those that have either a node or an edge
        /// with a start node.
        /// </summary>
        internal bool TryTaskInstanceFindStart(TaskInstance taskInstance, out Node? result)
        {
            result = null;
            var decision = FlowService.CoreService.OnTryTaskInstanceFindStart(taskInstance, ref result);
            if (decision.HasValue)
                return decision.Value;

            var minSortNumber = double.MaxValue;
            var taskInstanceProcesses = taskInstance.TaskInstanceProcesses;
            for (var processIndex = 0; processIndex < taskInstanceProcesses.Count; processIndex++)
            {
                var taskInstanceProcess = taskInstanceProcesses[processIndex];
                var candidate = taskInstanceProcess.Node ?? taskInstanceProcess.Edge?.StartNode;
                // Example: SortNumbers 3 (node N3), 1 (edge with start S1) and 2 (no node or edge)
                // give S1. The comparison is strict, so on equal SortNumbers the earlier process
                // wins.
                if (candidate != null && taskInstanceProcess.SortNumber < minSortNumber)
                {
                    result = candidate;
                    minSortNumber = taskInstanceProcess.SortNumber;
                }
            }

            return result != null;
        }

        internal bool TryTaskInstanceFindCar(TaskInstance taskInstance, Node node, out Car? result)
        {
            // The context is built without reservations, so every car of a suitable type can be
            // considered.
            var search = SearchTaskInstanceCar(CreateTaskDistributionContext(taskInstance), node);
            result = search.car;
            return search.success;
        }

        /// <summary>
        /// The hooked flag reports whether the hook supplied the answer. hasCandidate tells "cars
        /// exist but none fits" apart from "no car at all".
        /// </summary>
        private (bool success, Car? car, bool hasCandidate, bool hooked) SearchTaskInstanceCar(
            TaskDistributionContext context,
            Node node)
        {
            Car? result = null;
            var hasCandidate = false;
            var taskInstance = context.TaskInstance;
            var decision = FlowService.CoreService.OnTryTaskInstanceFindCar(taskInstance, node, ref result, ref hasCandidate);
            if (decision.HasValue)
                return (decision.Value, result, hasCandidate, true);
            return SearchTaskInstanceCarDefault(context, node);
        }

        /// <summary>
        /// Runs the built-in search and bypasses the find-car hook.
        /// </summary>
        internal bool TryTaskInstanceFindCarDefault(TaskInstance taskInstance, Node node, out Car? result, out bool hasCandidate)
        {
            var search = SearchTaskInstanceCarDefault(CreateTaskDistributionContext(taskInstance), node);
            result = search.car;
            hasCandidate = search.hasCandidate;
            return search.success;
        }

        private (bool success, Car? car, bool hasCandidate, bool hooked) SearchTaskInstanceCarDefault(
            TaskDistributionContext context,
            Node node)
        {
            var taskInstance = context.TaskInstance;
            // The route service gets the loss for each candidate car, or -1 for a car
            // EvaluateDispatchCar rejects. Losses are 0 for an idle car or a concurrency grant,
            // and 1,000,000 or 1,000,001 when the task would preempt.
            var success = FlowService.CoreService.RouteService.TryGetCar(node, car =>
            {
                var candidate = EvaluateDispatchCar(context, car);
                return candidate.Candidate ? candidate.Loss : -1;
            }, taskInstance.CarTypeId, out var result, out var hasCandidate);
            return (success, result, hasCandidate, false);
        }

        /// <summary>
        /// Success is always true here. The TaskResult carries the outcome, and a missing start
        /// node maps to the retryable waiting result.
        /// </summary>
        private (bool Success, Car? car, TaskResult result) ResolveDistributionCarByStartNoLock(
            TaskDistributionContext context)
        {
            var taskInstance = context.TaskInstance;
            if (!TryTaskInstanceFindStart(taskInstance, out var node) || node is null)
                return (true, null, TaskResult.TaskInstanceFindStartWaiting);

            var search = SearchTaskInstanceCar(context, node);
            if (search.success && search.car is not null)
            {
                // The hook may return a car reserved by an earlier plan, so reservation is checked
                // again here.
                if (IsReservedAutoSelection(context, search.car))
                    return (true, null, TaskResult.TaskInstanceCarUnavailable);
                return (true, search.car, TaskResult.Normal);
            }

            // When some candidate existed, the result is retryable (car unavailable); when none
            // existed, the task is faulted as not finding a car.
            return (true, null, search.hasCandidate
                ? TaskResult.TaskInstanceCarUnavailable
                : TaskResult.TaskInstanceFindCarFaulted);
        }

        /// <summary>
        /// When no car is resolved, default means "not found" and sends the caller on to the
        /// start-node search. A bound car object or id that cannot be resolved is treated as a
        /// fault instead.
        /// </summary>
        private (bool found, Car? car, TaskResult result) ResolveExplicitDistributionCarNoLock(
            TaskDistributionContext context,
            string? carId,
            Car? car = null,
            DispatchValidation? validation = null)
        {
            if (car is null && !string.IsNullOrWhiteSpace(carId))
            {
                // The commit path always passes a car, so this lookup, with its own read lock, is
                // reached only during planning.
                car = FlowService.CoreService.ReadLock(() =>
                    FlowService.CoreService.DataService.CarById.TryGetValue(carId, out var cachedCar)
                        ? cachedCar
                        : null);
            }
            if (car is null)
                return context.TaskInstance.Car is not null || !string.IsNullOrWhiteSpace(carId)
                    ? (true, null, TaskResult.TaskInstanceFindCarFaulted)
                    : default;

            var candidate = EvaluateDispatchCar(context, car, validation);
            // A rejected explicit car still reports found, so a task bound to a car never falls
            // back to searching for another one.
            return candidate.Candidate
                ? (true, car, TaskResult.Normal)
                : (true, null, candidate.Result);
        }

        /// <summary>
        /// An explicit binding takes precedence. Only unbound tasks search from their start node.
        /// </summary>
        private (bool Found, Car? Car, TaskResult Result) ResolveDistributionCandidateNoLock(
            TaskDistributionContext context)
        {
            var taskInstance = context.TaskInstance;

            var explicitCar = ResolveExplicitDistributionCarNoLock(context, taskInstance.CarId, taskInstance.Car);
            if (explicitCar.found)
                return explicitCar;

            return ResolveDistributionCarByStartNoLock(context);
        }

        /// <summary>
        /// Shared by the standby, charge and avoid builders. The handler picks the target for the
        /// car; the edge queue it also returns is ignored here.
        /// </summary>
        private bool TryGetSystemTaskInstance<TTarget>(
            Car car,
            Func<TTarget, double> evaluator,
            TryGetSystemTargetHandler<TTarget> getTargetHandler,
            Func<TTarget, string> codeSelector,
            Func<TTarget, string?> nodeIdSelector,
            string taskTemplateCode,
            string taskType,
            Func<string, string> nameBuilder,
            out TaskInstance? result)
            where TTarget : class
        {
            result = null;
            if (!getTargetHandler(car, evaluator, out var target, out _) || target == null)
                return false;

            var targetCode = codeSelector(target);
            return TryCreateSystemTaskInstance(
                car,
                taskTemplateCode,
                taskType,
                targetCode,
                nameBuilder(targetCode),
                nodeIdSelector(target),
                out result);
        }

        /// <summary>
        /// Applies the template snapshot first. A task that already has processes is left as it is.
        /// Without a template the task cannot be expanded. After building, overrides are applied
        /// and the children are sorted. The result is false if the template has no processes or the
        /// overrides removed all of them.
        /// </summary>
        private bool TryEnsureReleasedProcessesNoLock(TaskInstance taskInstance)
        {
            FlowService.CoreService.DataService.ApplyTaskTemplateSnapshotNoLock(taskInstance);
            if (taskInstance.TaskInstanceProcesses.Count > 0)
                return true;
            if (taskInstance.TaskTemplate is not { } taskTemplate)
                return false;
            taskInstance.TaskInstanceProcesses = CreateReleasedProcesses(taskInstance);
            // Freshly built processes are all Released, so the override check cannot reject them.
            // Its return value is ignored here.
            ApplyProcessOverridesNoLock(taskInstance);
            DataService.SortTaskInstanceChildrenNoLock(taskInstance);
            return taskInstance.TaskInstanceProcesses.Count != 0;
        }

        private static List<TaskInstanceProcess> CreateReleasedProcesses(TaskInstance taskInstance)
        {
            // The caller has already checked that TaskTemplate is set, which makes the
            // null-forgiving access valid.
            var taskTemplateProcesses = taskInstance.TaskTemplate!.TaskTemplateProcesses;
            var taskInstanceProcesses = new List<TaskInstanceProcess>(taskTemplateProcesses.Count);

            for (var index = 0; index < taskTemplateProcesses.Count; index++)
                taskInstanceProcesses.Add(CreateReleasedProcess(taskInstance, taskTemplateProcesses[index]));

            return taskInstanceProcesses;
        }

        private static TaskInstanceProcess CreateReleasedProcess(
            TaskInstance taskInstance,
            TaskTemplateProcess taskTemplateProcess)
        {
            // Each instance process copies the template process's node, edge and SortNumber and
            // starts in Released.
            var process = new TaskInstanceProcess
            {
                TaskInstanceId = taskInstance.Id,
                TaskInstance = taskInstance,
                NodeId = taskTemplateProcess.NodeId,
                EdgeId = taskTemplateProcess.EdgeId,
                Code = taskTemplateProcess.Code,
                Name = taskTemplateProcess.Name,
                Type = taskTemplateProcess.Type,
                Node = taskTemplateProcess.Node,
                Edge = taskTemplateProcess.Edge,
                SortNumber = taskTemplateProcess.SortNumber,
                State = nameof(TaskState.Released),
            };
            process.TaskInstanceActions = CreateReleasedActions(process, taskTemplateProcess);
            return process;
        }

        private static List<TaskInstanceAction> CreateReleasedActions(
            TaskInstanceProcess taskInstanceProcess,
            TaskTemplateProcess taskTemplateProcess)
        {
            var taskTemplateActions = taskTemplateProcess.TaskTemplateActions;
            var taskInstanceActions = new List<TaskInstanceAction>(taskTemplateActions.Count);

            for (var index = 0; index < taskTemplateActions.Count; index++)
                taskInstanceActions.Add(CreateReleasedAction(taskInstanceProcess, taskTemplateActions[index]));

            return taskInstanceActions;
        }

        private static TaskInstanceAction CreateReleasedAction(
            TaskInstanceProcess taskInstanceProcess,
            TaskTemplateAction taskTemplateAction)
        {
            // Each action copies its type, description, blocking type and order from the template
            // and starts in Released.
            var action = new TaskInstanceAction
            {
                TaskInstanceProcessId = taskInstanceProcess.Id,
                TaskInstanceProcess = taskInstanceProcess,
                ActionType = taskTemplateAction.ActionType,
                ActionDescription = taskTemplateAction.ActionDescription,
                BlockingType = taskTemplateAction.BlockingType,
                SortNumber = taskTemplateAction.SortNumber,
                State = nameof(TaskState.Released),
            };
            action.TaskInstanceParameters = CreateReleasedParameters(action, taskTemplateAction);
            return action;
        }

        private static List<TaskInstanceParameter> CreateReleasedParameters(
            TaskInstanceAction taskInstanceAction,
            TaskTemplateAction taskTemplateAction)
        {
            var taskTemplateParameters = taskTemplateAction.TaskTemplateParameters;
            var taskInstanceParameters = new List<TaskInstanceParameter>(taskTemplateParameters.Count);
            // Keys are trimmed; blank keys are skipped; duplicate keys, compared
            // case-insensitively, keep the first entry. Example: "Speed", " speed " and "" produce
            // one parameter with key "Speed".
            var parameterKeys = new HashSet<string>(taskTemplateParameters.Count, StringComparer.OrdinalIgnoreCase);
            for (var index = 0; index < taskTemplateParameters.Count; index++)
            {
                var taskTemplateParameter = taskTemplateParameters[index];
                var key = taskTemplateParameter.Key?.Trim();
                if (string.IsNullOrWhiteSpace(key) || !parameterKeys.Add(key))
                    continue;
                taskInstanceParameters.Add(new TaskInstanceParameter
                {
                    ActionId = taskInstanceAction.Id,
                    TaskInstanceAction = taskInstanceAction,
                    Key = key,
                    Value = taskTemplateParameter.Value,
                    SortNumber = taskTemplateParameter.SortNumber,
                });
            }
            return taskInstanceParameters;
        }

        /// <summary>
        /// Nodes[i] and Edges[i] apply to process i. "-" removes the process, "#" or a missing
        /// entry keeps its current value, and any other key replaces it. Only the first min(process
        /// count, longer array length) processes are affected.
        /// </summary>
        private bool ApplyProcessOverridesNoLock(TaskInstance task)
        {
            var processes = task.TaskInstanceProcesses;
            var overrideCount = Math.Min(processes.Count, Math.Max(task.Nodes?.Length ?? 0, task.Edges?.Length ?? 0));

            // 先执行非破坏性验证。
            for (var index = 0; index < overrideCount; index++)
            {
                if (index >= (task.Nodes?.Length ?? 0) || task.Nodes![index] != "-")
                {
                    if (index >= (task.Edges?.Length ?? 0) || task.Edges![index] != "-")
                        continue;
                }

                if (processes[index].State != nameof(TaskState.Released)
                    && !processes[index].State.IsTaskInstanceProcessStopState()
                    || processes[index].TaskInstanceActions.Exists(action => action.State != nameof(TaskState.Released)
                        && !action.State.IsTaskInstanceActionStopState()))
                    return false;
            }
            // Kept processes are shifted down to writeIndex in place, so removals don't reorder
            // the surviving processes.
            var writeIndex = 0;

            for (var index = 0; index < overrideCount; index++)
            {
                string? nodeKey = index < (task.Nodes?.Length ?? 0) ? task.Nodes![index] : null;
                string? edgeKey = index < (task.Edges?.Length ?? 0) ? task.Edges![index] : null;
                if (nodeKey == "-" || edgeKey == "-")
                    continue;

                var process = processes[index];

                // A key that FindNodeByKey or FindEdgeByKey cannot resolve leaves the process's
                // current node or edge unchanged.
                if (nodeKey is not null and not "#"
                    && FlowService.CoreService.FindNodeByKey(nodeKey) is { } node)
                {
                    process.Node = node;
                    process.NodeId = node.Id;
                }
                if (edgeKey is not null and not "#"
                    && FlowService.CoreService.FindEdgeByKey(edgeKey) is { } edge)
                {
                    process.Edge = edge;
                    process.EdgeId = edge.Id;
                }

                processes[writeIndex++] = process;
            }

            // Example: with four processes and Nodes ["A","-","#"], overrideCount is 3. Process 0
            // gets node A, process 1 is skipped and process 2 moves to index 1. RemoveRange(2,1)
            // drops the stale slot, giving [p0, p2, p3].
            if (writeIndex < overrideCount)
                processes.RemoveRange(writeIndex, overrideCount - writeIndex);
            return true;
        }

        private static string? ResolveResourceId(string? id, string? fallbackId)
        {
            // A blank id, whether empty or whitespace only, falls back to the node object's id.
            return string.IsNullOrWhiteSpace(id) ? fallbackId : id;
        }

        /// <summary>
        /// Returns false when there is no target node id or when the template code does not
        /// resolve. The new task is not stored, and it has no CarTypeId, so any car type passes the
        /// type check.
        /// </summary>
        private bool TryCreateSystemTaskInstance(
            Car car,
            string taskTemplateCode,
            string taskType,
            string targetCode,
            string taskName,
            string? nodeId,
            out TaskInstance? result)
        {
            result = null;
            if (string.IsNullOrWhiteSpace(nodeId))
                return false;

            var taskTemplate = FlowService.CoreService.ReadLock(() =>
                FlowService.CoreService.DataService.TryResolveTaskTemplateReferenceNoLock(taskTemplateCode, out var cachedTemplate)
                    ? cachedTemplate
                    : null);
            if (taskTemplate is null)
                return false;

            var task = new TaskInstance();
            task.TaskTemplateId = taskTemplate.Id;
            task.TaskTemplateCode = taskTemplate.Code;
            task.TaskTemplate = taskTemplate;
            task.CarId = car.Id;
            // Example: car "C1" and target "S3" give the code "C1=>S3".
            task.Code = $"{car.Code}=>{targetCode}";
            task.Name = taskName;
            task.Type = taskType;
            task.State = nameof(TaskState.Released);
            task.IsLoop = taskTemplate.IsLoop;
            // A single node override points the first template process at the target node once
            // processes are built.
            task.Nodes = [nodeId];
            result = task;
            return true;
        }

        private TaskDistributionContext CreateTaskDistributionContext(
            TaskInstance taskInstance,
            IReadOnlySet<string>? reservedCarIds = null)
        {
            // The priority is read once per context, and every car evaluation in that search
            // compares against it.
            return new TaskDistributionContext(taskInstance, reservedCarIds, taskInstance.GetPriority());
        }

        /// <summary>
        /// Checks run in this order: reservation, basic validation, the validation decision, basic
        /// validation again (the hook may have changed the car), then the car's current task. The
        /// returned loss ranks acceptable cars.
        /// </summary>
        private (bool Candidate, double Loss, TaskResult Result) EvaluateDispatchCar(
            TaskDistributionContext context,
            Car car,
            DispatchValidation? validation = null)
        {
            var taskInstance = context.TaskInstance;
            if (IsReservedAutoSelection(context, car))
                return (false, -1, TaskResult.TaskInstanceCarUnavailable);

            var result = ValidateDispatchCar(taskInstance, car);
            if (result != TaskResult.Normal)
                return (false, -1, result);

            var concurrent = validation?.Concurrent ?? false;
            // With a validation record, its stored decision is used even when that decision is
            // null, so the live hook is never called under the write lock.
            var decision = validation is not null
                ? validation.Decision
                : FlowService.CoreService.OnTryValidateTaskInstanceDispatch(taskInstance, car, ref concurrent);
            if (decision == false)
                return (false, -1, TaskResult.TaskInstanceCarUnavailable);

            result = ValidateDispatchCar(taskInstance, car);
            if (result != TaskResult.Normal)
                return (false, -1, result);

            var validationConcurrent = decision == true && concurrent;
            var currentTask = car.CurrTaskInstance;
            // The car's current task blocks dispatch unless it is this same task (same reference
            // or Id), it is in an interruptible state, or the handler granted concurrency.
            if (currentTask is not null
                && !ReferenceEquals(currentTask, taskInstance)
                && !string.Equals(currentTask.Id, taskInstance.Id, StringComparison.Ordinal)
                && !currentTask.IsInterruptibleState()
                && !validationConcurrent)
                return (false, -1, TaskResult.TaskInstanceCarUnavailable);

            // An idle car, or a concurrency grant, is a candidate at zero loss.
            if (currentTask is null || validationConcurrent)
                return (true, 0, TaskResult.Normal);

            // Preemption requires the new task's effective preempt flag, a current task that can
            // be interrupted and a strictly higher new priority. Example: with equal priorities of
            // 5, the new task does not preempt.
            var canPreempt = taskInstance.GetEffectiveIsPreempt()
                && currentTask.CanBeInterrupted()
                && currentTask.GetPriority() < context.TaskPriority;
            if (!canPreempt)
                return (false, -1, TaskResult.TaskInstanceCarUnavailable);

            // Cars whose current task is in the interrupt-holding state score one point higher.
            var loss = 1_000_000 + (currentTask.IsInterruptHoldingState() ? 1 : 0);
            return (true, loss, TaskResult.Normal);
        }

        /// <summary>
        /// Charge tasks skip the battery check. Other tasks need the battery at or above both the
        /// car's own minimum and the global minimum. Example: battery 30 with minimums 20 and 35
        /// makes the car unavailable.
        /// </summary>
        private TaskResult ValidateDispatchCar(TaskInstance task, Car car)
        {
            if (!car.IsDispatchable())
                return TaskResult.TaskInstanceCarUnavailable;
            // A car of the wrong type is a fault, not a retryable unavailability.
            if (task.CarTypeId is not null && task.CarTypeId != car.CarTypeId)
                return TaskResult.TaskInstanceFindCarFaulted;
            if (task.Type == ChargeTaskTemplateCode
                || car.Battery >= car.MinBattery && car.Battery >= FlowService.CoreService.RuntimeConfig.CarMinBattery)
                return TaskResult.Normal;

            return TaskResult.TaskInstanceCarUnavailable;
        }

        /// <summary>
        /// Reservation applies only to tasks with no bound CarId and only when at least one car is
        /// reserved.
        /// </summary>
        private static bool IsReservedAutoSelection(TaskDistributionContext context, Car car)
            => context.ReservedCarIds is { Count: > 0 } reservedCarIds
                && string.IsNullOrWhiteSpace(context.TaskInstance.CarId)
                && context.ReservedCarIds.Contains(car.Id);

        /// <summary>
        /// Under the write lock, runs the mutation. Touch, index sync and the runtime-change mark
        /// happen only when the mutation reports a change, the captured state differs, and this
        /// exact instance is the cached one. A detached instance is modified but not indexed. The
        /// mutation's own result is what gets returned.
        /// </summary>
        private bool ExecuteTaskInstanceWrite(
            TaskInstance taskInstance,
            Func<TaskInstance, bool> mutation,
            out TaskInstance result)
        {
            var success = FlowService.CoreService.WriteLock(() =>
            {
                var beforeState = TaskInstanceHelper.Capture(taskInstance);
                var changed = mutation(taskInstance);
                var data = FlowService.CoreService.DataService;
                if (changed
                    && beforeState != TaskInstanceHelper.Capture(taskInstance, beforeState)
                    && data.TaskInstanceById.TryGetValue(taskInstance.Id, out var cached)
                    && ReferenceEquals(cached, taskInstance))
                {
                    taskInstance.Touch(Clock.Now);
                    data.SyncTaskInstanceIndexesNoLock(taskInstance);
                    data.MarkTaskRuntimeStateChangedNoLock();
                }
                return changed;
            });
            result = taskInstance;
            return success;
        }

        /// <summary>
        /// Inputs for one car search: the task, the ids reserved in this batch, and the task's
        /// priority computed once.
        /// </summary>
        private readonly record struct TaskDistributionContext(
            TaskInstance TaskInstance,
            IReadOnlySet<string>? ReservedCarIds,
            double TaskPriority);
        /// <summary>
        /// State is the live task's state captured at planning. CarId is set only for Normal plans.
        /// </summary>
        private readonly record struct TaskDistributionPlan(
            TaskResult Result, TaskInstanceHelper.TaskState State, string? CarId = null);
        /// <summary>
        /// Version and Handler are compared again under the write lock. Decision and Concurrent are
        /// filled in after the handler runs outside the lock.
        /// </summary>
        private sealed record DispatchValidation(Car Car, object Version,
            TryValidateTaskInstanceDispatchHandler? Handler, TaskInstance? Candidate,
            bool? Decision = null, bool Concurrent = false);

        /// <summary>
        /// The shape of the core service's standby, charge and avoid lookups: the car and a scoring
        /// function go in, and a target and an edge queue come out.
        /// </summary>
        private delegate bool TryGetSystemTargetHandler<TTarget>(
            Car car,
            Func<TTarget, double> evaluator,
            out TTarget? target,
            out Queue<Edge>? edges)
            where TTarget : class;
    }
}
