/*
 * Defines a compile-time System.Text.Json context for Snapshot and MonitorUpdate, and a flat,
 * immutable record of runtime counters and flags. SnapshotJson writes property names in camelCase
 * and matches them case-insensitively when reading, so SchedulerTick is written as "schedulerTick"
 * but "SCHEDULERTICK" still binds on input. Health has no logic: every member is an init-only
 * property, set once by whoever builds it or by the deserializer. Any JSON member that is absent
 * leaves its default of 0, false or null.
 */
using System.Text.Json.Serialization;

namespace WELBEZO.Data.Models.Runtime;

[JsonSerializable(typeof(Snapshot))]
[JsonSerializable(typeof(MonitorUpdate))]
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, PropertyNameCaseInsensitive = true)]
public partial class SnapshotJson : JsonSerializerContext;

/// <summary>
/// Sealed and has no constructor, so it is built through object initializers or by the serializer
/// through the implicit parameterless constructor and init setters. Nothing here checks ranges or
/// links one value to another, so negative or inconsistent counts pass through unchanged.
/// </summary>
public sealed class Health
{
    /// <summary>
    /// A whole-number timestamp paired with the double on the next property. The two are
    /// independent fields, and nothing here derives one from the other.
    /// </summary>
    public long SchedulerWindowAtUnixMs { get; init; }

    public double SchedulerWindowMilliseconds { get; init; }

    public long CoreLockWindowAtUnixMs { get; init; }

    public long CoreLockWindowAgeMs { get; init; }

    /// <summary>
    /// When false, the scheduler fields below are still present and simply carry whatever values
    /// the producer set, often their defaults.
    /// </summary>
    public bool SchedulerStarted { get; init; }

    public long SchedulerTick { get; init; }

    public int SchedulerJobs { get; init; }

    public int SchedulerPendingCommands { get; init; }

    public int SchedulerQueuedCommandKeys { get; init; }

    public int SchedulerOverflowCommands { get; init; }

    public int SchedulerOverflowCommandNodes { get; init; }

    public int SchedulerQueueLength { get; init; }

    public int SchedulerMaxQueueLength { get; init; }

    public int SchedulerCircuitStates { get; init; }

    public long SchedulerLastTickElapsedMs { get; init; }

    public long SchedulerMaxTickElapsedMs { get; init; }

    public long SchedulerSlowTicks { get; init; }

    public long SchedulerWindowSlowTicks { get; init; }

    public long SchedulerWindowOverloadTicks { get; init; }

    public long SchedulerWindowQueueRejects { get; init; }

    public long SchedulerWindowCommandRejects { get; init; }

    public long SchedulerWindowIsolationBusySkips { get; init; }

    public long SchedulerWindowCircuitSkips { get; init; }

    public long SchedulerWindowTimeouts { get; init; }

    public long SchedulerWindowDispatchErrors { get; init; }

    public long SchedulerWindowExecuteErrors { get; init; }

    /// <summary>
    /// A single string rather than a collection. Its contents are carried as-is with no parsing,
    /// and it stays null if the producer never sets it.
    /// </summary>
    public string SchedulerHotJobs { get; init; }

    public int SchedulerDeferredExecutions { get; init; }

    public long SchedulerMaxDeferredExecutionAgeMs { get; init; }

    public int SchedulerOverdueDeferredExecutions { get; init; }

    public long SchedulerOverdueDeferredCircuitOpens { get; init; }

    /// <summary>
    /// The enabled and tuned car counts are separate integers. This type does not enforce that they
    /// stay at or below the total.
    /// </summary>
    public int CarTotalCount { get; init; }

    public int CarEnabledCount { get; init; }

    public int RuntimeTunedCarCount { get; init; }

    public long CarServiceStartFailures { get; init; }

    public long CarServiceStopFailures { get; init; }

    /// <summary>
    /// Each per-state task count is stored on its own. Nothing requires them to add up to
    /// TaskTotalCount.
    /// </summary>
    public int TaskTotalCount { get; init; }

    public int TaskReleasedCount { get; init; }

    public int TaskExecutingCount { get; init; }

    public int TaskPausedCount { get; init; }

    public int TaskResumingCount { get; init; }

    public int TaskStoppingCount { get; init; }

    public int TaskCompletedCount { get; init; }

    public int TaskCanceledCount { get; init; }

    public int TaskFaultedCount { get; init; }

    public int TaskAppendCount { get; init; }

    public int TaskBreakCount { get; init; }

    public int TaskPreemptCount { get; init; }

    public int TaskInterruptedCount { get; init; }

    public long EventCallbackErrors { get; init; }

    public long EventCallbackSlowCalls { get; init; }

    public long EventCallbackSuppressed { get; init; }

    public long EventCallbackWindowErrors { get; init; }

    public long EventCallbackWindowSlowCalls { get; init; }

    public long EventCallbackWindowSuppressed { get; init; }

    public long RouteSlowPlans { get; init; }

    public long RouteSlowReadLocks { get; init; }

    public long RouteBudgetExceeded { get; init; }

    public long RouteBudgetAborts { get; init; }

    public long RouteNoPaths { get; init; }

    public long RouteOverrideRejects { get; init; }

    /// <summary>
    /// These maxima are longs, while the core lock maxima further down are doubles. Code that
    /// compares the two groups must convert between them.
    /// </summary>
    public long RouteMaxPlanMs { get; init; }

    public long RouteMaxReadLockMs { get; init; }

    public long RouteWindowSlowPlans { get; init; }

    public long RouteWindowSlowReadLocks { get; init; }

    public long RouteWindowBudgetExceeded { get; init; }

    public long TrafficPredictConflicts { get; init; }

    public long TrafficPredictAvoidTasks { get; init; }

    public long TrafficPredictSkippedConflicts { get; init; }

    public long TrafficPredictResourceScanSkipped { get; init; }

    public long TrafficPredictWindowConflicts { get; init; }

    public long TrafficPredictWindowAvoidTasks { get; init; }

    public long TrafficPredictWindowSkippedConflicts { get; init; }

    public long TrafficAvoidDuplicateDecisions { get; init; }

    public long CoreReadLockCount { get; init; }

    /// <summary>
    /// The average is a long, while the P95, P99 and max values that follow are doubles. Readers
    /// should not assume one numeric type across a lock group.
    /// </summary>
    public long CoreReadLockAvgWaitUs { get; init; }

    public double CoreReadLockP95WaitMs { get; init; }

    public double CoreReadLockP99WaitMs { get; init; }

    public double CoreReadLockMaxWaitMs { get; init; }

    public long CoreWriteLockCount { get; init; }

    public long CoreWriteLockAvgWaitUs { get; init; }

    public double CoreWriteLockP95WaitMs { get; init; }

    public double CoreWriteLockP99WaitMs { get; init; }

    public double CoreWriteLockMaxWaitMs { get; init; }

    /// <summary>
    /// Flags that are absent from incoming JSON deserialize as false, which cannot be told apart
    /// from an explicit false.
    /// </summary>
    public bool WalRunning { get; init; }

    public bool WalRecovering { get; init; }

    public bool WalDirty { get; init; }

    public bool WalWarningActive { get; init; }

    public int WalQueueCapacity { get; init; }

    public int WalRecoverCompactThreshold { get; init; }

    public int WalRecoverReplayBatchSize { get; init; }

    public int WalHealthPendingWarningCount { get; init; }

    public int WalHealthRecoverWarningCount { get; init; }

    /// <summary>
    /// This property is an int, while WalOldestPendingAgeMs below is a long. Copying between the
    /// two needs a cast and can overflow the int.
    /// </summary>
    public int WalHealthPendingAgeMs { get; init; }

    /// <summary>
    /// The accepted and flushed sequences are stored independently. No ordering between them is
    /// checked here.
    /// </summary>
    public long WalLastAcceptedSequence { get; init; }

    public long WalLastFlushedSequence { get; init; }

    public long WalPendingBatches { get; init; }

    public long WalOldestPendingAgeMs { get; init; }

    public int WalRecoverBatches { get; init; }

    public int WalRecoverJournalEntries { get; init; }

    public int WalRecoverDeletedEntries { get; init; }

    public int WalRecoverQuarantinedBatches { get; init; }

    public long WalQueueSaturations { get; init; }

    public bool ReloadRunning { get; init; }

    public bool ReloadPending { get; init; }

    public long ReloadRequestCount { get; init; }

    public long ReloadExecutionCount { get; init; }

    public long ReloadMergedCount { get; init; }

    public long LastReloadAtUnixMs { get; init; }

    public long LastReloadDurationMs { get; init; }

    public bool LastReloadSucceeded { get; init; }

    /// <summary>
    /// Both reload strings stay null unless set. Consumers should handle null alongside empty text.
    /// </summary>
    public string LastReloadReason { get; init; }

    public string LastReloadError { get; init; }

    public long OccupyTrafficVersion { get; init; }

    public bool OccupyTrafficPendingRefresh { get; init; }

    public int OccupyTrafficDirtyCars { get; init; }

    public int OccupyTrafficOccupiedNodes { get; init; }

    public int OccupyTrafficOccupiedEdges { get; init; }

    public int OccupyTrafficActiveTraffics { get; init; }

    public int OccupyTrafficInvalidReferences { get; init; }

    public int OccupyTrafficMultiResourceCars { get; init; }

    /// <summary>
    /// Capacity is an int, while the byte figures that follow are longs. Their sizes differ, so
    /// arithmetic mixing them should be done in long.
    /// </summary>
    public int WalRecoverCapacity { get; init; }

    public long WalRecoverBytes { get; init; }

    public long WalRecoverByteLimit { get; init; }

    /// <summary>
    /// The last member. With the camelCase policy it is written as "walJournalBytes", as the other
    /// properties are.
    /// </summary>
    public long WalJournalBytes { get; init; }
}
