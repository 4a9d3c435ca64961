using System.ComponentModel;

namespace WELBEZO.Core.Enums.Routes;

/// <summary>
/// 路由结果
/// </summary>
public enum RouteResult
{
    /// <summary>
    /// 正常
    /// </summary>
    [Description("正常")]
    Normal = 0,

    /// <summary>
    /// 等待设置车辆终点
    /// </summary>
    [Description("等待设置车辆终点")]
    SetCarEndWaiting = 1,

    /// <summary>
    /// 等待设置车辆路线集合
    /// </summary>
    [Description("等待设置车辆路线集合")]
    SetCarEdgesWaiting = 2,

    /// <summary>
    /// 等待设置车辆站点集合
    /// </summary>
    [Description("等待设置车辆站点集合")]
    SetCarNodesWaiting = 3,

    /// <summary>
    /// 等待设置车辆规划路径
    /// </summary>
    [Description("等待设置车辆规划路径")]
    SetCarRouteWaiting = 7,
}
