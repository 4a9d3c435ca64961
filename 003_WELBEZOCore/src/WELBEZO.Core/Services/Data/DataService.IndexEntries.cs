using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Flow;
using WELBEZO.Data.Models.Instant;

namespace WELBEZO.Core.Services.Data;

/// <summary>
/// 数据服务
/// </summary>
internal sealed partial class DataService
{
    /// <summary>
    /// 已预约的避让索引项
    /// </summary>
    private readonly record struct ReservedAvoidIndexEntry(string NodeId, string CarId);
    /// <summary>
    /// 小车指令参数索引项
    /// </summary>
    private readonly record struct CarInstantParameterIndexEntry(CarInstantAction Action, CarInstantParameter Parameter);
    /// <summary>
    /// 任务实例进度索引项
    /// </summary>
    private readonly record struct TaskInstanceProcessIndexEntry(TaskInstance TaskInstance, TaskInstanceProcess Process);
    /// <summary>
    /// 任务实例动作索引项
    /// </summary>
    private readonly record struct TaskInstanceActionIndexEntry(TaskInstance TaskInstance, TaskInstanceProcess Process, TaskInstanceAction Action);
    /// <summary>
    /// 任务实例参数索引项
    /// </summary>
    private readonly record struct TaskInstanceParameterIndexEntry(TaskInstance TaskInstance, TaskInstanceAction Action, TaskInstanceParameter Parameter);
    /// <summary>
    /// 小车路线参考状态
    /// </summary>
    private readonly record struct CarRouteReferenceState(string CurrNodeId, string NextNodeId, string CurrEdgeId, string NextEdgeId);
    /// <summary>
    /// 约束回调作用域
    /// </summary>
    private sealed class ConstraintCallbackScope
    {
        /// <summary>
        /// 作用域是否仍然有效
        /// </summary>
        internal volatile bool Active = true;
    }
    /// <summary>
    /// 任务健康检查输入
    /// </summary>
    private readonly record struct TaskHealthInput(string State, bool Append, bool Break, bool Preempt, bool Interrupted);
    /// <summary>
    /// 交通工具占用查询快照
    /// </summary>
    private readonly partial record struct TrafficOccupyLookup(
        Dictionary<string, Car> NodeById,
        Dictionary<string, Car> EdgeById);
}
