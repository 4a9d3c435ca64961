using WELBEZO.Data.Models.Base;
using WELBEZO.Data.Models.Data;

namespace WELBEZO.Core.Services;

#region Route
/// <summary>
/// 尝试执行多途径路径计算处理委托
/// 参数：
/// - car: 车辆对象
/// - startNode: 起始节点对象
/// - endNode: 结束节点对象
/// - result: 路径计算结果
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryGetRouteExecuteHandler(Car car, Node startNode, Node endNode, ref Queue<Edge> result);

/// <summary>
/// 尝试执行二路途径路径计算处理委托
/// 参数：
/// - car: 车辆对象
/// - startNode: 起始节点对象
/// - middleNode: 中间节点对象
/// - endNode: 结束节点对象
/// - result: 路径计算结果
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryGetRoute2ExecuteHandler(Car car, Node startNode, Node middleNode, Node endNode, ref Queue<Edge> result);

/// <summary>
/// 尝试执行多目标路径计算处理委托
/// 参数：
/// - car: 车辆对象
/// - startNode: 起始节点对象
/// - endNodes: 多目标节点对象数组
/// - result: 路径计算结果
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryGetRoute3ExecuteHandler(Car car, Node startNode, Node[] endNodes, ref Queue<Edge> result);
#endregion

#region Plan
/// <summary>
/// 尝试执行车辆路径计算处理委托
/// 参数：
/// - car: 车辆对象
/// - startNode: 起始节点
/// - endNode: 结束节点
/// - result: 计算得到的路径边集合
/// 返回：
/// - bool: 如果处理成功返回true，否则返回false
/// </summary>
public delegate bool? TryGetPlanRouteExecuteHandler(Car car, Node startNode, Node endNode, ref Queue<Edge> result);

/// <summary>
/// 尝试执行车辆路径节点列表计算处理委托
/// 参数：
/// - car: 车辆对象
/// - currNode: 当前节点
/// - result: 计算得到的路径边集合
/// 返回：
/// - bool: 如果处理成功返回true，否则返回false
/// </summary>
public delegate bool? TryGetPlanNextEdgesExecuteHandler(Car car, Node currNode, ref IReadOnlyList<Edge> result);

/// <summary>
/// 尝试执行车辆路径计算边处理委托
/// 参数：
/// - car: 车辆对象
/// - nextEdge: 车辆路径的下一个边
/// - result: 计算得到的边
/// 返回：
/// - bool: 如果处理成功返回true，否则返回false
/// </summary>
public delegate bool? TryGetPlanNextEdgeExecuteHandler(Car car, Edge nextEdge, ref Edge result);

/// <summary>
/// 尝试执行车辆路径计算封包处理委托
/// 参数：
/// - car: 车辆对象
/// - nextEdge: 车辆路径的下一个边
/// - result: 计算得到的边
/// 返回：
/// - bool: 如果处理成功返回true，否则返回false
/// </summary>
public delegate bool? TryGetPlanNextEnvelopeExecuteHandler(Car car, Edge nextEdge, ref Edge result);

/// <summary>
/// 尝试执行车辆路径计算节点处理委托
/// 参数：
/// - car: 车辆对象
/// - nextNode: 车辆路径的下一个节点
/// - result: 计算得到的节点
/// 返回：
/// - bool: 如果处理成功返回true，否则返回false
/// </summary>
public delegate bool? TryGetPlanNextNodeExecuteHandler(Car car, Node nextNode, ref Node result);
#endregion

#region Available
/// <summary>
/// 尝试执行冲突车辆路径计算处理委托
/// 参数：
/// - car: 车辆对象
/// - startNode: 起始节点对象
/// - endNode: 结束节点对象
/// - result: 路径计算结果
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryGetAvoidRouteExecuteHandler(Car car, Node startNode, Node endNode, ref Queue<Edge> result);

/// <summary>
/// 尝试执行冲突车辆二路路径计算处理委托
/// 参数：
/// - car: 车辆对象
/// - startNode: 起始节点对象
/// - middleNode: 中间节点对象
/// - endNode: 结束节点对象
/// - result: 路径计算结果
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryGetAvoidRoute2ExecuteHandler(Car car, Node startNode, Node middleNode, Node endNode, ref Queue<Edge> result);

/// <summary>
/// 尝试执行冲突车辆多目标路径计算处理委托
/// 参数：
/// - car: 车辆对象
/// - startNode: 起始节点对象
/// - endNodes: 多目标节点对象数组
/// - result: 路径计算结果
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? TryGetAvoidRoute3ExecuteHandler(Car car, Node startNode, Node[] endNodes, ref Queue<Edge> result);

/// <summary>
/// 尝试执行车辆冲突路径计算处理委托
/// 参数：
/// - car: 车辆对象
/// - startNode: 起始节点
/// - endNode: 结束节点
/// - result: 计算得到的路径边集合
/// 返回：
/// - bool: 如果处理成功返回true，否则返回false
/// </summary>
public delegate bool? TryGetAvoidPlanRouteExecuteHandler(Car car, Node startNode, Node endNode, ref Queue<Edge> result);

/// <summary>
/// 尝试执行冲突车辆路径结果计算处理委托
/// 参数：
/// - car: 车辆对象
/// - currNode: 当前节点
/// - result: 计算得到的路径边集合
/// 返回：
/// - bool: 如果处理成功返回true，否则返回false
/// </summary>
public delegate bool? TryGetAvoidPlanNextEdgesExecuteHandler(Car car, Node currNode, ref IReadOnlyList<Edge> result);

/// <summary>
/// 尝试执行冲突车辆路径边计算处理委托
/// 参数：
/// - car: 车辆对象
/// - nextEdge: 车辆路径的下一个边
/// - result: 计算得到的边
/// 返回：
/// - bool: 如果处理成功返回true，否则返回false
/// </summary>
public delegate bool? TryGetAvoidPlanNextEdgeExecuteHandler(Car car, Edge nextEdge, ref Edge result);

/// <summary>
/// 尝试执行冲突车辆路径封包计算处理委托
/// 参数：
/// - car: 车辆对象
/// - nextEdge: 车辆路径的下一个边
/// - result: 计算得到的边
/// 返回：
/// - bool: 如果处理成功返回true，否则返回false
/// </summary>
public delegate bool? TryGetAvoidPlanNextEnvelopeExecuteHandler(Car car, Edge nextEdge, ref Edge result);

/// <summary>
/// 尝试执行冲突车辆路径节点计算处理委托
/// 参数：
/// - car: 车辆对象
/// - nextNode: 车辆路径的下一个节点
/// - result: 计算得到的节点
/// 返回：
/// - bool: 如果处理成功返回true，否则返回false
/// </summary>
public delegate bool? TryGetAvoidPlanNextNodeExecuteHandler(Car car, Node nextNode, ref Node result);
#endregion

#region Next
/// <summary>
/// 尝试执行获取最近车辆对象处理委托
/// 参数：
/// - node: 当前节点
/// - evaluator: 用于选择车辆的评估函数
/// - result: 目标车辆对象
/// 返回：
/// - bool: 如果处理成功返回true，否则返回false
/// </summary>
public delegate bool? TryGetCarExecuteHandler(Node node, Func<Car, double> evaluator, ref Car result);
#endregion

#region Charge
/// <summary>
/// 尝试执行获取最近充电路径处理委托
/// 参数：
/// - car: 当前车辆对象
/// - evaluator: 用于选择车辆的评估函数
/// - chargeResult: 目标充电对象
/// - edgesResult: 到达充电点的路径边队列
/// 返回：
/// - bool: 如果处理成功返回true，否则返回false
/// </summary>
public delegate bool? TryGetChargeExecuteHandler(Car car, Func<Charge, double> evaluator, ref Charge chargeResult, ref Queue<Edge> edgesResult);
#endregion

#region Standby
/// <summary>
/// 尝试执行获取最近等待路径处理委托
/// 参数：
/// - car: 当前车辆对象
/// - evaluator: 用于选择等待位置的评估函数
/// - standbyResult: 目标等待对象
/// - edgesResult: 到达等待点的路径边队列
/// 返回：
/// - bool: 如果处理成功返回true，否则返回false
/// </summary>
public delegate bool? TryGetStandbyExecuteHandler(Car car, Func<Standby, double> evaluator, ref Standby standbyResult, ref Queue<Edge> edgesResult);
#endregion

#region Avoid
/// <summary>
/// 尝试执行获取最近避让路径处理委托
/// 参数：
/// - car: 当前车辆对象
/// - evaluator: 用于选择避让位置的评估函数
/// - avoidResult: 目标避让对象
/// - edgesResult: 到达避让点的路径边队列
/// 返回：
/// - bool: 如果处理成功返回true，否则返回false
/// </summary>
public delegate bool? TryGetAvoidExecuteHandler(Car car, Func<Avoid, double> evaluator, ref Avoid avoidResult, ref Queue<Edge> edgesResult);
#endregion
