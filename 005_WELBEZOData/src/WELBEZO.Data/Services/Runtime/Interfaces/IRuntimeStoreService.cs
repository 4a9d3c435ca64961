using WELBEZO.Data.Models.RuntimeStore;

namespace WELBEZO.Data.Services.Runtime.Interfaces;

/// <summary>
/// 运行态存储服务接口 / runtime store: loads the runtime graph and persists runtime batches
/// </summary>
public interface IRuntimeStoreService
{
    /// <summary>加载运行态快照 / load the whole runtime graph in one consistent read</summary>
    Task<RuntimeGetResult> LoadRuntimeAsync(CancellationToken cancellationToken = default);

    /// <summary>异步写入运行态批次 / persist one runtime batch</summary>
    Task<int> StoreRuntimeAsync(RuntimeSetBatch batch, CancellationToken cancellationToken = default);
}
