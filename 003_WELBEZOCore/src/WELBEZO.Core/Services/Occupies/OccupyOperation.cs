using WELBEZO.Data.Models.Base;
using WELBEZO.Data.Models.Data;

namespace WELBEZO.Core.Services.Occupies;

/// <summary>
/// 占用类型
/// </summary>
public enum OccupyOperation
{
    /// <summary>
    /// 进入区域
    /// </summary>
    EnterZone = 0,

    /// <summary>
    /// 进入节点
    /// </summary>
    EnterNode = 1,

    /// <summary>
    /// 离开节点
    /// </summary>
    LeaveNode = 2,

    /// <summary>
    /// 进入边
    /// </summary>
    EnterEdge = 3,

    /// <summary>
    /// 离开边
    /// </summary>
    LeaveEdge = 4,
}

/// <summary>
/// 尝试仲裁占用资源请求处理委托
/// 参数：
/// - request: 占用请求
/// 返回：
/// - bool: 如果需要安排执行则返回true，否则返回false
/// </summary>
public delegate bool? OccupyDecisionHandler(OccupyRequest request);
