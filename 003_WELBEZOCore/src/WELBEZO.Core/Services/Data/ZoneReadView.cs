using System;

namespace WELBEZO.Core.Services.Data;

/// <summary>
/// 区域只读快照
/// 兄弟型 View，不含任何对外暴露的 RW 写句柄。
/// </summary>
public sealed record ZoneReadView(
    long Version,
    string Id,
    string Code,
    bool Enabled,
    bool Locked,
    int MaxCar,
    int OccupiedCount
)
{
    /// <summary>剩余可用车位（MaxCar &lt;= 0 时为 null 表示无上限）</summary>
    public int? RemainingSlots => MaxCar > 0
        ? Math.Max(0, MaxCar - OccupiedCount)
        : null;
}
