using System;
using System.Collections.Generic;

namespace WELBEZO.Core.Services.Data;

/// <summary>
/// 任务实例只读快照
/// 兄弟型 View，不含任何对外暴露的 RW 写句柄。
/// </summary>
public sealed record TaskInstanceReadView(
    long Version,
    string Id,
    string Code,
    string CarId,
    string State,
    double Priority,
    bool IsBreak,
    bool IsPreempt,
    string InterruptMode,
    DateTime? InterruptTime,
    DateTime? StartTime,
    DateTime? EndTime,
    DateTime UpdateAt,
    IReadOnlyList<TaskProcessReadView> Processes
);
