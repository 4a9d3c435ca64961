using WELBEZO.Data.Models.Base;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Flow;

namespace WELBEZO.Core.Services;

/// <summary>
/// 尝试生命周期决策处理委托
/// 参数：
/// - context: 生命周期读取器
/// - result: 生命周期值
/// 返回：
/// - bool: 如果成功返回true，否则返回false
/// </summary>
public delegate bool? TryLifecycleDecisionHandler(LifecycleContext context, ref LifecycleValue result);
