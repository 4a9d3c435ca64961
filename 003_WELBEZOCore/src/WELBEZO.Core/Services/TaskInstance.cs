using WELBEZO.Core.Services.Data;
using WELBEZO.Data.Models.Base;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Flow;

namespace WELBEZO.Core.Services;

#region Run
/// <summary>
/// 尝试分派任务实例执行处理委托
/// 参数：
/// - car: 结果车辆对象
/// - result: 任务实例对象
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryTaskInstanceDistributedHandler(Car car, ref TaskInstance result);

/// <summary>
/// 尝试任务实例执行处理委托
/// 参数：
/// - car: 结果车辆对象
/// - result: 任务实例对象
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryTaskInstanceExecuteHandler(Car car, ref TaskInstance result);

/// <summary>
/// 尝试任务实例正在执行完成处理委托
/// 参数：
/// - car: 结果车辆对象
/// - result: 任务实例对象
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryTaskInstanceCompletingHandler(Car car, ref TaskInstance result);

/// <summary>
/// 尝试任务实例执行完成处理委托
/// 参数：
/// - car: 结果车辆对象
/// - result: 任务实例对象
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryTaskInstanceCompletedHandler(Car car, ref TaskInstance result);
#endregion

#region Fault
/// <summary>
/// 尝试任务实例故障处理委托
/// 参数：
/// - car: 结果车辆对象
/// - result: 任务实例对象
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryTaskInstanceFaultedHandler(Car car, ref TaskInstance result);

/// <summary>
/// 尝试任务实例正在故障处理委托
/// 参数：
/// - car: 结果车辆对象
/// - result: 任务实例对象
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryTaskInstanceFaultingHandler(Car car, ref TaskInstance result);
#endregion

#region Cancel
/// <summary>
/// 尝试任务实例取消执行处理委托
/// 参数：
/// - car: 结果车辆对象
/// - result: 任务实例对象
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryTaskInstanceCanceledHandler(Car car, ref TaskInstance result);

/// <summary>
/// 尝试任务实例正在取消处理委托
/// 参数：
/// - car: 结果车辆对象
/// - result: 任务实例对象
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryTaskInstanceCancelingHandler(Car car, ref TaskInstance result);
#endregion

#region Control
/// <summary>
/// 尝试任务实例停止处理委托
/// 参数：
/// - car: 结果车辆对象
/// - result: 任务实例对象
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryTaskInstanceStopHandler(Car car, ref TaskInstance result);

/// <summary>
/// 尝试任务实例执行处理委托
/// 参数：
/// - car: 结果车辆对象
/// - result: 任务实例对象
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryTaskInstanceRunningHandler(Car car, ref TaskInstance result);

/// <summary>
/// 尝试任务实例正在执行恢复处理委托
/// 参数：
/// - car: 结果车辆对象
/// - result: 任务实例对象
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryTaskInstanceResumingHandler(Car car, ref TaskInstance result);

/// <summary>
/// 尝试任务实例恢复处理委托
/// 参数：
/// - car: 结果车辆对象
/// - result: 任务实例对象
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryTaskInstanceResumedHandler(Car car, ref TaskInstance result);

/// <summary>
/// 尝试任务实例正在执行暂停处理委托
/// 参数：
/// - car: 结果车辆对象
/// - result: 任务实例对象
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryTaskInstancePausingHandler(Car car, ref TaskInstance result);

/// <summary>
/// 尝试任务实例暂停处理委托
/// 参数：
/// - car: 结果车辆对象
/// - result: 任务实例对象
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryTaskInstancePausedHandler(Car car, ref TaskInstance result);
#endregion

#region Validate
/// <summary>
/// 尝试任务实例添加验证处理委托
/// 参数：
/// - taskInstance: 任务实例对象
/// - result: 验证结果
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryValidateTaskInstanceAddHandler(TaskInstance taskInstance, ref string result);

/// <summary>
/// 尝试任务实例调度验证处理委托
/// 参数：
/// - taskInstance: 任务实例对象
/// - car: 车辆对象
/// - result: 验证结果
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryValidateTaskInstanceDispatchHandler(TaskInstance taskInstance, Car car, ref bool result);
#endregion

#region Default
/// <summary>
/// 尝试任务实例查找车辆处理委托
/// </summary>
/// <param name="taskInstance">任务实例对象</param>
/// <param name="node">节点对象</param>
/// <param name="result">计算结果</param>
/// <param name="hasCandidate">是否存在候选车辆</param>
public delegate bool? TryTaskInstanceFindCarHandler(TaskInstance taskInstance, Node node, ref Car? result, ref bool hasCandidate);

/// <summary>
/// 尝试任务实例查找起点处理委托
/// </summary>
/// <param name="taskInstance">任务实例对象</param>
/// <param name="result">计算结果</param>
public delegate bool? TryTaskInstanceFindStartHandler(TaskInstance taskInstance, ref Node result);
#endregion

#region Constraint
/// <summary>
/// 尝试任务实例约束计算值处理委托
/// </summary>
/// <param name="taskInstance">任务实例对象</param>
/// <param name="result">计算结果</param>
public delegate bool? TryGetTaskConstraintResourcesHandler(TaskInstance taskInstance, ref List<TaskConstraintResource> result);
#endregion
