using WELBEZO.Boot.Services.Archives;
using WELBEZO.Boot.Services.Cars;
using WELBEZO.Boot.Services.Flows;
using WELBEZO.Boot.Services.Traffics;
using WELBEZO.Boot.Services.Updates;

namespace WELBEZO.Boot.Services;

/// <summary>
/// 归档服务执行完成委托
/// </summary>
public delegate void ArchiveServiceElapsedHandler(ArchiveService archiveService);
/// <summary>
/// 归档服务执行中委托
/// </summary>
public delegate void ArchiveServiceElapsingHandler(ArchiveService archiveService);
/// <summary>
/// 归档服务启动完成委托
/// </summary>
public delegate void ArchiveServiceStartedHandler(ArchiveService archiveService);
/// <summary>
/// 归档服务启动委托
/// </summary>
public delegate void ArchiveServiceStartingHandler(ArchiveService archiveService);
/// <summary>
/// 归档服务停止完成委托
/// </summary>
public delegate void ArchiveServiceStoppedHandler(ArchiveService archiveService);
/// <summary>
/// 归档服务停止委托
/// </summary>
public delegate void ArchiveServiceStoppingHandler(ArchiveService archiveService);

/// <summary>
/// 启动服务启动完成委托
/// </summary>
public delegate void BootServiceStartedHandler(BootService bootService);
/// <summary>
/// 启动服务启动委托
/// </summary>
public delegate void BootServiceStartingHandler(BootService bootService);
/// <summary>
/// 启动服务停止完成委托
/// </summary>
public delegate void BootServiceStoppedHandler(BootService bootService);
/// <summary>
/// 启动服务停止委托
/// </summary>
public delegate void BootServiceStoppingHandler(BootService bootService);

/// <summary>
/// 客户端请求服务执行完成委托
/// </summary>
public delegate void CarServiceRequestElapsedHandler(CarService carService);
/// <summary>
/// 客户端请求服务执行中委托
/// </summary>
public delegate void CarServiceRequestElapsingHandler(CarService carService);
/// <summary>
/// 客户端请求服务解绑完成委托
/// </summary>
public delegate void CarServiceRequestEndedHandler(CarService carService);
/// <summary>
/// 客户端请求服务解绑委托
/// </summary>
public delegate void CarServiceRequestEndingHandler(CarService carService);
/// <summary>
/// 客户端请求服务启动完成委托
/// </summary>
public delegate void CarServiceRequestStartedHandler(CarService carService);
/// <summary>
/// 客户端请求服务启动委托
/// </summary>
public delegate void CarServiceRequestStartingHandler(CarService carService);
/// <summary>
/// 客户端请求服务停止完成委托
/// </summary>
public delegate void CarServiceRequestStoppedHandler(CarService carService);
/// <summary>
/// 客户端请求服务停止委托
/// </summary>
public delegate void CarServiceRequestStoppingHandler(CarService carService);

/// <summary>
/// 客户端响应服务执行完成委托
/// </summary>
public delegate void CarServiceResponseElapsedHandler(CarService carService);
/// <summary>
/// 客户端响应服务执行中委托
/// </summary>
public delegate void CarServiceResponseElapsingHandler(CarService carService);
/// <summary>
/// 客户端响应服务解绑完成委托
/// </summary>
public delegate void CarServiceResponseEndedHandler(CarService carService);
/// <summary>
/// 客户端响应服务解绑委托
/// </summary>
public delegate void CarServiceResponseEndingHandler(CarService carService);
/// <summary>
/// 客户端响应服务启动完成委托
/// </summary>
public delegate void CarServiceResponseStartedHandler(CarService carService);
/// <summary>
/// 客户端响应服务启动委托
/// </summary>
public delegate void CarServiceResponseStartingHandler(CarService carService);
/// <summary>
/// 客户端响应服务停止完成委托
/// </summary>
public delegate void CarServiceResponseStoppedHandler(CarService carService);
/// <summary>
/// 客户端响应服务停止委托
/// </summary>
public delegate void CarServiceResponseStoppingHandler(CarService carService);

/// <summary>
/// 任务流程服务执行完成委托
/// </summary>
public delegate void FlowServiceElapsedHandler(FlowService flowService);
/// <summary>
/// 任务流程服务执行中委托
/// </summary>
public delegate void FlowServiceElapsingHandler(FlowService flowService);
/// <summary>
/// 任务流程服务启动完成委托
/// </summary>
public delegate void FlowServiceStartedHandler(FlowService flowService);
/// <summary>
/// 任务流程服务启动委托
/// </summary>
public delegate void FlowServiceStartingHandler(FlowService flowService);
/// <summary>
/// 任务流程服务停止完成委托
/// </summary>
public delegate void FlowServiceStoppedHandler(FlowService flowService);
/// <summary>
/// 任务流程服务停止委托
/// </summary>
public delegate void FlowServiceStoppingHandler(FlowService flowService);

/// <summary>
/// 任务实例添加完成委托
/// </summary>
public delegate void TaskInstanceAddCompletedHandler(TaskInstanceAddResult result);

/// <summary>
/// 通信流量服务执行完成委托
/// </summary>
public delegate void TrafficServiceElapsedHandler(TrafficService trafficService);
/// <summary>
/// 通信流量服务执行中委托
/// </summary>
public delegate void TrafficServiceElapsingHandler(TrafficService trafficService);
/// <summary>
/// 通信流量服务启动完成委托
/// </summary>
public delegate void TrafficServiceStartedHandler(TrafficService trafficService);
/// <summary>
/// 通信流量服务启动委托
/// </summary>
public delegate void TrafficServiceStartingHandler(TrafficService trafficService);
/// <summary>
/// 通信流量服务停止完成委托
/// </summary>
public delegate void TrafficServiceStoppedHandler(TrafficService trafficService);
/// <summary>
/// 通信流量服务停止委托
/// </summary>
public delegate void TrafficServiceStoppingHandler(TrafficService trafficService);

/// <summary>
/// 更新服务执行完成委托
/// </summary>
public delegate void UpdateServiceElapsedHandler(UpdateService updateService);
/// <summary>
/// 更新服务执行中委托
/// </summary>
public delegate void UpdateServiceElapsingHandler(UpdateService updateService);
/// <summary>
/// 更新服务启动完成委托
/// </summary>
public delegate void UpdateServiceStartedHandler(UpdateService updateService);
/// <summary>
/// 更新服务启动委托
/// </summary>
public delegate void UpdateServiceStartingHandler(UpdateService updateService);
/// <summary>
/// 更新服务停止完成委托
/// </summary>
public delegate void UpdateServiceStoppedHandler(UpdateService updateService);
/// <summary>
/// 更新服务停止委托
/// </summary>
public delegate void UpdateServiceStoppingHandler(UpdateService updateService);
