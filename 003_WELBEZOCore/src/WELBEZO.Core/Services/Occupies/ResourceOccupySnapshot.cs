using System;

namespace WELBEZO.Core.Services.Occupies;

/// <summary>
/// 所拥有资源在最新操作后的快照。
/// </summary>
public sealed record ResourceOccupySnapshot(
    string Id,
    string Code,
    bool IsOccupied,
    string CarId,
    string CarCode,
    DateTime? EnterTime,
    DateTime? LeaveTime);
