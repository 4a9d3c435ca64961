namespace WELBEZO.Boot.Services.Cars;

/// <summary>
/// Snapshot of a response stage's progress.
/// </summary>
/// <param name="Stage">Current stage in the pipeline.</param>
/// <param name="ElapsedMilliseconds">Time elapsed since the request began, in milliseconds.</param>
/// <param name="FailureCount">Number of failures.</param>
public readonly record struct ResponseStageSnapshot(
    ResponseStage Stage,
    long ElapsedMilliseconds,
    int FailureCount);
