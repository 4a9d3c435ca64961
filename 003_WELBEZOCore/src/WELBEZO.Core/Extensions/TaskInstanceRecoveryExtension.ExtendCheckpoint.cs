/*
 * Stores a task's recovery checkpoint as JSON in its Extend field and reads it back through a
 * per-instance cache. The cache lives in a ConditionalWeakTable, so it does not keep a task alive.
 * Each cache entry pairs the JSON text with the checkpoint parsed from it, and a read reparses
 * only when Extend no longer equals the cached text. Set and clear keep that pair in step with
 * Extend, and the restore checks compare a checkpoint's node, edge and route signature with the
 * car's current values.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using WELBEZO.Data;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Flow;
using WELBEZO.Data.Models.Instant;

namespace WELBEZO.Core.Extensions;

public static class TaskInstanceRecoveryCheckpointExtension
{
    private static readonly ConditionalWeakTable<TaskInstance, RecoveryCheckpointCacheHolder> RecoveryCheckpointCacheTable = new();
    private static readonly RecoveryCheckpointCacheEntry EmptyRecoveryCheckpointCacheEntry = new(null, null);

    public static TaskInstanceRecoveryCheckpoint? GetRecoveryCheckpoint(this TaskInstance taskInstance)
    {
        string? serialized = taskInstance.Extend;
        if (string.IsNullOrWhiteSpace(serialized))
        {
            UpdateRecoveryCheckpointCache(taskInstance, null, null);
            return null;
        }

        // A cache hit requires ordinal equality with the current Extend text, so any change to
        // Extend made elsewhere is picked up on the next read.
        RecoveryCheckpointCacheHolder cacheHolder = RecoveryCheckpointCacheTable.GetOrCreateValue(taskInstance);
        RecoveryCheckpointCacheEntry cacheEntry = cacheHolder.Entry;
        if (string.Equals(cacheEntry.Serialized, serialized, StringComparison.Ordinal))
            return cacheEntry.Checkpoint;

        try
        {
            var checkpoint = JsonSerializer.Deserialize<TaskInstanceRecoveryCheckpoint>(serialized);
            cacheHolder.Entry = new RecoveryCheckpointCacheEntry(serialized, checkpoint);
            return checkpoint;
        }
        catch (JsonException)
        {
            // Invalid JSON is cached as null together with its text, so the same broken value is
            // not parsed again on every read.
            cacheHolder.Entry = new RecoveryCheckpointCacheEntry(serialized, null);
            return null;
        }
    }

    public static bool SetRecoveryCheckpoint(this TaskInstance taskInstance, Car car, TaskInstanceProcess? taskInstanceProcess, TaskInstanceAction? taskInstanceAction, CarInstantAction? carInstantAction = null)
    {
        // A task in a stop state keeps no checkpoint. The call clears any existing one and reports
        // whether something was removed.
        if (Consts.Flow.TaskInstanceConst.State.Stop.Contains(taskInstance.State))
            return taskInstance.ClearRecoveryCheckpoint();

        // The pending instant action id is recorded only while that action is in an execute state,
        // and is null otherwise.
        var checkpoint = new TaskInstanceRecoveryCheckpoint(
            taskInstanceProcess?.Id,
            taskInstanceAction?.Id,
            car.EnsureRouteSignature(),
            car.CurrNodeId,
            car.CurrEdgeId,
            carInstantAction is not null
            && Consts.Instant.CarInstantActionConst.State.Execute.Contains(carInstantAction.State)
                ? carInstantAction.Id
                : null);

        // Record equality with the stored checkpoint skips the write when nothing has changed.
        if (checkpoint == taskInstance.GetRecoveryCheckpoint())
            return false;

        var serialized = JsonSerializer.Serialize(checkpoint);
        // The serialized text can match Extend even though the checkpoints compared unequal. In
        // that case the cache is refreshed and no change is reported.
        if (string.Equals(taskInstance.Extend, serialized, StringComparison.Ordinal))
        {
            UpdateRecoveryCheckpointCache(taskInstance, serialized, checkpoint);
            return false;
        }

        taskInstance.Extend = serialized;
        UpdateRecoveryCheckpointCache(taskInstance, serialized, checkpoint);

        return true;
    }

    public static bool ClearRecoveryCheckpoint(this TaskInstance taskInstance)
    {
        if (string.IsNullOrWhiteSpace(taskInstance.Extend))
        {
            UpdateRecoveryCheckpointCache(taskInstance, null, null);
            return false;
        }

        taskInstance.Extend = null;
        UpdateRecoveryCheckpointCache(taskInstance, null, null);
        return true;
    }

    public static bool MatchesCarExecutionPoint(
        this TaskInstanceRecoveryCheckpoint checkpoint,
        Car car)
    {
        return string.Equals(checkpoint.LastConfirmedNodeId, car.CurrNodeId, StringComparison.Ordinal)
            && string.Equals(checkpoint.LastConfirmedEdgeId, car.CurrEdgeId, StringComparison.Ordinal);
    }

    public static bool MatchesCarRouteSignature(
        this TaskInstanceRecoveryCheckpoint checkpoint,
        Car car)
    {
        return checkpoint.RouteSignature == car.EnsureRouteSignature();
    }

    public static bool CanRestoreSelection(
        this TaskInstanceRecoveryCheckpoint checkpoint,
        Car car,
        bool allowRouteSignatureMismatch = false)
    {
        // Requires the car to be on the recorded node and edge. The route signature must also
        // match unless the caller allows a mismatch.
        return checkpoint.MatchesCarExecutionPoint(car)
            && (allowRouteSignatureMismatch || checkpoint.MatchesCarRouteSignature(car));
    }

    public static bool CanRestoreSelection(
        this TaskInstance? taskInstance,
        TaskInstanceRecoveryCheckpoint? checkpoint,
        Car car)
    {
        if (taskInstance is null || checkpoint is null)
            return false;

        // A task interrupted for recovery may continue on a different route, as long as the car is
        // still at the recorded node and edge.
        return taskInstance.IsInterruptedBy("Recovery")
            ? checkpoint.CanRestoreSelection(car, true)
            : checkpoint.CanRestoreSelection(car);
    }

    private static void UpdateRecoveryCheckpointCache(
        TaskInstance taskInstance,
        string? serialized,
        TaskInstanceRecoveryCheckpoint? checkpoint)
    {
        RecoveryCheckpointCacheTable.GetOrCreateValue(taskInstance).Entry = new RecoveryCheckpointCacheEntry(serialized, checkpoint);
    }

    /// <summary>
    /// Mutable box held per task, so its entry can be replaced without touching the weak table. It
    /// starts with an entry whose text and checkpoint are both null.
    /// </summary>
    private sealed class RecoveryCheckpointCacheHolder
    {
        public RecoveryCheckpointCacheEntry Entry { get; set; } = EmptyRecoveryCheckpointCacheEntry;
    }

    private sealed record RecoveryCheckpointCacheEntry(
        string? Serialized,
        TaskInstanceRecoveryCheckpoint? Checkpoint);
}
