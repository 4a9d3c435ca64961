using WELBEZO.Data.Models.Base;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Flow;

namespace WELBEZO.Core.Services;

/// <summary>
/// 生命周期值
/// </summary>
/// <param name="car">车辆对象</param>
/// <param name="node">节点对象</param>
/// <param name="taskInstance">任务实例对象</param>
public readonly record struct LifecycleValue(Car? car, Node? node, TaskInstance? taskInstance);

/// <summary>
/// 生命周期读取器
/// </summary>
public readonly struct LifecycleContext
{
    private readonly LifecycleStore store;

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="store">生命周期存储</param>
    public LifecycleContext(LifecycleStore store)
    {
        this.store = store;
    }

    /// <summary>
    /// 车辆对象
    /// </summary>
    public Car? Car => store.Car;

    /// <summary>
    /// 节点对象
    /// </summary>
    public Node? Node => store.Node;

    /// <summary>
    /// 任务实例对象
    /// </summary>
    public TaskInstance? TaskInstance => store.TaskInstance;
}

/// <summary>
/// 尝试生命周期决策处理委托
/// 参数：
/// - context: 生命周期读取器
/// - result: 生命周期值
/// 返回：
/// - bool: 如果成功返回true，否则返回false
/// </summary>
public delegate bool? TryLifecycleDecisionHandler(LifecycleContext context, ref LifecycleValue result);
