namespace WELBEZO.Core.Services.Occupies;

/// <summary>
/// 同一车辆 + 同一路径版本的已序列化占用请求。
/// </summary>
public readonly record struct OccupyRequest(
    OccupyOperation Operation,
    string CarId,
    string CarCode,
    long RouteVersion,
    string TaskId,
    string TaskState,
    string ProcessId,
    double Priority,
    string CurrNodeId,
    string EndNodeId,
    bool IsEnable,
    bool IsOnline,
    bool IsNormal,
    bool IsLocked,
    string RecoveryState,
    string ResourceId,
    string ResourceCode,
    bool IsOccupied,
    string OwnerId);
