using WELBEZO.Core.Services.Traffics;
using WELBEZO.Data.Models.Base;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Flow;

namespace WELBEZO.Core.Services;

#region Triggers
/// <summary>
/// 尝试选择抢占任务实例处理委托
/// 参数：
/// - car: 车辆对象
/// - prevTaskInstance: 上一个任务实例
/// - taskInstances: 任务实例列表
/// - result: 选择的任务实例
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TrySelectPreemptTaskInstanceHandler(Car car, TaskInstance prevTaskInstance, List<TaskInstance> taskInstances, ref TaskInstance result);
#endregion

#region Rule
/// <summary>
/// 尝试执行车辆任务分配处理委托
/// 参数：
/// - taskInstances: 任务实例列表
/// - result: 分配后的任务实例列表
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryOrderDistributeTaskInstancesHandler(List<TaskInstance> taskInstances, ref List<TaskInstance> result);
#endregion

#region Avoid
/// <summary>
/// 尝试配置冲突请求项处理委托
/// 参数：
/// - car: 车辆对象
/// - options: 配置选项
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryConfigureTrafficAvoidOptionsHandler(Car car, ref TrafficAvoidOptions options);

/// <summary>
/// 尝试承担避让任务
/// 参数：
/// - carTraffic: 车辆流量对象
/// - result: 避让任务实例
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryTrafficAvoidUnilateralExecuteHandler(CarTraffic carTraffic, ref TaskInstance result);

/// <summary>
/// 尝试执行承担避让任务
/// 参数：
/// - carTraffic: 车辆流量对象
/// - result: 避让任务实例
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryTrafficAvoidExecuteHandler(CarTraffic carTraffic, ref TaskInstance result);

/// <summary>
/// 尝试执行承担相互避让任务
/// 参数：
/// - carTraffic: 车辆流量对象
/// - result: 避让任务实例
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryTrafficAvoidMutualExecuteHandler(CarTraffic carTraffic, ref TaskInstance result);

/// <summary>
/// 尝试执行承担避让任务实例列表
/// 参数：
/// - carTraffics: 车辆流量对象列表
/// - result: 避让任务实例列表
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryTrafficAvoidsExecuteHandler(List<CarTraffic> carTraffics, ref List<TaskInstance> result);
#endregion
