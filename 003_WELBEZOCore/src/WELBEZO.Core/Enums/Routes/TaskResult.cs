using System.ComponentModel;

namespace WELBEZO.Core.Enums.Routes;

/// <summary>
/// 任务结果
/// </summary>
public enum TaskResult
{
    /// <summary>
    /// 正常
    /// </summary>
    [Description("正常")]
    Normal = 0,

    /// <summary>
    /// 发布任务实例失败
    /// </summary>
    [Description("发布任务实例失败")]
    ReleaseTaskInstanceFaulted = 1,

    /// <summary>
    /// 任务实例等待起点
    /// </summary>
    [Description("任务实例等待起点")]
    TaskInstanceFindStartWaiting = 2,

    /// <summary>
    /// 任务实例获取车辆失败
    /// </summary>
    [Description("任务实例获取车辆失败")]
    TaskInstanceFindCarFaulted = 3,

    /// <summary>
    /// 指定车辆不可用
    /// </summary>
    [Description("指定车辆不可用")]
    TaskInstanceCarUnavailable = 4,
}
