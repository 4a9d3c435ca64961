using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Flow;

namespace WELBEZO.Core.Services.Data;

/// <summary>
/// 任务实例智能体约束资源结果
/// </summary>
public record class TaskConstraintResource
(
    TaskInstance TaskInstance,
    string GroupId,
    string ResourceId,
    Car Car
);

/// <summary>
/// 任务约束组名称常量池
/// </summary>
public static class TaskConstraintGroups
{
    /// <summary>
    /// 共享目标节点
    /// </summary>
    public const string SharedTargetNode = nameof(SharedTargetNode);
}
