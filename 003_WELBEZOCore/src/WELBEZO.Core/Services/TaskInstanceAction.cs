using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Flow;

namespace WELBEZO.Core.Services;

#region Run
/// <summary>
/// 尝试分派任务实例操作执行处理委托
/// 参数：
/// - car: 结果车辆对象
/// - result: 任务实例操作对象
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryTaskInstanceActionDistributedHandler(Car car, ref TaskInstanceAction result);

/// <summary>
/// 尝试任务实例操作执行处理委托
/// 参数：
/// - car: 结果车辆对象
/// - result: 任务实例操作对象
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryTaskInstanceActionExecuteHandler(Car car, ref TaskInstanceAction result);

/// <summary>
/// 尝试任务实例操作正在执行完成处理委托
/// 参数：
/// - car: 结果车辆对象
/// - result: 任务实例操作对象
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryTaskInstanceActionCompletingHandler(Car car, ref TaskInstanceAction result);

/// <summary>
/// 尝试任务实例操作执行完成处理委托
/// 参数：
/// - car: 结果车辆对象
/// - result: 任务实例操作对象
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryTaskInstanceActionCompletedHandler(Car car, ref TaskInstanceAction result);
#endregion

#region Fault
/// <summary>
/// 尝试任务实例操作故障处理委托
/// 参数：
/// - car: 结果车辆对象
/// - result: 任务实例操作对象
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryTaskInstanceActionFaultedHandler(Car car, ref TaskInstanceAction result);

/// <summary>
/// 尝试任务实例操作正在故障处理委托
/// 参数：
/// - car: 结果车辆对象
/// - result: 任务实例操作对象
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryTaskInstanceActionFaultingHandler(Car car, ref TaskInstanceAction result);
#endregion

#region Cancel
/// <summary>
/// 尝试任务实例操作取消执行处理委托
/// 参数：
/// - car: 结果车辆对象
/// - result: 任务实例操作对象
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryTaskInstanceActionCanceledHandler(Car car, ref TaskInstanceAction result);

/// <summary>
/// 尝试任务实例操作正在取消处理委托
/// 参数：
/// - car: 结果车辆对象
/// - result: 任务实例操作对象
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryTaskInstanceActionCancelingHandler(Car car, ref TaskInstanceAction result);
#endregion

#region Control
/// <summary>
/// 尝试任务实例操作停止处理委托
/// 参数：
/// - car: 结果车辆对象
/// - result: 任务实例操作对象
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryTaskInstanceActionStopHandler(Car car, ref TaskInstanceAction result);

/// <summary>
/// 尝试任务实例操作执行处理委托
/// 参数：
/// - car: 结果车辆对象
/// - result: 任务实例操作对象
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryTaskInstanceActionRunningHandler(Car car, ref TaskInstanceAction result);

/// <summary>
/// 尝试任务实例操作正在执行恢复处理委托
/// 参数：
/// - car: 结果车辆对象
/// - result: 任务实例操作对象
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryTaskInstanceActionResumingHandler(Car car, ref TaskInstanceAction result);

/// <summary>
/// 尝试任务实例操作恢复处理委托
/// 参数：
/// - car: 结果车辆对象
/// - result: 任务实例操作对象
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryTaskInstanceActionResumedHandler(Car car, ref TaskInstanceAction result);

/// <summary>
/// 尝试任务实例操作正在执行暂停处理委托
/// 参数：
/// - car: 结果车辆对象
/// - result: 任务实例操作对象
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryTaskInstanceActionPausingHandler(Car car, ref TaskInstanceAction result);

/// <summary>
/// 尝试任务实例操作暂停处理委托
/// 参数：
/// - car: 结果车辆对象
/// - result: 任务实例操作对象
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryTaskInstanceActionPausedHandler(Car car, ref TaskInstanceAction result);
#endregion
