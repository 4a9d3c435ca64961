using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Instant;

namespace WELBEZO.Core.Services;

#region Run
/// <summary>
/// 尝试执行车辆即时动作完成处理委托
/// 参数：
/// - car: 结果车辆对象
/// - result: 车辆即时动作对象
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryCarInstantActionCompletedHandler(Car car, ref CarInstantAction result);

/// <summary>
/// 尝试正在执行完成处理委托
/// 参数：
/// - car: 结果车辆对象
/// - result: 车辆即时动作对象
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryCarInstantActionCompletingHandler(Car car, ref CarInstantAction result);

/// <summary>
/// 尝试执行车辆即时动作执行处理委托
/// 参数：
/// - car: 结果车辆对象
/// - result: 车辆即时动作对象
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryCarInstantActionExecuteHandler(Car car, ref CarInstantAction result);
#endregion

#region Error
/// <summary>
/// 尝试执行车辆即时动作发生故障处理委托
/// 参数：
/// - car: 结果车辆对象
/// - result: 车辆即时动作对象
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryCarInstantActionFaultedHandler(Car car, ref CarInstantAction result);

/// <summary>
/// 尝试执行车辆即时动作正在发生故障处理委托
/// 参数：
/// - car: 结果车辆对象
/// - result: 车辆即时动作对象
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryCarInstantActionFaultingHandler(Car car, ref CarInstantAction result);
#endregion

#region Cancel
/// <summary>
/// 尝试执行车辆即时动作取消处理委托
/// 参数：
/// - car: 结果车辆对象
/// - result: 车辆即时动作对象
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryCarInstantActionCancelingHandler(Car car, ref CarInstantAction result);
#endregion

#region Control
/// <summary>
/// 尝试执行车辆即时动作对象停止处理委托
/// 参数：
/// - car: 结果车辆对象
/// - result: 车辆即时动作对象
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryCarInstantActionStopHandler(Car car, ref CarInstantAction result);

/// <summary>
/// 尝试执行车辆即时动作正在执行处理委托
/// 参数：
/// - car: 结果车辆对象
/// - result: 车辆即时动作对象
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryCarInstantActionRunningHandler(Car car, ref CarInstantAction result);
#endregion
