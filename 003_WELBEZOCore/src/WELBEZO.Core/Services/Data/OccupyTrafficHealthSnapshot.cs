namespace WELBEZO.Core.Services.Data;

/// <summary>
/// 数据层 OccupyTraffic 投影健康快照。
/// </summary>
/// <param name="Version">当前 OccupyTraffic 投影版本。</param>
/// <param name="HasPendingRefresh">是否存在排队但尚未执行的懒刷新请求。</param>
/// <param name="DirtyCarCount">当前待重算的小车数量。</param>
/// <param name="OccupiedNodeCount">当前被节点占用投影引用的小车数量。</param>
/// <param name="OccupiedEdgeCount">当前被边占用投影引用的小车数量。</param>
/// <param name="ActiveTrafficCount">当前拥有任意流量占用资源的小车数量。</param>
/// <param name="InvalidOccupyReferenceCount">状态小车缺失当前位置或持有空资源引用的数量。</param>
/// <param name="MultiResourceCarCount">同时引用节点与边的小车数量。</param>
public readonly record struct OccupyTrafficHealthSnapshot(
    long Version,
    bool HasPendingRefresh,
    int DirtyCarCount,
    int OccupiedNodeCount,
    int OccupiedEdgeCount,
    int ActiveTrafficCount,
    int InvalidOccupyReferenceCount,
    int MultiResourceCarCount);
