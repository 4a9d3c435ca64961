/*
 * Advances one step of a car's current instant action inside CoreService's write section for that
 * car, then persists and publishes the outcome. SetCarInstantAction checks entry, captures the
 * publish state, runs the NoLock step, rechecks that the car is still current, syncs the recovery
 * checkpoint and publishes. The NoLock step switches on the action's State string and offers each
 * stage to CoreService hooks first. A non-null hook result ends that stage and skips the default
 * start or finalize.
 */
using System;
using WELBEZO.Core.Extensions;
using WELBEZO.Core.Services.Data;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Instant;

namespace WELBEZO.Core.Services.Cars;

/// <summary>
/// 小车即时任务服务。
/// 推进小车当前即时任务的状态，并把状态推进交给 CoreService。
/// </summary>
internal sealed class CarInstantService
{

    /// <summary>
    /// 初始化即时任务服务
    /// </summary>
    /// <param name="carService">所属小车运行时服务</param>
    public CarInstantService(CarService carService)
    {
        // The owner gives access to CoreService, its DataService and the CarDataService used for
        // checkpoints.
        CarService = carService;
    }
    #region 字段属性
    /// <summary>
    /// 所属小车运行时服务。
    /// </summary>
    internal CarService CarService { get; }
    #endregion

    /// <summary>
    /// 设置单台小车即时执行动作
    /// </summary>
    /// <param name="car">当前操作的小车</param>
    /// <returns>是否已经接收动作请求</returns>
    internal bool SetCarInstantAction(Car car)
    {
        return CarService.CoreService.ExecuteCarWrite(
            car,
            () =>
            {
                DataService dataService = CarService.CoreService.DataService;

                // A car with a task instance but no instant action passes this check. The step
                // then returns false, yet the checkpoint sync and publish below still run.
                if (!car.IsEnable
                    || !dataService.IsCurrentCarNoLock(car)
                    || (car.CurrCarInstantAction is null && car.CurrTaskInstance is null))
                {
                    return false;
                }

                // The publish state is captured before any change so the publish call can compare
                // it with the state after the step.
                CoreService.CarExecutionPublishState publishState = dataService.CaptureCarExecutionPublishStateNoLock(car);
                bool result = SetCarInstantActionNoLock(car);
                // The car is rechecked after the step. If it is no longer current, neither the
                // checkpoint nor the publish happens, and false is returned.
                if (!dataService.IsCurrentCarNoLock(car))
                {
                    return false;
                }

                // Whether the checkpoint was persisted is passed on to the publish call.
                bool checkpointPersisted = CarService.CarDataService.SyncRecoveryCheckpointNoLock(car);

                dataService.PublishCarExecutionStateChangeNoLock(car, publishState, checkpointPersisted);
                return result;
            });
    }

    /// <summary>
    /// 在已经进入小车写锁后推进即时任务状态。
    /// </summary>
    /// <param name="car">当前小车</param>
    /// <returns>是否已经接收动作请求，不表示最终是否执行成功。</returns>
    private bool SetCarInstantActionNoLock(Car car)
    {
        CarInstantAction? carInstantAction = car.CurrCarInstantAction;
        if (carInstantAction is null)
        {
            return false;
        }

        CoreService coreService = CarService.CoreService;

        DateTime now = Common.NETCore.Timing.Clock.Now;
        bool result = false;

        // For the four active states the Execute hook goes first. A non-null result returns false
        // at once and skips the switch.
        if (carInstantAction.State is "Running" or "Completing" or "Canceling" or "Faulting")
        {
            if (coreService.OnTryCarInstantActionExecute(car, ref carInstantAction) is not null) { return result; }
        }

        switch (carInstantAction.State)
        {
            #region Running

            //Running
            case "Running":
            {
                if (coreService.OnTryCarInstantActionRunning(car, ref carInstantAction) is not null) { break; }
                carInstantAction.EnsureStarted(now);
                // Running is the only active state that can yield true. It yields true unless the
                // state counts as a stop state after EnsureStarted.
                result = carInstantAction.State.IsCarInstantActionStopState() is false;
                break;
            }
            #endregion

            #region Completing

            //Completing
            case "Completing":
            {
                // The Completing, Completed and Stop hooks run in that order. The first non-null
                // result ends the case; otherwise FinalizeCompleted runs. The result stays false
                // either way.
                if (coreService.OnTryCarInstantActionCompleting(car, ref carInstantAction) is not null) { break; }
                if (coreService.OnTryCarInstantActionCompleted(car, ref carInstantAction) is not null) { break; }
                if (coreService.OnTryCarInstantActionStop(car, ref carInstantAction) is not null) { break; }
                carInstantAction.FinalizeCompleted(now);
                break;
            }
            #endregion

            #region Canceling

            //Canceling
            case "Canceling":
            {
                // This is the same chain as Completing, using the cancel hooks and ending in
                // FinalizeCanceled.
                if (coreService.OnTryCarInstantActionCanceling(car, ref carInstantAction) is not null) { break; }
                if (coreService.OnTryCarInstantActionCanceled(car, ref carInstantAction) is not null) { break; }
                if (coreService.OnTryCarInstantActionStop(car, ref carInstantAction) is not null) { break; }
                carInstantAction.FinalizeCanceled(now);
                break;
            }
            #endregion

            #region Faulting

            //Faulting
            case "Faulting":
            {
                // This is the same chain using the fault hooks. The action's own Remark is passed
                // on as the fault text.
                if (coreService.OnTryCarInstantActionFaulting(car, ref carInstantAction) is not null) { break; }
                if (coreService.OnTryCarInstantActionFaulted(car, ref carInstantAction) is not null) { break; }
                if (coreService.OnTryCarInstantActionStop(car, ref carInstantAction) is not null) { break; }
                carInstantAction.FinalizeFaulted(now, carInstantAction.Remark);
                break;
            }
            #endregion

            #region Else

            //Else
            default:
            {
                // Any other state is reported as accepted unless it counts as a stop state.
                result = carInstantAction.State.IsCarInstantActionStopState() is false;
                break;
            }
            #endregion

        }

        return result;
    }
}
