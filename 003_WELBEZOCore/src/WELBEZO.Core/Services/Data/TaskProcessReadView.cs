using WELBEZO.Data;

namespace WELBEZO.Core.Services.Data;

/// <summary>
/// 任务工序读取视图。
/// </summary>
public sealed record TaskProcessReadView(
    string Id,
    string Code,
    double SortNumber,
    string State,
    DateTime? StartTime,
    DateTime? EndTime,
    IReadOnlyList<TaskActionReadView> Actions);
