/*
 * Forwards the core service's decision points to externally set handler fields: each On method
 * passes one input and a by-reference result slot to a generic helper and returns its Boolean?
 * unchanged. Planning callbacks for constraint resources, distribution order, add validation and
 * traffic avoidance go through EventInvoker.InvokeDecision with the service Logger. The per-car
 * lifecycle callbacks for instant actions, task instances and task processes go through
 * InvokeExecutionDecision with a Car. A static lambda in each call invokes the specific handler
 * type, so one helper serves every delegate. HasExecutionDecisions is true when any handler field
 * it lists is set.
 */
using WELBEZO.Core.Helpers;
using WELBEZO.Core.Models;
using WELBEZO.Core.Services.Data;
using WELBEZO.Core.Services.Traffics;
using WELBEZO.Core.Utility;
using WELBEZO.Data;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Flow;
using WELBEZO.Data.Models.Instant;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace WELBEZO.Core.Services;

/// <summary>
/// WELBEZO 任務與即時動作服務實作。
/// </summary>
public partial class CoreService
{
    /// <summary>
    /// 交通任務配置期間所需資源回呼。
    /// </summary>
    internal Boolean? OnTryGetTaskConstraintResources(TaskInstance taskInstance, ref List<TaskConstraintResource>? result)
    {
        // The ref slot is threaded through the helper and the static lambda. The handler therefore
        // sees the caller's incoming list, and any list it assigns lands back in the caller's
        // variable. This call leaves isRequired at the helper's default instead of passing false,
        // unlike the other planning callbacks in this file.
        return EventInvoker.InvokeDecision<TryGetTaskConstraintResourcesHandler, TaskInstance, List<TaskConstraintResource>>(
            Logger, TryGetTaskConstraintResources, taskInstance, ref result, nameof(TryGetTaskConstraintResources),
            static (handler, argument, ref value) => handler(argument, ref value));
    }

    /// <summary>
    /// 任務分派排序回呼。
    /// </summary>
    internal Boolean? OnTryOrderDistributeTaskInstances(List<TaskInstance> taskInstances, ref List<TaskInstance>? result)
    {
        // The input list goes in as an ordinary argument, and the ordering comes back only through
        // the ref result. This method neither inspects nor merges the two, and it passes
        // isRequired: false to the helper.
        return EventInvoker.InvokeDecision<TryOrderDistributeTaskInstancesHandler, List<TaskInstance>, List<TaskInstance>>(
            Logger, TryOrderDistributeTaskInstances, taskInstances, ref result, nameof(TryOrderDistributeTaskInstances),
            static (handler, argument, ref value) => handler(argument, ref value), isRequired: false);
    }

    /// <summary>
    /// 任務新增驗證回呼。
    /// </summary>
    internal Boolean? OnTryValidateTaskInstanceAdd(TaskInstance taskInstance, ref String? result)
    {
        // The type arguments are handler, argument and result types, in that order. Here the
        // result type is String, so a handler answers for the new task instance through a string
        // written into the ref slot.
        return EventInvoker.InvokeDecision<TryValidateTaskInstanceAddHandler, TaskInstance, String>(
            Logger, TryValidateTaskInstanceAdd, taskInstance, ref result, nameof(TryValidateTaskInstanceAdd),
            static (handler, argument, ref value) => handler(argument, ref value), isRequired: false);
    }

    /// <summary>
    /// 交通迴避任務審查批次回呼。
    /// </summary>
    internal Boolean? OnTryTrafficAvoidsExecute(List<CarTraffic> carTraffics, ref List<TaskInstance>? result)
    {
        // This is one of only two calls in this file that pass continueAfterResult: true; the
        // other is the avoid-options callback below. Every other InvokeDecision and execution call
        // keeps the helper's default for that flag.
        return EventInvoker.InvokeDecision<TryTrafficAvoidsExecuteHandler, List<CarTraffic>, List<TaskInstance>>(
            Logger, TryTrafficAvoidsExecute, carTraffics, ref result, nameof(TryTrafficAvoidsExecute),
            static (handler, argument, ref value) => handler(argument, ref value), isRequired: false, continueAfterResult: true);
    }

    /// <summary>
    /// 交通迴避任務建立決策回呼。
    /// </summary>
    internal Boolean? OnTryTrafficAvoidExecute(CarTraffic carTraffic, ref TaskInstance? result)
    {
        // This has the same shape as the unilateral and mutual variants below: one CarTraffic in
        // and a single TaskInstance slot by ref, with isRequired: false and the default
        // continueAfterResult. The batch callback above differs by taking the whole traffic list.
        return EventInvoker.InvokeDecision<TryTrafficAvoidExecuteHandler, CarTraffic, TaskInstance>(
            Logger, TryTrafficAvoidExecute, carTraffic, ref result, nameof(TryTrafficAvoidExecute),
            static (handler, argument, ref value) => handler(argument, ref value), isRequired: false);
    }

    /// <summary>
    /// 單向交通迴避任務建立決策回呼。
    /// </summary>
    internal Boolean? OnTryTrafficAvoidUnilateralExecute(CarTraffic carTraffic, ref TaskInstance? result)
    {
        // This differs from the general avoid callback only in the handler field and delegate type
        // it targets. The helper receives nameof(TryTrafficAvoidUnilateralExecute), so the name
        // string always matches the field, even after a rename.
        return EventInvoker.InvokeDecision<TryTrafficAvoidUnilateralExecuteHandler, CarTraffic, TaskInstance>(
            Logger, TryTrafficAvoidUnilateralExecute, carTraffic, ref result, nameof(TryTrafficAvoidUnilateralExecute),
            static (handler, argument, ref value) => handler(argument, ref value), isRequired: false);
    }

    /// <summary>
    /// 雙向交通迴避任務建立決策回呼。
    /// </summary>
    internal Boolean? OnTryTrafficAvoidMutualExecute(CarTraffic carTraffic, ref TaskInstance? result)
    {
        // The static modifier on the lambda forbids capturing this or locals. The adapter
        // therefore depends only on the handler, argument and ref slot the helper hands it.
        return EventInvoker.InvokeDecision<TryTrafficAvoidMutualExecuteHandler, CarTraffic, TaskInstance>(
            Logger, TryTrafficAvoidMutualExecute, carTraffic, ref result, nameof(TryTrafficAvoidMutualExecute),
            static (handler, argument, ref value) => handler(argument, ref value), isRequired: false);
    }

    /// <summary>
    /// 交通迴避可選選項設定回呼。
    /// </summary>
    internal Boolean? OnTryConfigureTrafficAvoidOptions(Car car, ref TrafficAvoidOptions? options)
    {
        // Here the ref slot is named options rather than result, and continueAfterResult: true is
        // passed, matching the traffic-avoid batch call. The Car is the only input the handler
        // receives.
        return EventInvoker.InvokeDecision<TryConfigureTrafficAvoidOptionsHandler, Car, TrafficAvoidOptions>(
            Logger, TryConfigureTrafficAvoidOptions, car, ref options, nameof(TryConfigureTrafficAvoidOptions),
            static (handler, argument, ref value) => handler(argument, ref value), isRequired: false, continueAfterResult: true);
    }

    /// <summary>
    /// 判斷是否存在需要每輪決策重新建構 envelope 的外部決策。
    /// </summary>
    private bool HasExecutionDecisions =>
        TryGetPlanNextEdgeExecute is not null ||
        TryGetPlanNextNodeExecute is not null ||
        TryGetPlanNextEnvelopeExecute is not null ||
        TryGetAvoidPlanNextEdgeExecute is not null ||
        TryGetAvoidPlanNextNodeExecute is not null ||
        TryGetAvoidPlanNextEnvelopeExecute is not null ||
        TrySelectPreemptTaskInstance is not null ||
        TryLifecycleDecision is not null ||
        TryCarInstantActionExecute is not null ||
        TryCarInstantActionRunning is not null ||
        TryCarInstantActionCompleting is not null ||
        TryCarInstantActionCanceling is not null ||
        TryCarInstantActionFaulting is not null ||
        TryCarInstantActionStop is not null ||
        TryCarInstantActionCompleted is not null ||
        TryCarInstantActionFaulted is not null ||
        TryCarInstantActionCanceled is not null ||
        TryTaskInstanceExecute is not null ||
        TryTaskInstanceDistributed is not null ||
        TryTaskInstanceRunning is not null ||
        TryTaskInstancePausing is not null ||
        TryTaskInstancePaused is not null ||
        TryTaskInstanceResuming is not null ||
        TryTaskInstanceResumed is not null ||
        TryTaskInstanceCompleting is not null ||
        TryTaskInstanceCanceling is not null ||
        TryTaskInstanceFaulting is not null ||
        TryTaskInstanceStop is not null ||
        TryTaskInstanceCompleted is not null ||
        TryTaskInstanceFaulted is not null ||
        TryTaskInstanceCanceled is not null ||
        TryTaskInstanceProcessExecute is not null ||
        TryTaskInstanceProcessDistributed is not null ||
        TryTaskInstanceProcessRunning is not null ||
        TryTaskInstanceProcessPausing is not null ||
        TryTaskInstanceProcessPaused is not null ||
        TryTaskInstanceProcessResuming is not null ||
        TryTaskInstanceProcessResumed is not null ||
        TryTaskInstanceProcessCompleting is not null ||
        TryTaskInstanceProcessCanceling is not null ||
        TryTaskInstanceProcessFaulting is not null ||
        TryTaskInstanceProcessStop is not null ||
        TryTaskInstanceProcessCompleted is not null ||
        TryTaskInstanceProcessFaulted is not null ||
        TryTaskInstanceProcessCanceled is not null ||
        TryTaskInstanceActionExecute is not null ||
        TryTaskInstanceActionDistributed is not null ||
        TryTaskInstanceActionRunning is not null ||
        TryTaskInstanceActionPausing is not null ||
        TryTaskInstanceActionPaused is not null ||
        TryTaskInstanceActionResuming is not null ||
        TryTaskInstanceActionResumed is not null ||
        TryTaskInstanceActionCompleting is not null ||
        TryTaskInstanceActionCanceling is not null ||
        TryTaskInstanceActionFaulting is not null ||
        TryTaskInstanceActionStop is not null ||
        TryTaskInstanceActionCompleted is not null ||
        TryTaskInstanceActionFaulted is not null ||
        TryTaskInstanceActionCanceled is not null;

    /// <summary>
    /// 呼叫車即時動作執行回呼。
    /// </summary>
    internal Boolean? OnTryCarInstantActionExecute(Car car, ref CarInstantAction? result)
    {
        // This is routed through InvokeExecutionDecision, which takes only the handler and result
        // types as type arguments and is given no Logger here, unlike the EventInvoker calls
        // above. Like the task and process Execute callbacks, it leaves isRequired at its default.
        return InvokeExecutionDecision<TryCarInstantActionExecuteHandler, CarInstantAction>(
            TryCarInstantActionExecute, car, ref result, nameof(TryCarInstantActionExecute),
            static (handler, argument, ref value) => handler(argument, ref value));
    }

    /// <summary>
    /// 呼叫車即時動作進入運行狀態回呼。
    /// </summary>
    internal Boolean? OnTryCarInstantActionRunning(Car car, ref CarInstantAction? result)
    {
        // The instant-action callbacks after Execute all pass isRequired: false. They differ only
        // in handler field, delegate type and the name string given to the helper.
        return InvokeExecutionDecision<TryCarInstantActionRunningHandler, CarInstantAction>(
            TryCarInstantActionRunning, car, ref result, nameof(TryCarInstantActionRunning),
            static (handler, argument, ref value) => handler(argument, ref value), isRequired: false);
    }

    /// <summary>
    /// 呼叫車即時動作進入完成中狀態回呼。
    /// </summary>
    internal Boolean? OnTryCarInstantActionCompleting(Car car, ref CarInstantAction? result)
    {
        // Completing is the in-progress step and Completed below is the final one. Each has its
        // own handler field, so a handler set on one is never invoked through the other's method.
        return InvokeExecutionDecision<TryCarInstantActionCompletingHandler, CarInstantAction>(
            TryCarInstantActionCompleting, car, ref result, nameof(TryCarInstantActionCompleting),
            static (handler, argument, ref value) => handler(argument, ref value), isRequired: false);
    }

    /// <summary>
    /// 呼叫車即時動作進入取消中狀態回呼。
    /// </summary>
    internal Boolean? OnTryCarInstantActionCanceling(Car car, ref CarInstantAction? result)
    {
        // The CarInstantAction that the caller passes in by ref is what the handler sees for the
        // canceling step, and any replacement it assigns flows back to the caller.
        return InvokeExecutionDecision<TryCarInstantActionCancelingHandler, CarInstantAction>(
            TryCarInstantActionCanceling, car, ref result, nameof(TryCarInstantActionCanceling),
            static (handler, argument, ref value) => handler(argument, ref value), isRequired: false);
    }

    /// <summary>
    /// 呼叫車即時動作進入錯誤中狀態回呼。
    /// </summary>
    internal Boolean? OnTryCarInstantActionFaulting(Car car, ref CarInstantAction? result)
    {
        // Nothing follows the helper call, so the Boolean? it returns and the value left in result
        // are this method's whole effect.
        return InvokeExecutionDecision<TryCarInstantActionFaultingHandler, CarInstantAction>(
            TryCarInstantActionFaulting, car, ref result, nameof(TryCarInstantActionFaulting),
            static (handler, argument, ref value) => handler(argument, ref value), isRequired: false);
    }

    /// <summary>
    /// 呼叫車即時動作執行停止回呼。
    /// </summary>
    internal Boolean? OnTryCarInstantActionStop(Car car, ref CarInstantAction? result)
    {
        // Stop has its own handler type, separate from the Canceling and Faulting ones, even
        // though all three share the shape of a Car in and a CarInstantAction by ref.
        return InvokeExecutionDecision<TryCarInstantActionStopHandler, CarInstantAction>(
            TryCarInstantActionStop, car, ref result, nameof(TryCarInstantActionStop),
            static (handler, argument, ref value) => handler(argument, ref value), isRequired: false);
    }

    /// <summary>
    /// 呼叫車即時動作已完成回呼。
    /// </summary>
    internal Boolean? OnTryCarInstantActionCompleted(Car car, ref CarInstantAction? result)
    {
        // This is the final-state counterpart of the Completing callback above, with the same
        // argument shape and isRequired: false.
        return InvokeExecutionDecision<TryCarInstantActionCompletedHandler, CarInstantAction>(
            TryCarInstantActionCompleted, car, ref result, nameof(TryCarInstantActionCompleted),
            static (handler, argument, ref value) => handler(argument, ref value), isRequired: false);
    }

    /// <summary>
    /// 呼叫車即時動作已錯誤回呼。
    /// </summary>
    internal Boolean? OnTryCarInstantActionFaulted(Car car, ref CarInstantAction? result)
    {
        // This is paired with the Faulting callback. Both fields are listed in
        // HasExecutionDecisions, so setting either one makes that property true.
        return InvokeExecutionDecision<TryCarInstantActionFaultedHandler, CarInstantAction>(
            TryCarInstantActionFaulted, car, ref result, nameof(TryCarInstantActionFaulted),
            static (handler, argument, ref value) => handler(argument, ref value), isRequired: false);
    }

    /// <summary>
    /// 呼叫車即時動作已取消回呼。
    /// </summary>
    internal Boolean? OnTryCarInstantActionCanceled(Car car, ref CarInstantAction? result)
    {
        // This is the last of the instant-action callbacks. The task-instance callbacks below
        // cover the same states plus the distribution and pause steps, with TaskInstance as the
        // ref result type.
        return InvokeExecutionDecision<TryCarInstantActionCanceledHandler, CarInstantAction>(
            TryCarInstantActionCanceled, car, ref result, nameof(TryCarInstantActionCanceled),
            static (handler, argument, ref value) => handler(argument, ref value), isRequired: false);
    }

    /// <summary>
    /// 呼叫車任務執行回呼。
    /// </summary>
    internal Boolean? OnTryTaskInstanceExecute(Car car, ref TaskInstance? result)
    {
        // This keeps isRequired at the helper's default, as the instant-action and process Execute
        // calls do, while every later task-instance state passes false.
        return InvokeExecutionDecision<TryTaskInstanceExecuteHandler, TaskInstance>(
            TryTaskInstanceExecute, car, ref result, nameof(TryTaskInstanceExecute),
            static (handler, argument, ref value) => handler(argument, ref value));
    }

    /// <summary>
    /// 呼叫車任務執行進入已分派狀態回呼。
    /// </summary>
    internal Boolean? OnTryTaskInstanceDistributed(Car car, ref TaskInstance? result)
    {
        // Distributed appears only in the task and process families. The instant-action family
        // above starts at Execute and goes straight to Running.
        return InvokeExecutionDecision<TryTaskInstanceDistributedHandler, TaskInstance>(
            TryTaskInstanceDistributed, car, ref result, nameof(TryTaskInstanceDistributed),
            static (handler, argument, ref value) => handler(argument, ref value), isRequired: false);
    }

    /// <summary>
    /// 呼叫車任務執行進入運行狀態回呼。
    /// </summary>
    internal Boolean? OnTryTaskInstanceRunning(Car car, ref TaskInstance? result)
    {
        // Running is shared by all three families, but each family uses its own delegate type, so
        // the lambda here calls a TryTaskInstanceRunningHandler specifically.
        return InvokeExecutionDecision<TryTaskInstanceRunningHandler, TaskInstance>(
            TryTaskInstanceRunning, car, ref result, nameof(TryTaskInstanceRunning),
            static (handler, argument, ref value) => handler(argument, ref value), isRequired: false);
    }

    /// <summary>
    /// 呼叫車任務執行進入暫停中狀態回呼。
    /// </summary>
    internal Boolean? OnTryTaskInstancePausing(Car car, ref TaskInstance? result)
    {
        // Pausing, Paused, Resuming and Resumed exist only for task instances and their processes;
        // the instant-action family in this file has no pause path.
        return InvokeExecutionDecision<TryTaskInstancePausingHandler, TaskInstance>(
            TryTaskInstancePausing, car, ref result, nameof(TryTaskInstancePausing),
            static (handler, argument, ref value) => handler(argument, ref value), isRequired: false);
    }

    /// <summary>
    /// 呼叫車任務執行進入已暫停狀態回呼。
    /// </summary>
    internal Boolean? OnTryTaskInstancePaused(Car car, ref TaskInstance? result)
    {
        // A handler may leave result untouched. In that case the value the caller supplied stays
        // in place, since only an assignment through the ref parameter changes it.
        return InvokeExecutionDecision<TryTaskInstancePausedHandler, TaskInstance>(
            TryTaskInstancePaused, car, ref result, nameof(TryTaskInstancePaused),
            static (handler, argument, ref value) => handler(argument, ref value), isRequired: false);
    }

    /// <summary>
    /// 呼叫車任務執行進入繼續中狀態回呼。
    /// </summary>
    internal Boolean? OnTryTaskInstanceResuming(Car car, ref TaskInstance? result)
    {
        // The TaskInstance type argument fixes both the ref parameter's type and the result type
        // the helper works with. A handler here can only hand back a TaskInstance, not a process
        // or an action.
        return InvokeExecutionDecision<TryTaskInstanceResumingHandler, TaskInstance>(
            TryTaskInstanceResuming, car, ref result, nameof(TryTaskInstanceResuming),
            static (handler, argument, ref value) => handler(argument, ref value), isRequired: false);
    }

    /// <summary>
    /// 呼叫車任務執行進入已繼續狀態回呼。
    /// </summary>
    internal Boolean? OnTryTaskInstanceResumed(Car car, ref TaskInstance? result)
    {
        return InvokeExecutionDecision<TryTaskInstanceResumedHandler, TaskInstance>(
            TryTaskInstanceResumed, car, ref result, nameof(TryTaskInstanceResumed),
            static (handler, argument, ref value) => handler(argument, ref value), isRequired: false);
    }

    /// <summary>
    /// 呼叫車任務執行進入完成中狀態回呼。
    /// </summary>
    internal Boolean? OnTryTaskInstanceCompleting(Car car, ref TaskInstance? result)
    {
        // Completing has its own handler field, separate from Completed below, and both are
        // checked by HasExecutionDecisions.
        return InvokeExecutionDecision<TryTaskInstanceCompletingHandler, TaskInstance>(
            TryTaskInstanceCompleting, car, ref result, nameof(TryTaskInstanceCompleting),
            static (handler, argument, ref value) => handler(argument, ref value), isRequired: false);
    }

    /// <summary>
    /// 呼叫車任務執行進入取消中狀態回呼。
    /// </summary>
    internal Boolean? OnTryTaskInstanceCanceling(Car car, ref TaskInstance? result)
    {
        return InvokeExecutionDecision<TryTaskInstanceCancelingHandler, TaskInstance>(
            TryTaskInstanceCanceling, car, ref result, nameof(TryTaskInstanceCanceling),
            static (handler, argument, ref value) => handler(argument, ref value), isRequired: false);
    }

    /// <summary>
    /// 呼叫車任務執行進入錯誤中狀態回呼。
    /// </summary>
    internal Boolean? OnTryTaskInstanceFaulting(Car car, ref TaskInstance? result)
    {
        return InvokeExecutionDecision<TryTaskInstanceFaultingHandler, TaskInstance>(
            TryTaskInstanceFaulting, car, ref result, nameof(TryTaskInstanceFaulting),
            static (handler, argument, ref value) => handler(argument, ref value), isRequired: false);
    }

    /// <summary>
    /// 呼叫車任務執行停止回呼。
    /// </summary>
    internal Boolean? OnTryTaskInstanceStop(Car car, ref TaskInstance? result)
    {
        // TryTaskInstanceStop is checked in HasExecutionDecisions alongside the other
        // task-instance fields, so a Stop handler alone is enough to make that property true.
        return InvokeExecutionDecision<TryTaskInstanceStopHandler, TaskInstance>(
            TryTaskInstanceStop, car, ref result, nameof(TryTaskInstanceStop),
            static (handler, argument, ref value) => handler(argument, ref value), isRequired: false);
    }

    /// <summary>
    /// 呼叫車任務執行已完成回呼。
    /// </summary>
    internal Boolean? OnTryTaskInstanceCompleted(Car car, ref TaskInstance? result)
    {
        return InvokeExecutionDecision<TryTaskInstanceCompletedHandler, TaskInstance>(
            TryTaskInstanceCompleted, car, ref result, nameof(TryTaskInstanceCompleted),
            static (handler, argument, ref value) => handler(argument, ref value), isRequired: false);
    }

    /// <summary>
    /// 呼叫車任務執行已錯誤回呼。
    /// </summary>
    internal Boolean? OnTryTaskInstanceFaulted(Car car, ref TaskInstance? result)
    {
        return InvokeExecutionDecision<TryTaskInstanceFaultedHandler, TaskInstance>(
            TryTaskInstanceFaulted, car, ref result, nameof(TryTaskInstanceFaulted),
            static (handler, argument, ref value) => handler(argument, ref value), isRequired: false);
    }

    /// <summary>
    /// 呼叫車任務執行已取消回呼。
    /// </summary>
    internal Boolean? OnTryTaskInstanceCanceled(Car car, ref TaskInstance? result)
    {
        // This ends the task-instance family. The process family below starts again at Execute,
        // with TaskInstanceProcess as the result type.
        return InvokeExecutionDecision<TryTaskInstanceCanceledHandler, TaskInstance>(
            TryTaskInstanceCanceled, car, ref result, nameof(TryTaskInstanceCanceled),
            static (handler, argument, ref value) => handler(argument, ref value), isRequired: false);
    }

    /// <summary>
    /// 呼叫車任務過程執行回呼。
    /// </summary>
    internal Boolean? OnTryTaskInstanceProcessExecute(Car car, ref TaskInstanceProcess? result)
    {
        // This is the last of the three execution calls in this file that keep isRequired at its
        // default. The process callbacks after it all pass false.
        return InvokeExecutionDecision<TryTaskInstanceProcessExecuteHandler, TaskInstanceProcess>(
            TryTaskInstanceProcessExecute, car, ref result, nameof(TryTaskInstanceProcessExecute),
            static (handler, argument, ref value) => handler(argument, ref value));
    }

    /// <summary>
    /// 呼叫車任務過程執行進入已分派狀態回呼。
    /// </summary>
    internal Boolean? OnTryTaskInstanceProcessDistributed(Car car, ref TaskInstanceProcess? result)
    {
        // The Car is again the only input. The process to act on is not passed separately and
        // reaches the handler only as the current value of the ref slot.
        return InvokeExecutionDecision<TryTaskInstanceProcessDistributedHandler, TaskInstanceProcess>(
            TryTaskInstanceProcessDistributed, car, ref result, nameof(TryTaskInstanceProcessDistributed),
            static (handler, argument, ref value) => handler(argument, ref value), isRequired: false);
    }

    /// <summary>
    /// 呼叫車任務過程執行進入運行狀態回呼。
    /// </summary>
    internal Boolean? OnTryTaskInstanceProcessRunning(Car car, ref TaskInstanceProcess? result)
    {
        return InvokeExecutionDecision<TryTaskInstanceProcessRunningHandler, TaskInstanceProcess>(
            TryTaskInstanceProcessRunning, car, ref result, nameof(TryTaskInstanceProcessRunning),
            static (handler, argument, ref value) => handler(argument, ref value), isRequired: false);
    }

    /// <summary>
    /// 呼叫車任務過程執行進入暫停中狀態回呼。
    /// </summary>
    internal Boolean? OnTryTaskInstanceProcessPausing(Car car, ref TaskInstanceProcess? result)
    {
        // The pausing step for a process uses its own delegate type, distinct from the
        // task-instance pausing handler, even though the Car argument is the same.
        return InvokeExecutionDecision<TryTaskInstanceProcessPausingHandler, TaskInstanceProcess>(
            TryTaskInstanceProcessPausing, car, ref result, nameof(TryTaskInstanceProcessPausing),
            static (handler, argument, ref value) => handler(argument, ref value), isRequired: false);
    }

    /// <summary>
    /// 呼叫車任務過程執行進入已暫停狀態回呼。
    /// </summary>
    internal Boolean? OnTryTaskInstanceProcessPaused(Car car, ref TaskInstanceProcess? result)
    {
        return InvokeExecutionDecision<TryTaskInstanceProcessPausedHandler, TaskInstanceProcess>(
            TryTaskInstanceProcessPaused, car, ref result, nameof(TryTaskInstanceProcessPaused),
            static (handler, argument, ref value) => handler(argument, ref value), isRequired: false);
    }

    /// <summary>
    /// 呼叫車任務過程執行進入繼續中狀態回呼。
    /// </summary>
    internal Boolean? OnTryTaskInstanceProcessResuming(Car car, ref TaskInstanceProcess? result)
    {
        // As with the task-instance Resuming callback, the handler can write a new
        // TaskInstanceProcess into result, and the caller sees it directly.
        return InvokeExecutionDecision<TryTaskInstanceProcessResumingHandler, TaskInstanceProcess>(
            TryTaskInstanceProcessResuming, car, ref result, nameof(TryTaskInstanceProcessResuming),
            static (handler, argument, ref value) => handler(argument, ref value), isRequired: false);
    }

    /// <summary>
    /// 呼叫車任務過程執行進入已繼續狀態回呼。
    /// </summary>
    internal Boolean? OnTryTaskInstanceProcessResumed(Car car, ref TaskInstanceProcess? result)
    {
        // Resumed takes the same false isRequired as its Resuming predecessor and returns the
        // helper's Boolean? without further processing.
        return InvokeExecutionDecision<TryTaskInstanceProcessResumedHandler, TaskInstanceProcess>(
            TryTaskInstanceProcessResumed, car, ref result, nameof(TryTaskInstanceProcessResumed),
            static (handler, argument, ref value) => handler(argument, ref value), isRequired: false);
    }
}
