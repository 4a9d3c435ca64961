/*
 * Bundles one segment of runtime read data into an immutable record: three car lists, instant
 * actions, task instances, two traffic lists, diaries and alarms, plus car lookups keyed by id,
 * code and serial number. A shared empty instance supplies a segment whose lists and lookups hold
 * no entries.
 */
using WELBEZO.Core.Extensions;
using WELBEZO.Core.Helpers;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Flow;
using WELBEZO.Data.Models.Instant;
using WELBEZO.Data.Models.Record;
using System;
using System.Collections.Generic;

namespace WELBEZO.Core.Services.Data;

/// <summary>
/// As a positional record, equality compares each collection with its default equality, which for
/// arrays and lists is by reference, so segments built from separate but equal lists are unequal.
/// </summary>
internal sealed record RuntimeReadSnapshotSegment(
    IReadOnlyList<Car> Cars,
    IReadOnlyList<Car> EnabledCars,
    IReadOnlyList<Car> DispatchableCars,
    IReadOnlyList<CarInstantAction> CarInstantActions,
    IReadOnlyList<TaskInstance> TaskInstances,
    IReadOnlyList<CarTraffic> CarTraffics,
    IReadOnlyList<TaskInstance> DistributeTaskInstances,
    IReadOnlyList<CarTraffic> ActiveCarTraffics,
    IReadOnlyDictionary<string, Car> CarById,
    IReadOnlyDictionary<string, Car> CarByCode,
    IReadOnlyDictionary<string, Car> CarBySerialNumber,
    IReadOnlyList<Diary> CarDiaries,
    IReadOnlyList<Alarm> CarAlarms
)
{
    /// <summary>
    /// Built once and reused. Arguments follow constructor order, so the three lookups come from
    /// SnapshotHelper.EmptyStringLookup and the final two are empty diary and alarm arrays.
    /// </summary>
    internal static RuntimeReadSnapshotSegment Empty { get; } = new(
        Array.Empty<Car>(),
        Array.Empty<Car>(),
        Array.Empty<Car>(),
        Array.Empty<CarInstantAction>(),
        Array.Empty<TaskInstance>(),
        Array.Empty<CarTraffic>(),
        Array.Empty<TaskInstance>(),
        Array.Empty<CarTraffic>(),
        SnapshotHelper.EmptyStringLookup<Car>(),
        SnapshotHelper.EmptyStringLookup<Car>(),
        SnapshotHelper.EmptyStringLookup<Car>(),
        Array.Empty<Diary>(),
        Array.Empty<Alarm>());
}
