/*
 * Turns a settings DTO whose values are all strings into typed integer settings, once, when the
 * object is built, so callers read ints instead of parsing text again. Each property is get-only
 * and is filled from one DTO field, and the DTO itself stays reachable through Source.
 */
using WELBEZO.Data.Dtos.Setting;
using System.Globalization;

namespace WELBEZO.Core.Services;

internal sealed class RuntimeConfig
{
    /// <summary>
    /// All twelve fields are parsed here. If any one is null, not an integer, or outside int range,
    /// the constructor throws and no instance is created, so there is never a partly filled or
    /// defaulted configuration.
    /// </summary>
    public RuntimeConfig(ConfigDataDto source)
    {
        Source = source;
        CarMinBattery = Parse(source.CarMinBattery);
        PreemptHoldMilliseconds = Parse(source.PreemptHoldMilliseconds);
        ResumeCooldownMilliseconds = Parse(source.ResumeCooldownMilliseconds);
        ContinuousPreemptLimit = Parse(source.ContinuousPreemptLimit);
        ResourceWaitPriorityStepMilliseconds = Parse(source.ResourceWaitPriorityStepMilliseconds);
        PredictLookaheadMilliseconds = Parse(source.PredictLookaheadMilliseconds);
        PredictMinOverlapMilliseconds = Parse(source.PredictMinOverlapMilliseconds);
        UnilateralAvoidWaitMilliseconds = Parse(source.UnilateralAvoidWaitMilliseconds);
        UnilateralAvoidRepeatCount = Parse(source.UnilateralAvoidRepeatCount);
        // These three DTO fields lose their TrafficAvoid prefix here, so the property names match
        // those on TrafficAvoidOptions.
        MaxTasksPerRound = Parse(source.TrafficAvoidMaxTasksPerRound);
        CarCooldownMilliseconds = Parse(source.TrafficAvoidCarCooldownMilliseconds);
        PairRetryMilliseconds = Parse(source.TrafficAvoidPairRetryMilliseconds);
    }

    internal ConfigDataDto Source
    {
        get;
    }

    internal int CarMinBattery
    {
        get;
    }

    internal int PreemptHoldMilliseconds
    {
        get;
    }

    internal int ResumeCooldownMilliseconds
    {
        get;
    }

    internal int ContinuousPreemptLimit
    {
        get;
    }

    internal int ResourceWaitPriorityStepMilliseconds
    {
        get;
    }

    internal int PredictLookaheadMilliseconds
    {
        get;
    }

    internal int PredictMinOverlapMilliseconds
    {
        get;
    }

    internal int UnilateralAvoidWaitMilliseconds
    {
        get;
    }

    internal int UnilateralAvoidRepeatCount
    {
        get;
    }

    internal int MaxTasksPerRound
    {
        get;
    }

    internal int CarCooldownMilliseconds
    {
        get;
    }

    internal int PairRetryMilliseconds
    {
        get;
    }

    /// <summary>
    /// Invariant culture keeps parsing the same on every machine locale: "3000" gives 3000, while
    /// "3,000" or "abc" throws FormatException.
    /// </summary>
    private static int Parse(string value)
        => int.Parse(value, CultureInfo.InvariantCulture);
}
