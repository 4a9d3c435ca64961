namespace WELBEZO.Boot.Services.Data.Stores;

internal sealed partial class DataStoreService {
    
    #region 枚举
    
    /// <summary>
    /// 批次阶段
    /// </summary>
    private enum BatchPhase {
        /// <summary>待上传</summary>
        Pending,
        /// <summary>已接受（通过校验完成）</summary>
        Accepted,
        /// <summary>已存储（内存中）</summary>
        Stored,
        /// <summary>已应用（持久化到磁盘）</summary>
        Applied,
    }
    
    /// <summary>
    /// 批次恢复阶段
    /// </summary>
    private enum RecoverBatchStage {
        /// <summary>已持久化</summary>
        Persisted = 1,
        /// <summary>已应用</summary>
        Applied = 2,
    }

    #endregion
}
