using WELBEZO.Data;

namespace WELBEZO.Core.Services.Data;

/// <summary>
/// 任务动作读取视图。
/// </summary>
public sealed record TaskActionReadView(
    string Id,
    double SortNumber,
    string State,
    DateTime? StartTime,
    DateTime? EndTime);
