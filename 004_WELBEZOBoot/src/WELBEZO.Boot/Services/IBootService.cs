using Common.Frame.Dtos.Frame;
using Common.Frame.Services.Trace.Interfaces;
using WELBEZO.Boot.Runtime;
using HealthSnapshot = WELBEZO.Data.Models.Runtime.Health;
using WELBEZO.Boot.Services.Archives;
using WELBEZO.Boot.Services.Cars;
using WELBEZO.Boot.Services.Data.Stores;
using WELBEZO.Boot.Services.Flows;
using WELBEZO.Boot.Services.Traffics;
using WELBEZO.Boot.Services.Updates;
using WELBEZO.Core.Runtime;
using WELBEZO.Core.Services;
using WELBEZO.Data.Dtos.Data;
using WELBEZO.Data.Dtos.Flow;
using WELBEZO.Data.Dtos.Instant;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Flow;
using WELBEZO.Data.Models.Instant;
using WELBEZO.Data.Services.Data.Interfaces;
using WELBEZO.Data.Services.Flow.Interfaces;
using WELBEZO.Data.Services.Instant.Interfaces;


namespace WELBEZO.Boot.Services;

/// <summary>
/// 启动服务 Boot service
/// </summary>
public interface IBootService : ICoreService, IAsyncDisposable
{
    /// <summary>
    /// 运行时自动调优计划。
    /// </summary>
    RuntimeAutoTunePlan RuntimeTunePlan { get; }

    /// <summary>
    /// 归档服务执行间隔时间（毫秒） Archive service execution interval time in milliseconds
    /// </summary>
    Int32 ArchiveDueTime { get; set; }

    /// <summary>
    /// 通信流量服务执行间隔时间（毫秒） Traffic service execution interval time in milliseconds
    /// </summary>
    Int32 TrafficDueTime { get; set; }

    /// <summary>
    /// 任务流程服务执行间隔时间（毫秒） Flow service execution interval time in milliseconds
    /// </summary>
    Int32 FlowDueTime { get; set; }

    /// <summary>
    /// 更新服务执行间隔时间（毫秒） Update service execution interval time in milliseconds
    /// </summary>
    Int32 UpdateDueTime { get; set; }

    /// <summary>
    /// 客户端请求服务执行间隔时间（毫秒） Car request service execution interval time in milliseconds
    /// </summary>
    Int32 CarRequestDueTime { get; set; }

    /// <summary>
    /// 客户端响应服务执行间隔时间（毫秒） Car response service execution interval time in milliseconds
    /// </summary>
    Int32 CarResponseDueTime { get; set; }

    /// <summary>
    /// 客户端失联超时时间 (秒) Car offline timeout in seconds
    /// </summary>
    Int32 CarOfflineTime { get; set; }

    /// <summary>
    /// 客户端健康检查采样间隔（毫秒） Car heartbeat check interval in milliseconds
    /// </summary>
    Int32 HeartbeatIntervalMilliseconds { get; set; }

    /// <summary>
    /// 连续多少个正常采样后放宽采样间隔 Consecutive normal samples before backing off the interval
    /// </summary>
    Int32 HeartbeatNormalSampleCount { get; set; }

    /// <summary>
    /// 运行时停止超时时间（毫秒）。
    /// </summary>
    Int32 RuntimeStopTimeoutMilliseconds { get; set; }

    /// <summary>
    /// 运行库写入通道在停止/重载前的排空截止时间（毫秒）。
    /// </summary>
    Int32 DataStoreStopDrainTimeoutMilliseconds { get; set; }

    /// <summary>
    /// 启动关闭期间每个更新子服务的停止截止时间（毫秒）。
    /// </summary>
    Int32 UpdateShutdownStepTimeoutMilliseconds { get; set; }

    /// <summary>
    /// 是否已完成初始化 Whether initialization is completed
    /// </summary>
    Boolean IsInitialized { get; }

    /// <summary>
    /// 是否已启动 Whether has been started
    /// </summary>
    Boolean IsStarted { get; }

    /// <summary>
    /// 获取运行时健康计数快照。
    /// </summary>
    HealthSnapshot GetRuntimeHealthSnapshot();

    /// <summary>
    /// 返回最近被隔离的运行库记录。
    /// </summary>
    IReadOnlyList<DataStoreQuarantineSnapshot> GetRuntimeDataQuarantines(int limit = 20);

    /// <summary>
    /// 启动服务 Start service
    /// </summary>
    /// <param name="cancellationToken">取消标识</param>
    /// <returns></returns>
    Task StartAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 停止服务 Stop service
    /// </summary>
    /// <param name="cancellationToken">取消标识</param>
    /// <returns></returns>
    public Task StopAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 重新装载数据 Reload data
    /// </summary>
    /// <param name="reason">运行时重建原因，由服务侧诊断记录。</param>
    /// <param name="cancellationToken">取消标识</param>
    /// <returns></returns>
    Task<int> ReloadDataAsync(string reason = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// 重新加载配置 Reload configuration
    /// </summary>
    /// <param name="reason">运行时重建原因，由服务侧诊断记录。</param>
    /// <param name="cancellationToken">取消标识</param>
    /// <returns></returns>
    Task<int> ReloadConfigAsync(string reason = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// 接受运行时新的配置、服务、数据通道配置与代码语言。
    /// </summary>
    Task AcceptRuntimeChangesAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// 更新数据
    /// </summary>
    /// <returns></returns>
    Task UpdateDataAsync(CancellationToken cancellationToken = default);

    #region 主列表数据维护 Master list data maintenance

    /// <summary>
    /// 异步添加单个车辆。数据写入成功后发布运行时车辆变更。
    /// </summary>
    /// <param name="dto">待添加的车辆 DTO。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> CarAddAsync(CarDto dto, CancellationToken cancellationToken = default);
    /// <summary>
    /// 异步批量添加车辆。数据写入成功后发布运行时车辆变更。
    /// </summary>
    /// <param name="dtos">待添加的车辆 DTO 集合。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> CarAddAsync(List<CarDto> dtos, CancellationToken cancellationToken = default);
    /// <summary>
    /// 异步更新单个车辆。数据写入成功后发布运行时车辆变更。
    /// </summary>
    /// <param name="dto">待更新的车辆 DTO。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> CarUpdateAsync(CarDto dto, CancellationToken cancellationToken = default);
    /// <summary>
    /// 异步批量更新车辆。数据写入成功后发布运行时车辆变更。
    /// </summary>
    /// <param name="dtos">待更新的车辆 DTO 集合。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> CarUpdateAsync(List<CarDto> dtos, CancellationToken cancellationToken = default);
    /// <summary>
    /// 异步创建或更新单个车辆。数据写入成功后发布运行时车辆变更。
    /// </summary>
    /// <param name="dto">待保存的车辆 DTO。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> CarAddOrUpdateAsync(CarDto dto, CancellationToken cancellationToken = default);
    /// <summary>
    /// 异步批量创建或更新车辆。数据写入成功后发布运行时车辆变更。
    /// </summary>
    /// <param name="dtos">待保存的车辆 DTO 集合。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> CarAddOrUpdateAsync(List<CarDto> dtos, CancellationToken cancellationToken = default);
    /// <summary>
    /// 异步删除单个车辆。数据写入成功后发布运行时车辆变更。
    /// </summary>
    /// <param name="keyValue">车辆主键。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> CarDeleteAsync(string keyValue, CancellationToken cancellationToken = default);
    /// <summary>
    /// 异步批量删除车辆。数据写入成功后发布运行时车辆变更。
    /// </summary>
    /// <param name="keyValues">车辆主键集合。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> CarDeleteAsync(List<string> keyValues, CancellationToken cancellationToken = default);
    /// <summary>
    /// 异步设置车辆状态。数据写入成功后发布运行时车辆变更。
    /// </summary>
    /// <param name="keyValue">车辆主键。</param>
    /// <param name="value">目标是否启用。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> CarEnableAsync(string keyValue, bool value, CancellationToken cancellationToken = default);
    /// <summary>
    /// 异步批量设置车辆状态。数据写入成功后发布运行时车辆变更。
    /// </summary>
    /// <param name="keyValues">车辆主键集合。</param>
    /// <param name="value">目标是否启用。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> CarEnableAsync(List<string> keyValues, bool value, CancellationToken cancellationToken = default);
    /// <summary>
    /// 异步设置车辆锁定状态。数据写入成功后发布运行时车辆变更。
    /// </summary>
    /// <param name="keyValue">车辆主键。</param>
    /// <param name="value">目标是否锁定。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> CarLockAsync(string keyValue, bool value, CancellationToken cancellationToken = default);
    /// <summary>
    /// 异步批量设置车辆锁定状态。数据写入成功后发布运行时车辆变更。
    /// </summary>
    /// <param name="keyValues">车辆主键集合。</param>
    /// <param name="value">目标是否锁定。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> CarLockAsync(List<string> keyValues, bool value, CancellationToken cancellationToken = default);
    /// <summary>
    /// 异步重新加载数据库中的单个车辆并绑定对应服务。数据写入成功后发布运行时车辆变更。
    /// </summary>
    /// <param name="keyValue">车辆主键。</param>
    /// <param name="carService">绑定到加载车辆的服务实例。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>加载的车辆记录数。</returns>
    Task<int> CarReloadAsync(string keyValue, ICarService carService, CancellationToken cancellationToken = default);
    /// <summary>
    /// 异步重新加载数据库中的多个车辆并绑定对应服务。数据写入成功后发布运行时车辆变更。
    /// </summary>
    /// <param name="keyValues">车辆主键集合。</param>
    /// <param name="carService">绑定到加载车辆的服务实例。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>加载的车辆记录数。</returns>
    Task<int> CarReloadAsync(List<string> keyValues, ICarService carService, CancellationToken cancellationToken = default);

    #endregion

    #region 客户端 ServiceCar

    /// <summary>
    /// 获取已启动的客户端服务集合 Get started car services
    /// </summary>
    IReadOnlyList<CarService> CarServices { get; }

    /// <summary>
    /// 启动客户端服务 Start car service
    /// </summary>
    /// <param name="carId">客户端主键 Car key</param>
    /// <param name="cancellationToken">取消标识 Cancellation token</param>
    /// <returns></returns>
    Task<int> CarServiceStartAsync(string carId, CancellationToken cancellationToken = default);

    /// <summary>
    /// 批量启动客户端服务 Start car services
    /// </summary>
    /// <param name="carIds">客户端主键集合 Car keys</param>
    /// <param name="cancellationToken">取消标识 Cancellation token</param>
    /// <returns></returns>
    Task<int> CarServiceStartAsync(IReadOnlyList<string> carIds, CancellationToken cancellationToken = default);

    /// <summary>
    /// 停止客户端服务 Stop car service
    /// </summary>
    /// <param name="carId">客户端主键 Car key</param>
    /// <param name="cancellationToken">取消标识 Cancellation token</param>
    /// <returns></returns>
    Task<int> CarServiceStopAsync(string carId, CancellationToken cancellationToken = default);

    /// <summary>
    /// 批量停止客户端服务 Stop car services
    /// </summary>
    /// <param name="carIds">客户端主键集合 Car keys</param>
    /// <param name="cancellationToken">取消标识 Cancellation token</param>
    /// <returns></returns>
    Task<int> CarServiceStopAsync(IReadOnlyList<string> carIds, CancellationToken cancellationToken = default);

    /// <summary>
    /// 根据主键获取客户端服务 Find car service by key
    /// </summary>
    /// <param name="carId">客户端主键 Car key</param>
    /// <returns></returns>
    CarService? FindCarService(string carId);

    /// <summary>
    /// 根据数据主键获取客户端服务 Find car service by primary key
    /// </summary>
    /// <param name="keyValue">客户端数据主键 Car primary key</param>
    /// <returns></returns>
    CarService? FindCarServiceByKey(string keyValue);

    /// <summary>
    /// 根据客户端编号获取客户端服务 Find car service by code
    /// </summary>
    /// <param name="carCode">客户端编号 Car code</param>
    /// <returns></returns>
    CarService? FindCarServiceByCode(string carCode);

    /// <summary>
    /// 根据业务号获取客户端服务 Find car service by serial number
    /// </summary>
    /// <param name="serialNumber">业务号 Serial number</param>
    /// <returns></returns>
    CarService? FindCarServiceBySerialNumber(string serialNumber);

    #endregion

    #region 瞬时动作 CarInstantAction

    /// <summary>
    /// 新增客户端瞬时动作 Add car instant action
    /// </summary>
    /// <param name="action">瞬时动作实体 Instant action entity</param>
    /// <returns></returns>
    Int32 CarInstantActionAdd(CarInstantAction action);

    /// <summary>
    /// 创建并新增客户端瞬时动作 Create and add car instant action
    /// </summary>
    /// <param name="carId">客户端标识 Car id</param>
    /// <param name="actionType">动作类型 Action type</param>
    /// <param name="remark">备注 Remark</param>
    /// <param name="blockingType">阻塞类型 Blocking type</param>
    /// <param name="state">瞬时动作状态 Instant action state</param>
    /// <returns></returns>
    Int32 CarInstantActionAdd(String carId, String actionType, String remark = "", String blockingType = "NONE", String state = nameof(InstantActionState.Released));
    /// <summary>
    /// 异步添加单个客户端瞬时动作 DTO。
    /// </summary>
    /// <param name="dto">待添加的客户端瞬时动作 DTO。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> CarInstantActionAddAsync(CarInstantActionDto dto, CancellationToken cancellationToken = default);
    /// <summary>
    /// 异步批量添加客户端瞬时动作 DTO。
    /// </summary>
    /// <param name="dtos">待添加的客户端瞬时动作 DTO 集合。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> CarInstantActionAddAsync(List<CarInstantActionDto> dtos, CancellationToken cancellationToken = default);
    /// <summary>
    /// 异步添加单个客户端瞬时动作实体。
    /// </summary>
    /// <param name="model">待添加的客户端瞬时动作实体。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> CarInstantActionAddAsync(CarInstantAction model, CancellationToken cancellationToken = default);
    /// <summary>
    /// 异步批量添加客户端瞬时动作实体。
    /// </summary>
    /// <param name="models">待添加的客户端瞬时动作实体集合。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> CarInstantActionAddAsync(List<CarInstantAction> models, CancellationToken cancellationToken = default);
    /// <summary>
    /// 异步创建并添加单个客户端瞬时动作。
    /// </summary>
    /// <param name="carId">客户端标识。</param>
    /// <param name="actionType">动作类型。</param>
    /// <param name="remark">备注。</param>
    /// <param name="blockingType">阻塞类型。</param>
    /// <param name="state">瞬时动作状态。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> CarInstantActionAddAsync(String carId, String actionType, String remark = "", String blockingType = "NONE", String state = nameof(InstantActionState.Released), CancellationToken cancellationToken = default);
    /// <summary>
    /// 异步更新单个客户端瞬时动作 DTO。
    /// </summary>
    /// <param name="dto">待更新的客户端瞬时动作 DTO。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> CarInstantActionUpdateAsync(CarInstantActionDto dto, CancellationToken cancellationToken = default);
    /// <summary>
    /// 异步批量更新客户端瞬时动作 DTO。
    /// </summary>
    /// <param name="dtos">待更新的客户端瞬时动作 DTO 集合。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> CarInstantActionUpdateAsync(List<CarInstantActionDto> dtos, CancellationToken cancellationToken = default);
    /// <summary>
    /// 异步设置客户端瞬时动作状态。
    /// </summary>
    /// <param name="actionId">动作主键。</param>
    /// <param name="state">瞬时动作状态。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> SetCarInstantActionStateAsync(String actionId, String state, CancellationToken cancellationToken = default);
    /// <summary>
    /// 异步创建或更新单个客户端瞬时动作实体。
    /// </summary>
    /// <param name="model">待保存的客户端瞬时动作实体。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> CarInstantActionAddOrUpdateAsync(CarInstantAction model, CancellationToken cancellationToken = default);
    /// <summary>
    /// 异步批量创建或更新客户端瞬时动作实体。
    /// </summary>
    /// <param name="models">待保存的客户端瞬时动作实体集合。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> CarInstantActionAddOrUpdateAsync(List<CarInstantAction> models, CancellationToken cancellationToken = default);
    /// <summary>
    /// 异步创建或更新单个客户端瞬时动作 DTO。
    /// </summary>
    /// <param name="dto">待保存的客户端瞬时动作 DTO。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> CarInstantActionAddOrUpdateAsync(CarInstantActionDto dto, CancellationToken cancellationToken = default);
    /// <summary>
    /// 异步批量创建或更新客户端瞬时动作 DTO。
    /// </summary>
    /// <param name="dtos">待保存的客户端瞬时动作 DTO 集合。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> CarInstantActionAddOrUpdateAsync(List<CarInstantActionDto> dtos, CancellationToken cancellationToken = default);
    /// <summary>
    /// 异步删除单个客户端瞬时动作。
    /// </summary>
    /// <param name="keyValue">动作主键。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> CarInstantActionDeleteAsync(String keyValue, CancellationToken cancellationToken = default);
    /// <summary>
    /// 异步批量删除客户端瞬时动作。
    /// </summary>
    /// <param name="keyValues">动作主键集合。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> CarInstantActionDeleteAsync(List<String> keyValues, CancellationToken cancellationToken = default);
    #endregion

    #region 瞬时参数 CarInstantParameter

    /// <summary>
    /// 设置客户端瞬时参数值 Set car instant parameter value
    /// </summary>
    /// <param name="parameterId">参数标识 Parameter id</param>
    /// <param name="value">参数值 Value</param>
    /// <returns></returns>
    Task<int> SetCarInstantParameterValueAsync(String parameterId, String value, CancellationToken cancellationToken = default);
    /// <summary>
    /// 异步创建或更新单个客户端瞬时参数。
    /// </summary>
    /// <param name="dto">待保存的客户端瞬时参数 DTO。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> CarInstantParameterAddOrUpdateAsync(CarInstantParameterDto dto, CancellationToken cancellationToken = default);
    /// <summary>
    /// 异步批量创建或更新客户端瞬时参数。
    /// </summary>
    /// <param name="dtos">待保存的客户端瞬时参数 DTO 集合。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> CarInstantParameterAddOrUpdateAsync(List<CarInstantParameterDto> dtos, CancellationToken cancellationToken = default);
    /// <summary>
    /// 异步删除单个客户端瞬时参数。
    /// </summary>
    /// <param name="keyValue">参数主键。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> CarInstantParameterDeleteAsync(String keyValue, CancellationToken cancellationToken = default);
    /// <summary>
    /// 异步批量删除客户端瞬时参数。
    /// </summary>
    /// <param name="keyValues">参数主键集合。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> CarInstantParameterDeleteAsync(List<String> keyValues, CancellationToken cancellationToken = default);
    #endregion

    #region 任务实例 TaskInstance

    /// <summary>
    /// 任务实例添加完成事件。
    /// </summary>
    event TaskInstanceAddCompletedHandler? TaskInstanceAddCompleted;

    /// <summary>
    /// 新增任务实例 Add task instance
    /// </summary>
    /// <param name="task">任务实例 Task instance</param>
    /// <returns></returns>
    int TaskInstanceAdd(TaskInstance task);
    /// <summary>
    /// 异步新增一个任务实例。
    /// </summary>
    /// <param name="dto">任务实例 DTO（含完整的流程快照）。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> TaskInstanceAddAsync(TaskInstanceDto dto, CancellationToken cancellationToken = default);
    /// <summary>
    /// 异步批量新增多个任务实例。
    /// </summary>
    /// <param name="dtos">任务实例 DTO 集合。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> TaskInstanceAddAsync(List<TaskInstanceDto> dtos, CancellationToken cancellationToken = default);
    /// <summary>
    /// 异步保存单个任务实例主体实体。
    /// </summary>
    /// <param name="model">任务实例实体。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> TaskInstanceAddAsync(TaskInstance model, CancellationToken cancellationToken = default);
    /// <summary>
    /// 异步保存多个任务实例主体实体。
    /// </summary>
    /// <param name="models">任务实例实体集合。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> TaskInstanceAddAsync(List<TaskInstance> models, CancellationToken cancellationToken = default);
    /// <summary>
    /// 异步从 DTO 中由开发者提供的 <paramref name="taskTemplateCode"/> 查出模版，写进 DTO 再按上面的路径走。
    /// </summary>
    /// <param name="dto">任务实例 DTO（其中 <see cref="WELBEZO.Data.Models.Flow.TaskInstance.TaskTemplateId"/> 会被覆盖成查出的主键）。</param>
    /// <param name="taskTemplateCode">由开发者给出的模版编号（唯一，必填非空）。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> TaskInstanceAddAsync(TaskInstanceDto dto, string taskTemplateCode, CancellationToken cancellationToken = default);
    /// <summary>
    /// 异步仅用模版默认值生成一个任务实例。
    /// </summary>
    /// <param name="taskTemplateCode">模版编号。</param>
    /// <param name="code">实例编号（可与模版编号相同）。</param>
    /// <param name="state">任务状态。</param>
    /// <param name="carTypeId">车型标识（为空则回退/忽略）。</param>
    /// <param name="carId">客户端标识（为空则回退/忽略）。</param>
    /// <param name="name">任务名称（为空则用模版名称）。</param>
    /// <param name="type">任务类别（默认 <see cref="TaskType.Normal"/>）。</param>
    /// <param name="priority">优先级（为空则用模版默认优先级）。</param>
    /// <param name="isBreak">是否允许被打断（为空则用模版默认）。</param>
    /// <param name="isPreempt">是否允许抢占（为空则用模版默认）。</param>
    /// <param name="nodes">流程节点编号数组（为空或<c>null</c>走模版拷贝链路）。</param>
    /// <param name="edges">流程连线编号数组（为空或<c>null</c>走模版拷贝链路）。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> TaskInstanceAddAsync(string taskTemplateCode, string code, string state = "Released", string? carTypeId = null, string? carId = null, string? name = null, string type = nameof(TaskType.Normal), double? priority = null, bool? isBreak = null, bool? isPreempt = null, string[]? nodes = null, string[]? edges = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// 异步更新单个任务实例 DTO。
    /// </summary>
    /// <param name="dto">任务实例 DTO。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> TaskInstanceUpdateAsync(TaskInstanceDto dto, CancellationToken cancellationToken = default);
    /// <summary>
    /// 异步批量更新任务实例 DTO。
    /// </summary>
    /// <param name="dtos">任务实例 DTO 集合。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> TaskInstanceUpdateAsync(List<TaskInstanceDto> dtos, CancellationToken cancellationToken = default);
    /// <summary>
    /// 异步设置任务实例状态。
    /// </summary>
    /// <param name="taskId">任务主键。</param>
    /// <param name="state">任务状态。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> SetTaskInstanceStateAsync(String taskId, String state, CancellationToken cancellationToken = default);
    /// <summary>
    /// 异步设置任务实例优先级。
    /// </summary>
    /// <param name="taskId">任务主键。</param>
    /// <param name="priority">优先级。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> SetTaskInstancePriorityAsync(String taskId, double? priority, CancellationToken cancellationToken = default);
    /// <summary>
    /// 异步设置任务实例是否允许被打断。
    /// </summary>
    /// <param name="taskId">任务主键。</param>
    /// <param name="value">目标是否允许被打断。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> SetTaskInstanceBreakAsync(String taskId, Boolean value, CancellationToken cancellationToken = default);
    /// <summary>
    /// 异步设置任务实例是否允许抢占。
    /// </summary>
    /// <param name="taskId">任务主键。</param>
    /// <param name="value">目标是否允许抢占。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> SetTaskInstancePreemptAsync(String taskId, Boolean value, CancellationToken cancellationToken = default);
    /// <summary>
    /// 异步创建或更新单个任务实例 DTO。
    /// </summary>
    /// <param name="dto">任务实例 DTO。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> TaskInstanceAddOrUpdateAsync(TaskInstanceDto dto, CancellationToken cancellationToken = default);
    /// <summary>
    /// 异步批量创建或更新任务实例 DTO。
    /// </summary>
    /// <param name="dtos">任务实例 DTO 集合。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> TaskInstanceAddOrUpdateAsync(List<TaskInstanceDto> dtos, CancellationToken cancellationToken = default);
    /// <summary>
    /// 异步删除单个任务实例。
    /// </summary>
    /// <param name="keyValue">任务主键。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> TaskInstanceDeleteAsync(String keyValue, CancellationToken cancellationToken = default);
    /// <summary>
    /// 异步批量删除任务实例。
    /// </summary>
    /// <param name="keyValues">任务主键集合。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> TaskInstanceDeleteAsync(List<String> keyValues, CancellationToken cancellationToken = default);
    /// <summary>
    /// 异步设置任务流程项状态。
    /// </summary>
    /// <param name="processId">流程项主键。</param>
    /// <param name="state">流程项状态。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> SetTaskInstanceProcessStateAsync(String processId, String state, CancellationToken cancellationToken = default);
    /// <summary>
    /// 异步创建或更新单个任务流程项。
    /// </summary>
    /// <param name="dto">任务流程项 DTO。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> TaskInstanceProcessAddOrUpdateAsync(TaskInstanceProcessDto dto, CancellationToken cancellationToken = default);
    /// <summary>
    /// 异步批量创建或更新任务流程项。
    /// </summary>
    /// <param name="dtos">任务流程项 DTO 集合。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> TaskInstanceProcessAddOrUpdateAsync(List<TaskInstanceProcessDto> dtos, CancellationToken cancellationToken = default);
    /// <summary>
    /// 异步删除单个任务流程项。
    /// </summary>
    /// <param name="keyValue">流程项主键。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> TaskInstanceProcessDeleteAsync(String keyValue, CancellationToken cancellationToken = default);
    /// <summary>
    /// 异步批量删除任务流程项。
    /// </summary>
    /// <param name="keyValues">流程项主键集合。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> TaskInstanceProcessDeleteAsync(List<String> keyValues, CancellationToken cancellationToken = default);
    /// <summary>
    /// 异步设置任务动作状态。
    /// </summary>
    /// <param name="actionId">动作主键。</param>
    /// <param name="state">任务状态。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> SetTaskInstanceActionStateAsync(String actionId, String state, CancellationToken cancellationToken = default);
    /// <summary>
    /// 异步创建或更新任务动作。
    /// </summary>
    /// <param name="dto">任务动作 DTO。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> TaskInstanceActionAddOrUpdateAsync(TaskInstanceActionDto dto, CancellationToken cancellationToken = default);
    /// <summary>
    /// 异步批量创建或更新任务动作。
    /// </summary>
    /// <param name="dtos">任务动作 DTO 集合。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> TaskInstanceActionAddOrUpdateAsync(List<TaskInstanceActionDto> dtos, CancellationToken cancellationToken = default);
    /// <summary>
    /// 异步删除任务动作。
    /// </summary>
    /// <param name="keyValue">动作主键。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> TaskInstanceActionDeleteAsync(String keyValue, CancellationToken cancellationToken = default);
    /// <summary>
    /// 异步批量删除任务动作。
    /// </summary>
    /// <param name="keyValues">动作主键集合。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> TaskInstanceActionDeleteAsync(List<String> keyValues, CancellationToken cancellationToken = default);
    /// <summary>
    /// 异步更新单个任务参数值。
    /// </summary>
    /// <param name="parameterId">参数主键。</param>
    /// <param name="value">参数值。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> SetTaskInstanceParameterValueAsync(String parameterId, String value, CancellationToken cancellationToken = default);
    /// <summary>
    /// 异步创建或更新单个任务参数。
    /// </summary>
    /// <param name="dto">任务参数 DTO。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> TaskInstanceParameterAddOrUpdateAsync(TaskInstanceParameterDto dto, CancellationToken cancellationToken = default);
    /// <summary>
    /// 异步批量创建或更新任务参数。
    /// </summary>
    /// <param name="dtos">任务参数 DTO 集合。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> TaskInstanceParameterAddOrUpdateAsync(List<TaskInstanceParameterDto> dtos, CancellationToken cancellationToken = default);
    /// <summary>
    /// 异步删除单个任务参数。
    /// </summary>
    /// <param name="keyValue">参数主键。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> TaskInstanceParameterDeleteAsync(String keyValue, CancellationToken cancellationToken = default);
    /// <summary>
    /// 异步批量删除任务参数。
    /// </summary>
    /// <param name="keyValues">参数主键集合。</param>
    /// <param name="cancellationToken">取消标识。</param>
    /// <returns>受影响记录数。</returns>
    Task<int> TaskInstanceParameterDeleteAsync(List<String> keyValues, CancellationToken cancellationToken = default);
    #endregion

    #region 数据字典 DictItem
    /// <summary>
    /// 字典项模型
    /// </summary>
    IEnumerable<DictItemDto> DictItems { set; }
    /// <summary>
    /// 根据字典编码和编号获取字典项
    /// </summary>
    RuntimeDictItem? FindDictItemByCode(String dictCode, String code);
    /// <summary>
    /// 根据字典编码和值获取字典项
    /// </summary>
    RuntimeDictItem? FindDictItemByValue(String dictCode, Int32 value);
    #endregion

    #region 事件
    /// <summary>
    /// 启动服务启动事件
    /// </summary>
    event BootServiceStartingHandler? BootServiceStarting;
    /// <summary>
    /// 启动服务启动完成事件
    /// </summary>
    event BootServiceStartedHandler? BootServiceStarted;
    /// <summary>
    /// 启动服务停止事件
    /// </summary>
    event BootServiceStoppingHandler? BootServiceStopping;
    /// <summary>
    /// 启动服务停止完成事件
    /// </summary>
    event BootServiceStoppedHandler? BootServiceStopped;

    /// <summary>
    /// 归档服务启动事件
    /// </summary>
    event ArchiveServiceStartingHandler? ArchiveServiceStarting;
    /// <summary>
    /// 归档服务启动完成事件
    /// </summary>
    event ArchiveServiceStartedHandler? ArchiveServiceStarted;
    /// <summary>
    /// 归档服务执行中事件
    /// </summary>
    event ArchiveServiceElapsingHandler? ArchiveServiceElapsing;
    /// <summary>
    /// 归档服务执行完成事件
    /// </summary>
    event ArchiveServiceElapsedHandler? ArchiveServiceElapsed;
    /// <summary>
    /// 归档服务停止事件
    /// </summary>
    event ArchiveServiceStoppingHandler? ArchiveServiceStopping;
    /// <summary>
    /// 归档服务停止完成事件
    /// </summary>
    event ArchiveServiceStoppedHandler? ArchiveServiceStopped;

    /// <summary>
    /// 通信流量服务启动事件
    /// </summary>
    event TrafficServiceStartingHandler? TrafficServiceStarting;
    /// <summary>
    /// 通信流量服务启动完成事件
    /// </summary>
    event TrafficServiceStartedHandler? TrafficServiceStarted;
    /// <summary>
    /// 通信流量服务执行中事件
    /// </summary>
    event TrafficServiceElapsingHandler? TrafficServiceElapsing;
    /// <summary>
    /// 通信流量服务执行完成事件
    /// </summary>
    event TrafficServiceElapsedHandler? TrafficServiceElapsed;
    /// <summary>
    /// 通信流量服务停止事件
    /// </summary>
    event TrafficServiceStoppingHandler? TrafficServiceStopping;
    /// <summary>
    /// 通信流量服务停止完成事件
    /// </summary>
    event TrafficServiceStoppedHandler? TrafficServiceStopped;

    /// <summary>
    /// 任务流程服务启动事件
    /// </summary>
    event FlowServiceStartingHandler? FlowServiceStarting;
    /// <summary>
    /// 任务流程服务启动完成事件
    /// </summary>
    event FlowServiceStartedHandler? FlowServiceStarted;
    /// <summary>
    /// 任务流程服务执行中事件
    /// </summary>
    event FlowServiceElapsingHandler? FlowServiceElapsing;
    /// <summary>
    /// 任务流程服务执行完成事件
    /// </summary>
    event FlowServiceElapsedHandler? FlowServiceElapsed;
    /// <summary>
    /// 任务流程服务停止事件
    /// </summary>
    event FlowServiceStoppingHandler? FlowServiceStopping;
    /// <summary>
    /// 任务流程服务停止完成事件
    /// </summary>
    event FlowServiceStoppedHandler? FlowServiceStopped;

    /// <summary>
    /// 更新服务启动事件
    /// </summary>
    event UpdateServiceStartingHandler? UpdateServiceStarting;
    /// <summary>
    /// 更新服务启动完成事件
    /// </summary>
    event UpdateServiceStartedHandler? UpdateServiceStarted;
    /// <summary>
    /// 更新服务执行中事件
    /// </summary>
    event UpdateServiceElapsingHandler? UpdateServiceElapsing;
    /// <summary>
    /// 更新服务执行完成事件
    /// </summary>
    event UpdateServiceElapsedHandler? UpdateServiceElapsed;
    /// <summary>
    /// 更新服务停止事件
    /// </summary>
    event UpdateServiceStoppingHandler? UpdateServiceStopping;
    /// <summary>
    /// 更新服务停止完成事件
    /// </summary>
    event UpdateServiceStoppedHandler? UpdateServiceStopped;

    /// <summary>
    /// 客户端请求服务启动事件
    /// </summary>
    event CarServiceRequestStartingHandler? CarServiceRequestStarting;
    /// <summary>
    /// 客户端请求服务启动完成事件
    /// </summary>
    event CarServiceRequestStartedHandler? CarServiceRequestStarted;
    /// <summary>
    /// 客户端请求服务执行中事件
    /// </summary>
    event CarServiceRequestElapsingHandler? CarServiceRequestElapsing;
    /// <summary>
    /// 客户端请求服务执行完成事件
    /// </summary>
    event CarServiceRequestElapsedHandler? CarServiceRequestElapsed;
    /// <summary>
    /// 客户端请求服务停止事件
    /// </summary>
    event CarServiceRequestStoppingHandler? CarServiceRequestStopping;
    /// <summary>
    /// 客户端请求服务停止完成事件
    /// </summary>
    event CarServiceRequestStoppedHandler? CarServiceRequestStopped;
    /// <summary>
    /// 客户端请求服务解绑事件
    /// </summary>
    event CarServiceRequestEndingHandler? CarServiceRequestEnding;
    /// <summary>
    /// 客户端请求服务解绑完成事件
    /// </summary>
    event CarServiceRequestEndedHandler? CarServiceRequestEnded;

    /// <summary>
    /// 客户端响应服务启动事件
    /// </summary>
    event CarServiceResponseStartingHandler? CarServiceResponseStarting;
    /// <summary>
    /// 客户端响应服务启动完成事件
    /// </summary>
    event CarServiceResponseStartedHandler? CarServiceResponseStarted;
    /// <summary>
    /// 客户端响应服务执行中事件
    /// </summary>
    event CarServiceResponseElapsingHandler? CarServiceResponseElapsing;
    /// <summary>
    /// 客户端响应服务执行完成事件
    /// </summary>
    event CarServiceResponseElapsedHandler? CarServiceResponseElapsed;
    /// <summary>
    /// 客户端响应服务停止事件
    /// </summary>
    event CarServiceResponseStoppingHandler? CarServiceResponseStopping;
    /// <summary>
    /// 客户端响应服务停止完成事件
    /// </summary>
    event CarServiceResponseStoppedHandler? CarServiceResponseStopped;
    /// <summary>
    /// 客户端响应服务解绑事件
    /// </summary>
    event CarServiceResponseEndingHandler? CarServiceResponseEnding;
    /// <summary>
    /// 客户端响应服务解绑完成事件
    /// </summary>
    event CarServiceResponseEndedHandler? CarServiceResponseEnded;
    #endregion
}
