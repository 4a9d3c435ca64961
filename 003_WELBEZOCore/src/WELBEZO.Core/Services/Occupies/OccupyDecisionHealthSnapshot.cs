namespace WELBEZO.Core.Services.Occupies;

/// <summary>
/// 占用协调器的有界扇出和僵死工作保护快照。
/// </summary>
public readonly record struct OccupyDecisionHealthSnapshot(
    int Capacity,
    int RunningCount,
    int CachedCount,
    int WaitingCount,
    double OldestRunningMilliseconds);
