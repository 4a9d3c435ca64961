namespace WELBEZO.Core.Services.Data;

/// <summary>
/// 数据层任务生命周期投影健康快照。
/// </summary>
/// <param name="TotalCount">当前全局任务总数。</param>
/// <param name="ReleasedCount">已释放但尚未执行的任务数量。</param>
/// <param name="ExecutingCount">执行中任务数量。</param>
/// <param name="PausedCount">暂停中任务数量。</param>
/// <param name="ResumingCount">恢复中任务数量。</param>
/// <param name="StoppingCount">停止中任务数量。</param>
/// <param name="CompletedCount">已完成任务数量。</param>
/// <param name="CanceledCount">已取消任务数量。</param>
/// <param name="FaultedCount">失败任务数量。</param>
/// <param name="AppendCount">追加请求数量。</param>
/// <param name="BreakCount">中断请求数量。</param>
/// <param name="PreemptCount">抢占请求数量。</param>
/// <param name="InterruptedCount">被中断或抢占的任务数量。</param>
public readonly record struct TaskLifecycleHealthSnapshot(
    int TotalCount,
    int ReleasedCount,
    int ExecutingCount,
    int PausedCount,
    int ResumingCount,
    int StoppingCount,
    int CompletedCount,
    int CanceledCount,
    int FaultedCount,
    int AppendCount,
    int BreakCount,
    int PreemptCount,
    int InterruptedCount);
