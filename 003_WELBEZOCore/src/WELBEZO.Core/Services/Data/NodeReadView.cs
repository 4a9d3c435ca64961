namespace WELBEZO.Core.Services.Data;

/// <summary>
/// 节点只读快照
/// 兄弟型 View，不含任何对外暴露的 RW 写句柄。
/// </summary>
public sealed record NodeReadView(
    string Id,
    string Code,
    bool Enabled,
    bool Locked,
    bool Occupied,
    string OwnerId,
    double X,
    double Y,
    string MapId
);
