using WELBEZO.Data.Models.RuntimeStore;

namespace WELBEZO.Data.Services.Runtime.Interfaces;

/// <summary>
/// 运行态存储服务接口 / runtime store: loads the runtime graph and persists runtime batches
/// </summary>
public interface IRuntimeStoreService
{
    /// <summary>加载运行态快照 / load the whole runtime graph in one consistent read</summary>
    Task<RuntimeGetResult> LoadRuntimeAsync(CancellationToken cancellationToken = default);

    /// <summary>写入运行态批次 / persist one runtime batch</summary>
    int StoreRuntime(RuntimeSetBatch batch);

    /// <summary>异步写入运行态批次 / persist one runtime batch</summary>
    Task<int> StoreRuntimeAsync(RuntimeSetBatch batch, CancellationToken cancellationToken = default);

    /// <summary>按工厂写入运行态批次，每次重试重新生成 / persist a batch built by the factory (called again on every retry)</summary>
    Task<int> ApplyRuntimeAsync(Func<RuntimeSetBatch> createBatch, CancellationToken cancellationToken = default);
}
