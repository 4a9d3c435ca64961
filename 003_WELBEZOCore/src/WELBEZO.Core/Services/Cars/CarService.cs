namespace WELBEZO.Core.Services.Cars;

/// <summary>
/// 小车服务。
/// 聚合小车状态、流程和事件相关的内部子服务，统一作为调度器访问各车辆的入口。
/// </summary>
internal sealed class CarService
{
    /// <summary>
    /// WCS 调度器，统一输出派发结果。
    /// </summary>
    internal CoreService CoreService { get; }

    /// <summary>
    /// 小车状态服务，负责状态读取与状态变更。
    /// </summary>
    internal CarDataService CarDataService { get; }

    /// <summary>
    /// 小车即时任务服务。
    /// </summary>
    internal CarInstantService CarInstantService { get; }

    /// <summary>
    /// 小车流程服务，负责流程管理与调度能力判断。
    /// </summary>
    internal CarFlowService CarFlowService { get; }

    /// <summary>
    /// 小车事件服务，负责运行时事件登记与处理。
    /// </summary>
    internal CarEventService CarEventService { get; }

    /// <summary>
    /// 初始化小车服务容器
    /// </summary>
    /// <param name="coreService">WCS 调度器</param>
    internal CarService(CoreService coreService)
    {
        CoreService = coreService;
        // CoreService is assigned first, so the sub-services built below can already reach it
        // through this container when they are constructed.
        CarDataService = new CarDataService(this);
        CarInstantService = new CarInstantService(this);
        CarFlowService = new CarFlowService(this);
        CarEventService = new CarEventService(this);
    }
}
