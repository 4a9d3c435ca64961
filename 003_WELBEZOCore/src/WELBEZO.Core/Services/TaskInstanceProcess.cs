using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Flow;

namespace WELBEZO.Core.Services;

#region Run
/// <summary>
/// 尝试分派任务执行单元执行处理委托
/// 参数：
/// - car: 结果车辆对象
/// - result: 任务执行单元对象
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryTaskInstanceProcessDistributedHandler(Car car, ref TaskInstanceProcess result);

/// <summary>
/// 尝试任务执行单元执行处理委托
/// 参数：
/// - car: 结果车辆对象
/// - result: 任务执行单元对象
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryTaskInstanceProcessExecuteHandler(Car car, ref TaskInstanceProcess result);

/// <summary>
/// 尝试任务执行单元正在执行完成处理委托
/// 参数：
/// - car: 结果车辆对象
/// - result: 任务执行单元对象
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryTaskInstanceProcessCompletingHandler(Car car, ref TaskInstanceProcess result);

/// <summary>
/// 尝试任务执行单元执行完成处理委托
/// 参数：
/// - car: 结果车辆对象
/// - result: 任务执行单元对象
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryTaskInstanceProcessCompletedHandler(Car car, ref TaskInstanceProcess result);
#endregion

#region Fault
/// <summary>
/// 尝试任务执行单元故障处理委托
/// 参数：
/// - car: 结果车辆对象
/// - result: 任务执行单元对象
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryTaskInstanceProcessFaultedHandler(Car car, ref TaskInstanceProcess result);

/// <summary>
/// 尝试任务执行单元正在故障处理委托
/// 参数：
/// - car: 结果车辆对象
/// - result: 任务执行单元对象
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryTaskInstanceProcessFaultingHandler(Car car, ref TaskInstanceProcess result);
#endregion

#region Cancel
/// <summary>
/// 尝试任务执行单元取消执行处理委托
/// 参数：
/// - car: 结果车辆对象
/// - result: 任务执行单元对象
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryTaskInstanceProcessCanceledHandler(Car car, ref TaskInstanceProcess result);

/// <summary>
/// 尝试任务执行单元正在取消处理委托
/// 参数：
/// - car: 结果车辆对象
/// - result: 任务执行单元对象
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryTaskInstanceProcessCancelingHandler(Car car, ref TaskInstanceProcess result);
#endregion

#region Control
/// <summary>
/// 尝试任务执行单元停止处理委托
/// 参数：
/// - car: 结果车辆对象
/// - result: 任务执行单元对象
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryTaskInstanceProcessStopHandler(Car car, ref TaskInstanceProcess result);

/// <summary>
/// 尝试任务执行单元执行处理委托
/// 参数：
/// - car: 结果车辆对象
/// - result: 任务执行单元对象
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryTaskInstanceProcessRunningHandler(Car car, ref TaskInstanceProcess result);

/// <summary>
/// 尝试任务执行单元正在执行恢复处理委托
/// 参数：
/// - car: 结果车辆对象
/// - result: 任务执行单元对象
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryTaskInstanceProcessResumingHandler(Car car, ref TaskInstanceProcess result);

/// <summary>
/// 尝试任务执行单元恢复处理委托
/// 参数：
/// - car: 结果车辆对象
/// - result: 任务执行单元对象
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryTaskInstanceProcessResumedHandler(Car car, ref TaskInstanceProcess result);

/// <summary>
/// 尝试任务执行单元正在执行暂停处理委托
/// 参数：
/// - car: 结果车辆对象
/// - result: 任务执行单元对象
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryTaskInstanceProcessPausingHandler(Car car, ref TaskInstanceProcess result);

/// <summary>
/// 尝试任务执行单元暂停处理委托
/// 参数：
/// - car: 结果车辆对象
/// - result: 任务执行单元对象
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryTaskInstanceProcessPausedHandler(Car car, ref TaskInstanceProcess result);
#endregion
