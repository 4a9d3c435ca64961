namespace WELBEZO.Data.Services.Runtime.Interfaces;

/// <summary>
/// 资源状态存储服务接口 / writes the lock or enable state of cars, maps, zones, nodes and edges
/// </summary>
public interface IResourceStateStoreService
{
    /// <summary>
    /// 设置资源锁定（lockState）或启用状态 / set IsLock (lockState) or IsEnable to value
    /// </summary>
    /// <returns>命中标识和影响行数 / the matched ids and the changed count</returns>
    Task<(List<string> Ids, int Count)> SetResourceStateAsync(ResourceKind kind, bool lockState, List<string> keyValues, bool value, CancellationToken cancellationToken = default);
}
