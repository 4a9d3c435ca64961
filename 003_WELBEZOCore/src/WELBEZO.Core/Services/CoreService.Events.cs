/*
 * Declares the core's extension points as public events. They cover planning and routing queries,
 * selection of cars and resources, occupancy decisions, task dispatch and ordering, and traffic
 * avoidance. They also cover the stages of instant actions and of task instances, processes and
 * actions, plus car state changes. The events are field-like, so each is null until something
 * subscribes. Outside the declaring class an event allows only += and -=, so the internal
 * properties hand the combined delegate to other types in the assembly, which may invoke it or
 * test it for null.
 */
using Common.Service.Services;
using WELBEZO.Core.Helpers;
using WELBEZO.Core.Services.Occupies;
using WELBEZO.Core.Utility;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Flow;
using WELBEZO.Data.Models.Instant;
namespace WELBEZO.Core.Services;

public partial class CoreService
{
    /// <summary>
    /// Plan queries come at five granularities: whole route, next edges, next edge, next node and
    /// next envelope. Each has an Avoid twin declared just below it.
    /// </summary>
    public event TryGetPlanRouteExecuteHandler? TryGetPlanRouteExecute;
    public event TryGetPlanNextEdgesExecuteHandler? TryGetPlanNextEdgesExecute;
    public event TryGetPlanNextEdgeExecuteHandler? TryGetPlanNextEdgeExecute;
    public event TryGetPlanNextNodeExecuteHandler? TryGetPlanNextNodeExecute;
    public event TryGetPlanNextEnvelopeExecuteHandler? TryGetPlanNextEnvelopeExecute;
    public event TryGetAvoidPlanRouteExecuteHandler? TryGetAvoidPlanRouteExecute;
    public event TryGetAvoidPlanNextEdgesExecuteHandler? TryGetAvoidPlanNextEdgesExecute;
    public event TryGetAvoidPlanNextEdgeExecuteHandler? TryGetAvoidPlanNextEdgeExecute;
    public event TryGetAvoidPlanNextNodeExecuteHandler? TryGetAvoidPlanNextNodeExecute;
    public event TryGetAvoidPlanNextEnvelopeExecuteHandler? TryGetAvoidPlanNextEnvelopeExecute;
    /// <summary>
    /// Route lookups come in three forms, plain, 2 and 3, and each is paired with an Avoid form.
    /// </summary>
    public event TryGetRouteExecuteHandler? TryGetRouteExecute;
    public event TryGetAvoidRouteExecuteHandler? TryGetAvoidRouteExecute;
    public event TryGetRoute2ExecuteHandler? TryGetRoute2Execute;
    public event TryGetAvoidRoute2ExecuteHandler? TryGetAvoidRoute2Execute;
    public event TryGetRoute3ExecuteHandler? TryGetRoute3Execute;
    public event TryGetAvoidRoute3ExecuteHandler? TryGetAvoidRoute3Execute;
    /// <summary>
    /// Selection hooks for Car, Standby, Charge and Avoid, each with its own handler type.
    /// </summary>
    public event TryGetCarExecuteHandler? TryGetCarExecute;
    public event TryGetStandbyExecuteHandler? TryGetStandbyExecute;
    public event TryGetChargeExecuteHandler? TryGetChargeExecute;
    public event TryGetAvoidExecuteHandler? TryGetAvoidExecute;
    /// <summary>
    /// Only this hook in the routing and selection groups has a read accessor;
    /// OccupyDecisionHandlers returns the same delegate, or null when nothing subscribes.
    /// </summary>
    public event OccupyDecisionHandler? OccupyDecision;
    internal OccupyDecisionHandler? OccupyDecisionHandlers => OccupyDecision;
    /// <summary>在持有核心锁的钩子事务中失效占用决策快照，避免下一次刷新误判为“已缓存”。</summary>
    public void InvalidateOccupyDecisions() => WriteLock(OccupyControl.InvalidateDecisionsNoLock);
    /// <summary>
    /// Task dispatch hooks cover finding a start, finding a car, validating dispatch, choosing a
    /// task to preempt, collecting constraint resources and ordering tasks for distribution.
    /// </summary>
    public event TryTaskInstanceFindStartHandler? TryTaskInstanceFindStart;
    public event TryTaskInstanceFindCarHandler? TryTaskInstanceFindCar;
    public event TryValidateTaskInstanceDispatchHandler? TryValidateTaskInstanceDispatch;
    public event TrySelectPreemptTaskInstanceHandler? TrySelectPreemptTaskInstance;
    public event TryGetTaskConstraintResourcesHandler? TryGetTaskConstraintResources;
    public event TryOrderDistributeTaskInstancesHandler? TryOrderDistributeTaskInstances;
    public event TryValidateTaskInstanceAddHandler? TryValidateTaskInstanceAdd;
    /// <summary>
    /// These two accessors, like OccupyDecisionHandlers, pass the current delegates to other types
    /// in the assembly.
    /// </summary>
    internal TryValidateTaskInstanceAddHandler? TaskAddValidationHandlers => TryValidateTaskInstanceAdd;
    internal TryGetTaskConstraintResourcesHandler? TaskConstraintHandlers => TryGetTaskConstraintResources;
    /// <summary>
    /// Traffic avoidance hooks come in plural and singular forms, unilateral and mutual variants,
    /// and an options hook.
    /// </summary>
    public event TryTrafficAvoidsExecuteHandler? TryTrafficAvoidsExecute;
    public event TryTrafficAvoidExecuteHandler? TryTrafficAvoidExecute;
    public event TryTrafficAvoidUnilateralExecuteHandler? TryTrafficAvoidUnilateralExecute;
    public event TryTrafficAvoidMutualExecuteHandler? TryTrafficAvoidMutualExecute;
    public event TryConfigureTrafficAvoidOptionsHandler? TryConfigureTrafficAvoidOptions;
    /// <summary>
    /// The instant action stages are Execute and Running, then Completing, Canceling and Faulting,
    /// then Stop, then the past-tense Completed, Faulted and Canceled.
    /// </summary>
    public event TryCarInstantActionExecuteHandler? TryCarInstantActionExecute;
    public event TryCarInstantActionRunningHandler? TryCarInstantActionRunning;
    public event TryCarInstantActionCompletingHandler? TryCarInstantActionCompleting;
    public event TryCarInstantActionCancelingHandler? TryCarInstantActionCanceling;
    public event TryCarInstantActionFaultingHandler? TryCarInstantActionFaulting;
    public event TryCarInstantActionStopHandler? TryCarInstantActionStop;
    public event TryCarInstantActionCompletedHandler? TryCarInstantActionCompleted;
    public event TryCarInstantActionFaultedHandler? TryCarInstantActionFaulted;
    public event TryCarInstantActionCanceledHandler? TryCarInstantActionCanceled;
    /// <summary>
    /// The task instance stages extend the instant action set with Distributed and the pause and
    /// resume pairs. TryLifecycleDecision sits among them and has no counterpart in the process or
    /// action groups.
    /// </summary>
    public event TryTaskInstanceExecuteHandler? TryTaskInstanceExecute;
    public event TryLifecycleDecisionHandler? TryLifecycleDecision;
    public event TryTaskInstanceDistributedHandler? TryTaskInstanceDistributed;
    public event TryTaskInstanceRunningHandler? TryTaskInstanceRunning;
    public event TryTaskInstancePausingHandler? TryTaskInstancePausing;
    public event TryTaskInstancePausedHandler? TryTaskInstancePaused;
    public event TryTaskInstanceResumingHandler? TryTaskInstanceResuming;
    public event TryTaskInstanceResumedHandler? TryTaskInstanceResumed;
    public event TryTaskInstanceCompletingHandler? TryTaskInstanceCompleting;
    public event TryTaskInstanceCancelingHandler? TryTaskInstanceCanceling;
    public event TryTaskInstanceFaultingHandler? TryTaskInstanceFaulting;
    public event TryTaskInstanceStopHandler? TryTaskInstanceStop;
    public event TryTaskInstanceCompletedHandler? TryTaskInstanceCompleted;
    public event TryTaskInstanceFaultedHandler? TryTaskInstanceFaulted;
    public event TryTaskInstanceCanceledHandler? TryTaskInstanceCanceled;
    /// <summary>
    /// The process stages repeat the fourteen task instance stage names one to one, without the
    /// lifecycle decision hook.
    /// </summary>
    public event TryTaskInstanceProcessExecuteHandler? TryTaskInstanceProcessExecute;
    public event TryTaskInstanceProcessDistributedHandler? TryTaskInstanceProcessDistributed;
    public event TryTaskInstanceProcessRunningHandler? TryTaskInstanceProcessRunning;
    public event TryTaskInstanceProcessPausingHandler? TryTaskInstanceProcessPausing;
    public event TryTaskInstanceProcessPausedHandler? TryTaskInstanceProcessPaused;
    public event TryTaskInstanceProcessResumingHandler? TryTaskInstanceProcessResuming;
    public event TryTaskInstanceProcessResumedHandler? TryTaskInstanceProcessResumed;
    public event TryTaskInstanceProcessCompletingHandler? TryTaskInstanceProcessCompleting;
    public event TryTaskInstanceProcessCancelingHandler? TryTaskInstanceProcessCanceling;
    public event TryTaskInstanceProcessFaultingHandler? TryTaskInstanceProcessFaulting;
    public event TryTaskInstanceProcessStopHandler? TryTaskInstanceProcessStop;
    public event TryTaskInstanceProcessCompletedHandler? TryTaskInstanceProcessCompleted;
    public event TryTaskInstanceProcessFaultedHandler? TryTaskInstanceProcessFaulted;
    public event TryTaskInstanceProcessCanceledHandler? TryTaskInstanceProcessCanceled;
    /// <summary>
    /// The action stages use the same fourteen names as the process stages.
    /// </summary>
    public event TryTaskInstanceActionExecuteHandler? TryTaskInstanceActionExecute;
    public event TryTaskInstanceActionDistributedHandler? TryTaskInstanceActionDistributed;
    public event TryTaskInstanceActionRunningHandler? TryTaskInstanceActionRunning;
    public event TryTaskInstanceActionPausingHandler? TryTaskInstanceActionPausing;
    public event TryTaskInstanceActionPausedHandler? TryTaskInstanceActionPaused;
    public event TryTaskInstanceActionResumingHandler? TryTaskInstanceActionResuming;
    public event TryTaskInstanceActionResumedHandler? TryTaskInstanceActionResumed;
    public event TryTaskInstanceActionCompletingHandler? TryTaskInstanceActionCompleting;
    public event TryTaskInstanceActionCancelingHandler? TryTaskInstanceActionCanceling;
    public event TryTaskInstanceActionFaultingHandler? TryTaskInstanceActionFaulting;
    public event TryTaskInstanceActionStopHandler? TryTaskInstanceActionStop;
    public event TryTaskInstanceActionCompletedHandler? TryTaskInstanceActionCompleted;
    public event TryTaskInstanceActionFaultedHandler? TryTaskInstanceActionFaulted;
    public event TryTaskInstanceActionCanceledHandler? TryTaskInstanceActionCanceled;
    /// <summary>
    /// The car events are a timer tick plus change events for the prev, curr, next, start and end
    /// node and edge, the prev, curr and next state, battery, speed, X, Y and theta.
    /// HasCarObservers tests all nineteen, so a new car event must be added there as well.
    /// Otherwise, when the new event is the only one subscribed, that property stays false.
    /// </summary>
    public event CarTimerTickHandler? CarTimerTick;
    public event CarPrevNodeChangedHandler? CarPrevNodeChanged;
    public event CarCurrNodeChangedHandler? CarCurrNodeChanged;
    public event CarNextNodeChangedHandler? CarNextNodeChanged;
    public event CarStartNodeChangedHandler? CarStartNodeChanged;
    public event CarEndNodeChangedHandler? CarEndNodeChanged;
    public event CarPrevEdgeChangedHandler? CarPrevEdgeChanged;
    public event CarCurrEdgeChangedHandler? CarCurrEdgeChanged;
    public event CarNextEdgeChangedHandler? CarNextEdgeChanged;
    public event CarStartEdgeChangedHandler? CarStartEdgeChanged;
    public event CarEndEdgeChangedHandler? CarEndEdgeChanged;
    public event CarPrevStateChangedHandler? CarPrevStateChanged;
    public event CarCurrStateChangedHandler? CarCurrStateChanged;
    public event CarNextStateChangedHandler? CarNextStateChanged;
    public event CarBatteryChangedHandler? CarBatteryChanged;
    public event CarSpeedChangedHandler? CarSpeedChanged;
    public event CarXChangedHandler? CarXChanged;
    public event CarYChangedHandler? CarYChanged;
    public event CarThetaChangedHandler? CarThetaChanged;

    /// <summary>
    /// 返回状态观察者是否存在，避免高频车辆事件在没有订阅方时分配运行时快照。
    /// </summary>
    internal bool HasCarObservers =>
        CarTimerTick is not null ||
        CarPrevNodeChanged is not null ||
        CarCurrNodeChanged is not null ||
        CarNextNodeChanged is not null ||
        CarStartNodeChanged is not null ||
        CarEndNodeChanged is not null ||
        CarPrevEdgeChanged is not null ||
        CarCurrEdgeChanged is not null ||
        CarNextEdgeChanged is not null ||
        CarStartEdgeChanged is not null ||
        CarEndEdgeChanged is not null ||
        CarPrevStateChanged is not null ||
        CarCurrStateChanged is not null ||
        CarNextStateChanged is not null ||
        CarBatteryChanged is not null ||
        CarSpeedChanged is not null ||
        CarXChanged is not null ||
        CarYChanged is not null ||
        CarThetaChanged is not null;
}
