using System;

namespace WELBEZO.Boot.Services.Data.Stores;

/// <summary>
/// 冻结型隔离队列条目快照。
/// </summary>
public readonly record struct DataStoreQuarantineSnapshot(
    // 隔离时间（UTC）
    DateTime QuarantinedAt,
    // Sequence
    long Sequence,
    // 幂等键
    string IdempotencyKey,
    // 重试次数
    int RetryCount,
    // 错误类型
    string ErrorType,
    // 错误信息
    string ErrorMessage);
