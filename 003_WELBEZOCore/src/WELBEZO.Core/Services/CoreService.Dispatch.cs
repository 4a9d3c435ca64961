/*
 * Gives the rest of the program one place to call dispatch, traffic-avoid and car-state
 * operations, and one place to run optional decision handlers. The public and internal
 * pass-through methods hand their arguments unchanged to collaborator objects (FlowTasks,
 * TrafficService, TrafficAvoid, CarData, CarInstant, CarFlows, CarEvents) and return whatever
 * those produce. The internal On... methods run the matching handler delegate through
 * EventInvoker.InvokeDecision, InvokeResourceDecision or InvokePreemptDecision. The ref result
 * arguments are passed straight to those invokers, and the nullable outcome comes back unchanged.
 * Each static lambda turns the invoker's generic call into the handler's own parameter list, and
 * being static it cannot capture any state.
 */
using Common.Service;
using WELBEZO.Core.Services;
using WELBEZO.Core.Services.Cars;
using WELBEZO.Core.Services.Flows;
using WELBEZO.Core.Services.Traffics;
using WELBEZO.Core.Utility;
using WELBEZO.Data.Models.Base;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Flow;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Threading.Channels;

namespace WELBEZO.Core.Services;

public partial class CoreService : ICoreService
{
	#region [TryGet...]

	/// <summary>
	/// The evaluator is passed to FlowTasks untouched, so how it scores Avoid candidates and which
	/// one wins is decided there, not here.
	/// </summary>
	public bool TryGetAvoidTaskInstance
		(Car car, Func<Avoid, double> evaluator, out TaskInstance result)
	{
		return FlowTasks.TryGetAvoidTaskInstance(car, evaluator, out result);
	}

	/// <summary>
	/// This method and the release and replace methods below return FlowTasks' bool and out result
	/// exactly as given, with no checks of their own.
	/// </summary>
	public bool TryGetAppendTaskInstance
		(TaskInstance taskInstance, out TaskInstance result)
	{
		return FlowTasks.TryGetAppendTaskInstance(taskInstance, out result);
	}

	public bool TryReleaseTaskInstance
		(TaskInstance taskInstance, out TaskInstance result)
	{
		return FlowTasks.TryReleaseTaskInstance(taskInstance, out result);
	}

	public bool TryReplaceTaskInstance
		(TaskInstance taskInstance, out TaskInstance result)
	{
		return FlowTasks.TryReplaceTaskInstance(taskInstance, out result);
	}
	#endregion



	#region [TryDistribute...]

	public bool TryDistributeTaskInstance(TaskInstance taskInstance, out TaskInstance result)
		=> FlowTasks.TryDistributeTaskInstance(taskInstance, out result);

	/// <summary>
	/// The list overload returns a separate out list, and which input items end up in it is decided
	/// by FlowTasks.
	/// </summary>
	public bool TryDistributeTaskInstances(List<TaskInstance> taskInstances, out List<TaskInstance> result)
		=> FlowTasks.TryDistributeTaskInstances(taskInstances, out result);

	/// <summary>
	/// Takes no input, so which task instances count as pending is left to FlowTasks.
	/// </summary>
	public bool TryDistributePendingTaskInstances(out List<TaskInstance> result)
		=> FlowTasks.TryDistributePendingTaskInstances(out result);

	/// <summary>
	/// The public name and the FlowTasks method name use a different word order. The extra out
	/// flag, hasCandidate, is filled by FlowTasks next to the Car result.
	/// </summary>
	public bool TryFindTaskInstanceCarDefault
		(TaskInstance taskInstance, Node node, out Car result, out bool hasCandidate)
		=> FlowTasks.TryTaskInstanceFindCarDefault(taskInstance, node, out result, out hasCandidate);

	#endregion [TryDistribute...]

	#region [TryTrafficAvoid]

	/// <summary>
	/// Goes through TrafficService, while the unilateral and mutual variants below call
	/// TrafficAvoid directly and skip any step TrafficService adds.
	/// </summary>
	public bool TryTrafficAvoid(CarTraffic carTraffic, out TaskInstance result)
		=> TrafficService.TryExecuteTrafficAvoid(carTraffic, out result);

	/// <summary>
	/// Always passes false as the third argument, so callers of this overload cannot choose that
	/// option. The int comes back from TrafficService unchanged.
	/// </summary>
	public int ProcessTrafficAvoids(List<CarTraffic> carTraffics, out List<TaskInstance> result)
		=> TrafficService.ProcessTrafficAvoids(carTraffics, out result, false);

	/// <summary>
	/// Takes no CarTraffic list, so which traffic entries are processed is up to TrafficService.
	/// </summary>
	public int ProcessTrafficAvoids(out List<TaskInstance> result)
		=> TrafficService.ProcessTrafficAvoids(out result);

	public bool TryTrafficAvoidUnilateral(CarTraffic carTraffic, out TaskInstance result)
		=> TrafficAvoid.TryExecuteTrafficAvoidUnilateral(carTraffic, out result);

	public bool TryTrafficAvoidMutual(CarTraffic carTraffic, out TaskInstance result)
		=> TrafficAvoid.TryExecuteTrafficAvoidMutual(carTraffic, out result);

	#endregion [TryTrafficAvoid]

	#region [RefreshLoad]

	public bool RefreshInstantActionSelection(Car car)
		=> CarData.RefreshInstantActionSelection(car);

	public bool RefreshTaskSelection(Car car)
		=> CarData.RefreshTaskSelection(car);

	/// <summary>
	/// The second argument to CarData.LoadExecutionState is fixed at true here.
	/// </summary>
	public bool LoadExecutionState(Car car)
		=> CarData.LoadExecutionState(car, true);

	#endregion [RefreshLoad]

	#region [SetCarInstantAction]

	/// <summary>
	/// Passes the car to CarInstant and returns its bool unchanged.
	/// </summary>
	public bool SetCarInstantAction(Car car)
		=> CarInstant.SetCarInstantAction(car);


	#endregion [SetCarInstantAction]

	/// <summary>
	/// The SetTaskInstance, SetTaskInstanceProcess and SetTaskInstanceAction wrappers all pass the
	/// car to CarFlows and return its bool unchanged.
	/// </summary>
	public bool SetTaskInstance
		(Car car)
	{
		return CarFlows.SetTaskInstance(car);
	}

	public bool SetTaskInstanceProcess
		(Car car)
	{
		return CarFlows.SetTaskInstanceProcess(car);
	}

	/// <summary>
	/// The taskInstanceProcess argument is passed along with the car, so the target comes from that
	/// process.
	/// </summary>
	public bool TryRebuildRouteToTaskProcessTarget(Car car, TaskInstanceProcess taskInstanceProcess)
		=> CarFlows.TryRebuildRouteToTaskProcessTarget(car, taskInstanceProcess);

	public bool TryRebuildBlockedRoute(Car car)
		=> CarFlows.TryRebuildBlockedRoute(car);

	public bool SetTaskInstanceAction
		(Car car)
	{
		return CarFlows.SetTaskInstanceAction(car);
	}

	#region [OnTry...]
	/// <summary>
	/// prevCar is passed by ref, so CarEvents can update the caller's own CarEventState variable in
	/// place instead of a copy.
	/// </summary>
	internal void SetEvent(Car currCar, ref CarEventState prevCar)
		=> CarEvents.SetEvent(currCar, ref prevCar);

	/// <summary>
	/// The handler name from nameof is passed along with Logger, so the invoker can tell which
	/// handler it is running.
	/// </summary>
	internal bool? OnTryGetPlanRouteExecute(Car car, Node startNode, Node endNode, ref Queue<Edge> result)
	{
		return EventInvoker.InvokeDecision(Logger, TryGetPlanRouteExecute, car, startNode, endNode, ref result, nameof(TryGetPlanRouteExecute),
			static (handler, arg1, arg2, arg3, ref value) => handler(arg1, arg2, arg3, ref value));
	}

	/// <summary>
	/// Reads six handler fields each time it is accessed, so it reflects what is assigned at that
	/// moment, typed as plain Delegate. It leaves out the avoid variants and the Route2 and Route3
	/// handlers.
	/// </summary>
	internal (Delegate? TryGetPlanNextEdgeExecute, Delegate? TryGetPlanNextNodeExecute, Delegate? TryGetPlanNextEnvelopeExecute, Delegate? TryGetPlanNextEdgesExecute, Delegate? TryGetPlanRouteExecute, Delegate? TryGetRouteExecute) RoutePolicy
		=> (TryGetPlanNextEdgeExecute, TryGetPlanNextNodeExecute, TryGetPlanNextEnvelopeExecute, TryGetPlanNextEdgesExecute, TryGetPlanRouteExecute, TryGetRouteExecute);
	/// <summary>
	/// True as soon as a TryConfigureTrafficAvoidOptions handler is assigned.
	/// </summary>
	internal bool HasTrafficOptionsDecision => TryConfigureTrafficAvoidOptions is not null;

	/// <summary>
	/// Counts only the next-step handlers: edges, edge, node and envelope, in both plan and
	/// avoid-plan forms. A car with only a route-level handler, such as TryGetPlanRouteExecute or
	/// TryGetRouteExecute, makes this false.
	/// </summary>
	internal bool HasRouteDecisions => TryGetPlanNextEdgesExecute is not null || TryGetPlanNextEdgeExecute is not null || TryGetPlanNextNodeExecute is not null || TryGetPlanNextEnvelopeExecute is not null || TryGetAvoidPlanNextEdgesExecute is not null || TryGetAvoidPlanNextEdgeExecute is not null || TryGetAvoidPlanNextNodeExecute is not null || TryGetAvoidPlanNextEnvelopeExecute is not null;

	/// <summary>
	/// The multi-edge lookup calls EventInvoker directly, while the single edge, node and envelope
	/// lookups below go through InvokeResourceDecision with the same argument shape.
	/// </summary>
	internal bool? OnTryGetPlanNextEdgesExecute(Car car, Node currNode, ref IReadOnlyList<Edge> result)
	{
		return EventInvoker.InvokeDecision(Logger, TryGetPlanNextEdgesExecute, car, currNode, ref result, nameof(TryGetPlanNextEdgesExecute),
			static (handler, arg1, arg2, ref value) => handler(arg1, arg2, ref value));
	}

	/// <summary>
	/// nextEdge is the proposed edge, and the handler may replace it through the ref result.
	/// </summary>
	internal bool? OnTryGetPlanNextEdgeExecute(Car car, Edge nextEdge, ref Edge result)
		=> InvokeResourceDecision(TryGetPlanNextEdgeExecute, car, nextEdge, ref result, nameof(TryGetPlanNextEdgeExecute),
			static (handler, arg1, arg2, ref value) => handler(arg1, arg2, ref value));

	internal bool? OnTryGetPlanNextNodeExecute(Car car, Node nextNode, ref Node result)
		=> InvokeResourceDecision(TryGetPlanNextNodeExecute, car, nextNode, ref result, nameof(TryGetPlanNextNodeExecute),
			static (handler, arg1, arg2, ref value) => handler(arg1, arg2, ref value));

	internal bool? OnTryGetPlanNextEnvelopeExecute(Car car, Edge nextEdge, ref Edge result)
		=> InvokeResourceDecision(TryGetPlanNextEnvelopeExecute, car, nextEdge, ref result, nameof(TryGetPlanNextEnvelopeExecute),
			static (handler, arg1, arg2, ref value) => handler(arg1, arg2, ref value));

	/// <summary>
	/// Mirrors the plan-route method but runs its own avoid handler, so assigning one of the two
	/// does not affect the other.
	/// </summary>
	internal bool? OnTryGetAvoidPlanRouteExecute(Car car, Node startNode, Node endNode, ref Queue<Edge> result)
	{
		return EventInvoker.InvokeDecision(Logger, TryGetAvoidPlanRouteExecute, car, startNode, endNode, ref result, nameof(TryGetAvoidPlanRouteExecute),
			static (handler, arg1, arg2, arg3, ref value) => handler(arg1, arg2, arg3, ref value));
	}

	internal bool? OnTryGetAvoidPlanNextEdgesExecute(Car car, Node currNode, ref IReadOnlyList<Edge> result)
	{
		return EventInvoker.InvokeDecision(Logger, TryGetAvoidPlanNextEdgesExecute, car, currNode, ref result, nameof(TryGetAvoidPlanNextEdgesExecute),
			static (handler, arg1, arg2, ref value) => handler(arg1, arg2, ref value));
	}

	internal bool? OnTryGetAvoidPlanNextEdgeExecute(Car car, Edge nextEdge, ref Edge result)
		=> InvokeResourceDecision(TryGetAvoidPlanNextEdgeExecute, car, nextEdge, ref result, nameof(TryGetAvoidPlanNextEdgeExecute),
			static (handler, arg1, arg2, ref value) => handler(arg1, arg2, ref value));

	internal bool? OnTryGetAvoidPlanNextNodeExecute(Car car, Node nextNode, ref Node result)
		=> InvokeResourceDecision(TryGetAvoidPlanNextNodeExecute, car, nextNode, ref result, nameof(TryGetAvoidPlanNextNodeExecute),
			static (handler, arg1, arg2, ref value) => handler(arg1, arg2, ref value));

	internal bool? OnTryGetAvoidPlanNextEnvelopeExecute(Car car, Edge nextEdge, ref Edge result)
		=> InvokeResourceDecision(TryGetAvoidPlanNextEnvelopeExecute, car, nextEdge, ref result, nameof(TryGetAvoidPlanNextEnvelopeExecute),
			static (handler, arg1, arg2, ref value) => handler(arg1, arg2, ref value));

	internal bool? OnTryGetRouteExecute(Car car, Node startNode, Node endNode, ref Queue<Edge> result)
	{
		return EventInvoker.InvokeDecision(Logger, TryGetRouteExecute, car, startNode, endNode, ref result, nameof(TryGetRouteExecute),
			static (handler, arg1, arg2, arg3, ref value) => handler(arg1, arg2, arg3, ref value));
	}

	internal bool? OnTryGetAvoidRouteExecute(Car car, Node startNode, Node endNode, ref Queue<Edge> result)
	{
		return EventInvoker.InvokeDecision(Logger, TryGetAvoidRouteExecute, car, startNode, endNode, ref result, nameof(TryGetAvoidRouteExecute),
			static (handler, arg1, arg2, arg3, ref value) => handler(arg1, arg2, arg3, ref value));
	}

	/// <summary>
	/// Route2 adds a middle node, so its adapter forwards four arguments before the ref result.
	/// </summary>
	internal bool? OnTryGetRoute2Execute(Car car, Node startNode, Node middleNode, Node endNode, ref Queue<Edge> result)
	{
		return EventInvoker.InvokeDecision(Logger, TryGetRoute2Execute, car, startNode, middleNode, endNode, ref result, nameof(TryGetRoute2Execute),
			static (handler, arg1, arg2, arg3, arg4, ref value) => handler(arg1, arg2, arg3, arg4, ref value));
	}

	internal bool? OnTryGetAvoidRoute2Execute(Car car, Node startNode, Node middleNode, Node endNode, ref Queue<Edge> result)
	{
		return EventInvoker.InvokeDecision(Logger, TryGetAvoidRoute2Execute, car, startNode, middleNode, endNode, ref result, nameof(TryGetAvoidRoute2Execute),
			static (handler, arg1, arg2, arg3, arg4, ref value) => handler(arg1, arg2, arg3, arg4, ref value));
	}

	/// <summary>
	/// Route3 takes an array of possible end nodes instead of a single one. The array is passed to
	/// the handler as it is.
	/// </summary>
	internal bool? OnTryGetRoute3Execute(Car car, Node startNode, Node[] endNodes, ref Queue<Edge> result)
	{
		return EventInvoker.InvokeDecision(Logger, TryGetRoute3Execute, car, startNode, endNodes, ref result, nameof(TryGetRoute3Execute),
			static (handler, arg1, arg2, arg3, ref value) => handler(arg1, arg2, arg3, ref value));
	}

	internal bool? OnTryGetAvoidRoute3Execute(Car car, Node startNode, Node[] endNodes, ref Queue<Edge> result)
	{
		return EventInvoker.InvokeDecision(Logger, TryGetAvoidRoute3Execute, car, startNode, endNodes, ref result, nameof(TryGetAvoidRoute3Execute),
			static (handler, arg1, arg2, arg3, ref value) => handler(arg1, arg2, arg3, ref value));
	}

	/// <summary>
	/// Keyed on a Node rather than a Car. The evaluator goes to the handler unchanged, so how it
	/// ranks cars is up to the handler.
	/// </summary>
	internal bool? OnTryGetCarExecute(Node node, Func<Car, double> evaluator, ref Car result)
	{
		return EventInvoker.InvokeDecision(Logger, TryGetCarExecute, node, evaluator, ref result, nameof(TryGetCarExecute),
			static (handler, arg1, arg2, ref value) => handler(arg1, arg2, ref value));
	}

	/// <summary>
	/// The two ref results, the chosen Standby and its edge queue, are forwarded separately, so a
	/// handler can set both in one call.
	/// </summary>
	internal bool? OnTryGetStandbyExecute(Car car, Func<Standby, double> evaluator, ref Standby standbyResult, ref Queue<Edge> edgesResult)
	{
		return EventInvoker.InvokeDecision
		(
			Logger,
			TryGetStandbyExecute, car, evaluator, ref standbyResult, ref edgesResult, nameof(TryGetStandbyExecute),
			static (handler, arg1, arg2, ref value1, ref value2) => handler(arg1, arg2, ref value1, ref value2)
		);
	}

	/// <summary>
	/// Follows the same two-result pattern as standby, with a Charge in place of a Standby.
	/// </summary>
	internal bool? OnTryGetChargeExecute(Car car, Func<Charge, double> evaluator, ref Charge chargeResult, ref Queue<Edge> edgesResult)
	{
		return EventInvoker.InvokeDecision
		(
			Logger,
			TryGetChargeExecute, car, evaluator, ref chargeResult, ref edgesResult, nameof(TryGetChargeExecute),
			static (handler, arg1, arg2, ref value1, ref value2) => handler(arg1, arg2, ref value1, ref value2)
		);
	}

	/// <summary>
	/// Follows the same two-result pattern for Avoid, next to the single-result avoid route
	/// handlers above.
	/// </summary>
	internal bool? OnTryGetAvoidExecute(Car car, Func<Avoid, double> evaluator, ref Avoid avoidResult, ref Queue<Edge> edgesResult)
	{
		return EventInvoker.InvokeDecision
		(
			Logger,
			TryGetAvoidExecute, car, evaluator, ref avoidResult, ref edgesResult, nameof(TryGetAvoidExecute),
			static (handler, arg1, arg2, ref value1, ref value2) => handler(arg1, arg2, ref value1, ref value2)
		);
	}

	/// <summary>
	/// This is the only call here that passes two extra false arguments to InvokeDecision, changing
	/// how EventInvoker treats this one handler.
	/// </summary>
	internal bool? OnTryTaskInstanceFindStart(TaskInstance taskInstance, ref Node result)
	{
		return EventInvoker.InvokeDecision(Logger, TryTaskInstanceFindStart, taskInstance, ref result, nameof(TryTaskInstanceFindStart),
			static (handler, arg1, ref value) => handler(arg1, ref value), false, false);
	}

	/// <summary>
	/// hasCandidate is ref so the handler can report whether any candidate existed, even when no
	/// Car is returned.
	/// </summary>
	internal bool? OnTryTaskInstanceFindCar(TaskInstance taskInstance, Node node, ref Car result, ref bool hasCandidate)
	{
		return EventInvoker.InvokeDecision
		(
			Logger,
			TryTaskInstanceFindCar, taskInstance, node, ref result, ref hasCandidate, nameof(TryTaskInstanceFindCar),
			static (handler, arg1, arg2, ref value1, ref value2) => handler(arg1, arg2, ref value1, ref value2)
		);
	}

	/// <summary>
	/// The handler reports the validation outcome through the ref bool, separately from the
	/// nullable value the invoker returns.
	/// </summary>
	internal bool? OnTryValidateTaskInstanceDispatch(TaskInstance taskInstance, Car car, ref bool result)
	{
		return EventInvoker.InvokeDecision(Logger, TryValidateTaskInstanceDispatch, taskInstance, car, ref result, nameof(TryValidateTaskInstanceDispatch),
			static (handler, arg1, arg2, ref value) => handler(arg1, arg2, ref value));
	}

	/// <summary>
	/// Exposes the validation delegate itself instead of invoking it, so a caller can check or call
	/// the handler directly.
	/// </summary>
	internal TryValidateTaskInstanceDispatchHandler DispatchValidationHandlers
		=> TryValidateTaskInstanceDispatch;

	/// <summary>
	/// Passes the previous task instance and the candidate list to InvokePreemptDecision, which
	/// fills the chosen replacement through the ref result.
	/// </summary>
	internal bool? OnTrySelectPreemptTaskInstance(Car car, TaskInstance prevTaskInstance, List<TaskInstance> taskInstances, ref TaskInstance result)
		=> InvokePreemptDecision(car, prevTaskInstance, taskInstances, ref result);
	#endregion [OnTry...]
}
