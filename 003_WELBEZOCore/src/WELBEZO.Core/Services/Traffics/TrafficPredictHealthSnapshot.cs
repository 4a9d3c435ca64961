namespace WELBEZO.Core.Services.Traffics;

/// <summary>
/// TrafficPredict 运行稳定性快照。
/// </summary>
public readonly record struct TrafficPredictHealthSnapshot(
    /// <summary>
    /// 累计冲突数
    /// </summary>
    long ConflictCount,

    /// <summary>
    /// 累计避让任务数
    /// </summary>
    long AvoidTaskCount,

    /// <summary>
    /// 累计跳过冲突数
    /// </summary>
    long SkippedConflictCount,

    /// <summary>
    /// 窗口内冲突数
    /// </summary>
    long WindowConflictCount,

    /// <summary>
    /// 窗口内避让任务数
    /// </summary>
    long WindowAvoidTaskCount,

    /// <summary>
    /// 窗口内跳过冲突数
    /// </summary>
    long WindowSkippedConflictCount,

    /// <summary>
    /// 资源扫描阶段跳过任务数
    /// </summary>
    long ResourceScanSkippedCount,

    /// <summary>
    /// 决策阶段重复任务跳过次数
    /// </summary>
    long DuplicateDecisionSkippedCount = 0);
