namespace WELBEZO.Core.Utility;

/// <summary>
/// 事件回调健康快照 / health snapshot of the event callbacks (errors, slow calls, suppressed subscribers).
/// </summary>
/// <param name="ErrorCount">累计回调异常次数 / callback errors since start.</param>
/// <param name="SlowCount">累计慢调用次数 / slow callbacks since start.</param>
/// <param name="WindowErrorCount">当前汇总窗口内的异常次数 / errors in the current summary window.</param>
/// <param name="WindowSlowCount">当前汇总窗口内的慢调用次数 / slow callbacks in the current summary window.</param>
/// <param name="SuppressedCount">累计因临时降级而跳过的调用次数 / calls skipped by temporary suppression since start.</param>
/// <param name="WindowSuppressedCount">当前汇总窗口内被跳过的调用次数 / calls skipped in the current summary window.</param>
public readonly record struct EventCallbackHealthSnapshot(
    long ErrorCount,
    long SlowCount,
    long WindowErrorCount,
    long WindowSlowCount,
    long SuppressedCount,
    long WindowSuppressedCount);
