/*
 * Mutable settings for traffic avoidance. Every numeric property starts at a matching public
 * default constant, so a new instance works without further setup. Millisecond defaults are
 * written as 1000 * n; for example, 1000 * 5 gives a 5000 ms car cooldown.
 */
namespace WELBEZO.Core.Services.Traffics;

public sealed class TrafficAvoidOptions
{
    public const int DefaultPredictLookaheadMilliseconds = 6000;
    public const int DefaultPredictMinOverlapMilliseconds = 2000;
    /// <summary>
    /// These three caps bound prediction work (claims, conflicts and resource comparisons). Unlike
    /// most settings here, they have no matching property in RuntimeConfig.
    /// </summary>
    public const int DefaultPredictMaxClaims = 8192;
    public const int DefaultPredictMaxConflicts = 1024;
    public const int DefaultPredictResourceCompareLimit = 4096;
    public const int DefaultUnilateralAvoidWaitMilliseconds = 1000 * 3;
    /// <summary>
    /// This is a plain count, not milliseconds; its default is 3.
    /// </summary>
    public const int DefaultUnilateralAvoidRepeatCount = 3;
    public const int DefaultMaxTasksPerRound = 4;
    public const int DefaultCarCooldownMilliseconds = 1000 * 5;
    public const int DefaultPairRetryMilliseconds = 1000 * 3;

    /// <summary>
    /// EnablePredict has no initializer, so it starts false and prediction stays off until it is
    /// set to true.
    /// </summary>
    public bool EnablePredict
    {
        get; set;
    }

    public int PredictLookaheadMilliseconds
    {
        get; set;
    } = DefaultPredictLookaheadMilliseconds;

    public int PredictMinOverlapMilliseconds
    {
        get; set;
    } = DefaultPredictMinOverlapMilliseconds;

    public int PredictMaxClaims
    {
        get; set;
    } = DefaultPredictMaxClaims;

    public int PredictMaxConflicts
    {
        get; set;
    } = DefaultPredictMaxConflicts;

    public int PredictResourceCompareLimit
    {
        get; set;
    } = DefaultPredictResourceCompareLimit;

    public int UnilateralAvoidWaitMilliseconds
    {
        get; set;
    } = DefaultUnilateralAvoidWaitMilliseconds;

    public int UnilateralAvoidRepeatCount
    {
        get; set;
    } = DefaultUnilateralAvoidRepeatCount;

    public int MaxTasksPerRound
    {
        get; set;
    } = DefaultMaxTasksPerRound;

    public int CarCooldownMilliseconds
    {
        get; set;
    } = DefaultCarCooldownMilliseconds;

    public int PairRetryMilliseconds
    {
        get; set;
    } = DefaultPairRetryMilliseconds;
}
