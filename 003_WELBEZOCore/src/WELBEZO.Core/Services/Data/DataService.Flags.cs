/*
 * Declares bit-flag sets that DataService keeps privately to mark which parts of its runtime read
 * snapshot, traffic-occupancy refresh and update capture need work, plus two small public value
 * records. Each flag owns one distinct bit, so flags combine with bitwise OR and can be tested one
 * at a time.
 */
using System;

namespace WELBEZO.Core.Services.Data;

internal sealed partial class DataService
{
    [Flags]
    private enum RuntimeReadSnapshotDirtyFlags
    {
        None = 0,
        Cars = 1 << 0,
        EnabledCars = 1 << 1,
        DispatchableCars = 1 << 2,
        CarInstantActions = 1 << 3,
        TaskInstances = 1 << 4,
        CarTraffics = 1 << 5,
        DistributeTaskInstances = 1 << 6,
        ActiveCarTraffics = 1 << 7,
        CarLookups = 1 << 8,
        CarRecords = 1 << 9,
        /// <summary>
        /// All is the OR of the ten single bits, 1023 (bits 0 through 9); a new member must also be
        /// added here or All will not include it.
        /// </summary>
        All = Cars | EnabledCars | DispatchableCars | CarInstantActions | TaskInstances | CarTraffics | DistributeTaskInstances | ActiveCarTraffics | CarLookups | CarRecords,
    }

    private readonly partial record struct TrafficOccupyLookup;

    [Flags]
    private enum OccupyTrafficRefreshState
    {
        None = 0,
        FullRefresh = 1 << 0,
        Mutation = 1 << 1,
    }

    [Flags]
    private enum UpdateCaptureDirtyFlags
    {
        None = 0,
        Cars = 1 << 0,
        Routes = 1 << 1,
        CarInstantActions = 1 << 2,
        TaskInstances = 1 << 3,
        CarTraffics = 1 << 4,
        /// <summary>
        /// All is the OR of bits 0 through 4, which is 31.
        /// </summary>
        All = Cars | Routes | CarInstantActions | TaskInstances | CarTraffics,
    }
}

/// <summary>
/// As a record, two outcomes are equal only when all four values match, so the same flags with a
/// different Version compare unequal.
/// </summary>
public readonly record struct OccupyTrafficOutcome(
    bool IsChanged,
    bool IsConverged,
    bool WasRefreshApplied,
    long Version)
{
    public bool IsChanged { get; init; } = IsChanged;
    public bool IsConverged { get; init; } = IsConverged;
    public bool WasRefreshApplied { get; init; } = WasRefreshApplied;
    public long Version { get; init; } = Version;
}

/// <summary>
/// Record equality compares Group and ResourceKey with the default string comparer, which is
/// ordinal and case-sensitive.
/// </summary>
public readonly record struct TaskConstraintResource(string Group, string ResourceKey)
{
    public string Group { get; init; } = Group;
    public string ResourceKey { get; init; } = ResourceKey;
}
