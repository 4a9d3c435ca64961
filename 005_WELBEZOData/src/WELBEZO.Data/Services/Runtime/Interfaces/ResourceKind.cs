namespace WELBEZO.Data.Services.Runtime.Interfaces;

/// <summary>
/// 可锁定或启用的资源种类 / the kinds of resource whose lock or enable state can be set
/// </summary>
public enum ResourceKind
{
    /// <summary>小车 / car</summary>
    Car,

    /// <summary>地图 / map</summary>
    Map,

    /// <summary>区域 / zone</summary>
    Zone,

    /// <summary>节点 / node</summary>
    Node,

    /// <summary>边 / edge</summary>
    Edge
}
