/*
 * Advances a car's task flow in at most six rounds per call, reloading the execution state after
 * each change so the next round sees it. The loop stops early when advancing leaves the state
 * unchanged, or when a round starts from the same state the previous round started from.
 */
using WELBEZO.Core.Helpers;

namespace WELBEZO.Boot.Services.Cars;

internal sealed class CarFlowService(CarService carService) {
    #region 属性
    
    /// <summary> 单轮任务流最多执行6个推进路径 </summary>
    private const int MaxExecutionConvergePasses = 6;

    internal CarService CarService { get; } = carService;

    #endregion

    #region 执行

    /// <summary> 第三个处理任务流 </summary>
    internal void Execute(WELBEZO.Data.Models.Data.Car car) {
        var boot = CarService.BootService;
        TaskInstanceHelper.ExecutionState? pass = null;

        // 有界收敛：一轮内只完成当前可达的状态点，
        // 下一轮再继续，以免单个请求长时间占用队列。
        for (var count = 0; count < MaxExecutionConvergePasses; count++) {
            var state = boot.GetCarExecutionState(car);
            // pass starts as null, so the loop also stops at once if the first state read is null.
            if (state == pass) break;
            pass = state;

            boot.AdvanceTaskFlow(car);
            if (boot.GetCarExecutionState(car) == state) break;

            // 任务转向或者生成下一个动作后重新加载执行状态
            boot.LoadExecutionState(car);
        }
    }

    #endregion
}
