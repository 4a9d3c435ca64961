/*
 * Forwards lifecycle callbacks from update and car services to events, and runs boot commands
 * through one shared pipeline. Each command waits for initialization, computes an actor key, then
 * runs the action either directly or through CommandService when one is set. Batch helpers return
 * 0 for empty input without entering that pipeline. Car-changing commands snapshot each affected
 * car's Id, enable flag and type before the action, then compare against current data in a finally
 * block and stop runtimes before starting any. Actor resolvers walk owner links up to a car Id and
 * yield null when two links point to different cars.
 */
namespace WELBEZO.Boot.Services;
using Common.Mapping;
using WELBEZO.Boot.Services.Cars;
using WELBEZO.Boot.Services.Updates;
using WELBEZO.Core.Services;
using WELBEZO.Core.Utility;
using WELBEZO.Data.Dtos.Data;
using WELBEZO.Data.Dtos.Flow;
using WELBEZO.Data.Dtos.Instant;

/// <summary>
/// 启动服务
/// </summary>
public partial class BootService : CoreService, IAsyncDisposable, IBootService
{
    /// <summary>
    /// Each On* method forwards one callback to its event through Raise; nameof ties the reported
    /// event name to the event field, and the static lambda cannot capture state, so it only calls
    /// the handler with the value.
    /// </summary>
    internal void OnUpdateServiceStarted(UpdateService updateService)
    {
        this.Raise(UpdateServiceStarted, updateService, nameof(UpdateServiceStarted), static (handler, value) => handler(value));
    }

    internal void OnUpdateServiceElapsing(UpdateService updateService)
    {
        this.Raise(UpdateServiceElapsing, updateService, nameof(UpdateServiceElapsing), static (handler, value) => handler(value));
    }

    internal void OnUpdateServiceElapsed(UpdateService updateService)
    {
        this.Raise(UpdateServiceElapsed, updateService, nameof(UpdateServiceElapsed), static (handler, value) => handler(value));
    }

    internal void OnUpdateServiceStopping(UpdateService updateService)
    {
        this.Raise(UpdateServiceStopping, updateService, nameof(UpdateServiceStopping), static (handler, value) => handler(value));
    }

    internal void OnUpdateServiceStopped(UpdateService updateService)
    {
        this.Raise(UpdateServiceStopped, updateService, nameof(UpdateServiceStopped), static (handler, value) => handler(value));
    }

    /// <summary>
    /// The car request and response callbacks follow the same pattern as the update callbacks, one
    /// method per event, each passing the CarService that raised it.
    /// </summary>
    internal void OnCarServiceRequestStarting(CarService carService)
    {
        this.Raise(CarServiceRequestStarting, carService, nameof(CarServiceRequestStarting), static (handler, value) => handler(value));
    }

    internal void OnCarServiceRequestStarted(CarService carService)
    {
        this.Raise(CarServiceRequestStarted, carService, nameof(CarServiceRequestStarted), static (handler, value) => handler(value));
    }

    internal void OnCarServiceRequestElapsing(CarService carService)
    {
        this.Raise(CarServiceRequestElapsing, carService, nameof(CarServiceRequestElapsing), static (handler, value) => handler(value));
    }

    internal void OnCarServiceRequestElapsed(CarService carService)
    {
        this.Raise(CarServiceRequestElapsed, carService, nameof(CarServiceRequestElapsed), static (handler, value) => handler(value));
    }

    internal void OnCarServiceRequestStopping(CarService carService)
    {
        this.Raise(CarServiceRequestStopping, carService, nameof(CarServiceRequestStopping), static (handler, value) => handler(value));
    }

    internal void OnCarServiceRequestStopped(CarService carService)
    {
        this.Raise(CarServiceRequestStopped, carService, nameof(CarServiceRequestStopped), static (handler, value) => handler(value));
    }

    internal void OnCarServiceRequestEnding(CarService carService)
    {
        this.Raise(CarServiceRequestEnding, carService, nameof(CarServiceRequestEnding), static (handler, value) => handler(value));
    }

    internal void OnCarServiceRequestEnded(CarService carService)
    {
        this.Raise(CarServiceRequestEnded, carService, nameof(CarServiceRequestEnded), static (handler, value) => handler(value));
    }

    internal void OnCarServiceResponseStarting(CarService carService)
    {
        this.Raise(CarServiceResponseStarting, carService, nameof(CarServiceResponseStarting), static (handler, value) => handler(value));
    }

    internal void OnCarServiceResponseStarted(CarService carService)
    {
        this.Raise(CarServiceResponseStarted, carService, nameof(CarServiceResponseStarted), static (handler, value) => handler(value));
    }

    internal void OnCarServiceResponseElapsing(CarService carService)
    {
        this.Raise(CarServiceResponseElapsing, carService, nameof(CarServiceResponseElapsing), static (handler, value) => handler(value));
    }

    internal void OnCarServiceResponseElapsed(CarService carService)
    {
        this.Raise(CarServiceResponseElapsed, carService, nameof(CarServiceResponseElapsed), static (handler, value) => handler(value));
    }

    internal void OnCarServiceResponseStopping(CarService carService)
    {
        this.Raise(CarServiceResponseStopping, carService, nameof(CarServiceResponseStopping), static (handler, value) => handler(value));
    }

    internal void OnCarServiceResponseStopped(CarService carService)
    {
        this.Raise(CarServiceResponseStopped, carService, nameof(CarServiceResponseStopped), static (handler, value) => handler(value));
    }

    internal void OnCarServiceResponseEnding(CarService carService)
    {
        this.Raise(CarServiceResponseEnding, carService, nameof(CarServiceResponseEnding), static (handler, value) => handler(value));
    }

    internal void OnCarServiceResponseEnded(CarService carService)
    {
        this.Raise(CarServiceResponseEnded, carService, nameof(CarServiceResponseEnded), static (handler, value) => handler(value));
    }

    /// <summary>
    /// Generic over the delegate type so every event shares this one helper; handler is null when
    /// nothing is subscribed, and the invoker lambda supplies how the typed handler is called with
    /// the value.
    /// </summary>
    private void Raise<THandler, TValue>(THandler? handler, TValue value, string eventName, Action<THandler, TValue> invoker)
        where THandler : Delegate
    {
        EventInvoker.Invoke(
            Logger,
            handler,
            value,
            eventName,
            invoker,
            this,
            true);
    }

    /// <summary>
    /// The dto is run through Mapper once, and that single mapped instance is what both the action
    /// and the actor selector receive, not the caller's dto.
    /// </summary>
    private Task<int> ExecuteDtoCommandAsync<T>(string name, T dto, Func<T, int> action, Func<T, string?> actor, CancellationToken token)
    {
        var copy = Mapper.Map<T>(dto)!;

        return ExecuteCommandAsyncCore(name, () => action(copy), () => actor(copy), token);
    }

    /// <summary>
    /// Adapts a synchronous action to the async overload; the token handed to the lambda is
    /// ignored, so the action cannot observe cancellation once it starts.
    /// </summary>
    private Task<int> ExecuteCommandAsyncCore(string commandName, Func<int> action, Func<string?> actor, CancellationToken cancellationToken)
    {
        return ExecuteCommandAsyncCore(commandName, _ => Task.FromResult(action()), actor, cancellationToken);
    }

    private async Task<int> ExecuteCommandAsyncCore(
        string commandName,
        Func<CancellationToken, Task<int>> action,
        Func<string?> actor,
        CancellationToken cancellationToken,
        bool completeAfterStart = false)
    {
        // Ordering matters: the actor selector runs after initialization and before the action, so
        // it resolves keys against the state that exists before the command changes anything.
        await WaitForInitializationAsync(cancellationToken).ConfigureAwait(false);
        var commandActor = actor();

        // With no CommandService the action runs inline and the computed actor key is not used;
        // otherwise name, action, actor, token and completeAfterStart are handed to the service.
        return CommandService == null
            ? await action(cancellationToken).ConfigureAwait(false)
            : await CommandService
                .ExecuteAsync(commandName, action, commandActor, cancellationToken, completeAfterStart)
                .ConfigureAwait(false);
    }

    /// <summary>
    /// Keys are normalized before the empty check, so a call whose keys are all null or blank
    /// completes with 0 (or canceled) without waiting for initialization or running the action.
    /// </summary>
    private Task<int> ExecuteCarRuntimeSyncAsync(
        string commandName,
        Func<int> action,
        IEnumerable<string?> carKeys,
        CancellationToken cancellationToken)
    {
        var normalizedKeys = NormalizeCarRuntimeKeys(carKeys);
        return normalizedKeys.Count == 0
            ? CreateEmptyBatchResult(cancellationToken)
            : ExecuteCommandAsyncCore(
                commandName,
                token => ExecuteCarRuntimeSyncCoreAsync(action, normalizedKeys, token),
                () => ResolveCarRuntimeActorKey(normalizedKeys),
                cancellationToken);
    }

    /// <summary>
    /// Wraps a synchronous car-changing action with a before/after comparison. For example, if car
    /// A is enabled with type X before and the action changes its type to Y, reconciliation stops A
    /// and then starts it again.
    /// </summary>
    private async Task<int> ExecuteCarRuntimeSyncCoreAsync(
        Func<int> action,
        IReadOnlyList<string> carKeys,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Keyed by the resolved car Id rather than the given key, so the Id, code and serial
        // number of one car collapse into a single entry; keys that match no car are not recorded.
        var before = new Dictionary<string, CarRuntimeSyncState>(carKeys.Count, StringComparer.Ordinal);
        for (var i = 0; i < carKeys.Count; i++)
        {
            var carKey = carKeys[i];
            var car = FindCarByKey(carKey);
            if (car != null)
            {
                before[car.Id] = new CarRuntimeSyncState(car.Id, car.IsEnable, car.Type);
            }
        }

        try
        {
            return action();
        }
        finally
        {
            // The finally block reconciles even when the action throws, so whatever part of the
            // change was applied still has its runtimes adjusted.
            var beforeByCarId = before;
            // Seeding with the snapshot Ids keeps cars the action deleted (no longer found by key)
            // in the set, while the loop adds cars that a key only matches after the action.
            var afterIds = new HashSet<string>(before.Keys, StringComparer.Ordinal);
            for (var i = 0; i < carKeys.Count; i++)
            {
                var car = FindCarByKey(carKeys[i]);
                if (car != null)
                {
                    afterIds.Add(car.Id);
                }
            }

            // CancellationToken.None is passed on purpose: once the action has run, cancellation
            // of the command must not skip stopping or starting the affected runtimes.
            await ReconcileCarRuntimeAsync(afterIds, beforeByCarId, CancellationToken.None)
                .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Yields Id, Code and SerialNumber in that order, nulls included; NormalizeCarRuntimeKeys
    /// drops the null and blank ones.
    /// </summary>
    private static IEnumerable<string?> GetCarRuntimeKeys(CarDto dto)
    {
        yield return dto.Id;
        yield return dto.Code;
        yield return dto.SerialNumber;
    }

    private static IEnumerable<string?> GetCarRuntimeKeys(IReadOnlyList<CarDto> dtos)
    {
        for (var i = 0; i < dtos.Count; i++)
        {
            var dto = dtos[i];
            yield return dto.Id;
            yield return dto.Code;
            yield return dto.SerialNumber;
        }
    }

    /// <summary>
    /// Trims, discards null or whitespace values and removes ordinal duplicates while keeping
    /// first-seen order. Example: [" A", "A", null, "b"] becomes ["A", "b"]; "a" and "A" both stay.
    /// </summary>
    private static List<string> NormalizeCarRuntimeKeys(IEnumerable<string?> carKeys)
    {
        var result = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var carKey in carKeys)
        {
            var value = carKey?.Trim();
            if (!string.IsNullOrWhiteSpace(value) && seen.Add(value))
            {
                result.Add(value);
            }
        }

        return result;
    }

    /// <summary>
    /// Keys that match no car only supply a fallback (the first such key); any resolved Id wins
    /// over it. Example: ["id1", "code1"] both resolving to car id1 gives "id1"; ["x"] with no
    /// match gives "x"; keys resolving to two different cars give null.
    /// </summary>
    private string? ResolveCarRuntimeActorKey(IReadOnlyList<string> carKeys)
    {
        string? resolvedCarId = null;
        string? fallbackKey = null;

        for (var i = 0; i < carKeys.Count; i++)
        {
            var car = FindCarByKey(carKeys[i]);
            if (car == null)
            {
                fallbackKey ??= carKeys[i];
                continue;
            }

            var carId = car.Id;
            if (resolvedCarId == null)
            {
                resolvedCarId = carId;
                continue;
            }

            if (!string.Equals(resolvedCarId, carId, StringComparison.Ordinal))
            {
                return null;
            }
        }

        return resolvedCarId ?? fallbackKey;
    }

    /// <summary>
    /// Returns the matched car's Id, or the key as given when no car matches.
    /// </summary>
    private string? ResolveCarRuntimeActorKey(string carKey)
    {
        return FindCarByKey(carKey)?.Id ?? carKey;
    }

    /// <summary>
    /// Unlike the batch helpers there is no empty check, so keyValue reaches the action and the
    /// actor selector unchanged.
    /// </summary>
    private Task<int> ExecuteKeyCommandAsync(string commandName, string keyValue, Func<string, int> action, Func<string, string?> actor, CancellationToken cancellationToken)
    {
        return ExecuteCommandAsyncCore(
            commandName,
            () => action(keyValue),
            () => actor(keyValue),
            cancellationToken);
    }

    /// <summary>
    /// Both batch overloads skip the whole pipeline for an empty list, including the initialization
    /// wait; otherwise the actor is the single key shared by all items, or null.
    /// </summary>
    private Task<int> ExecuteBatchCommandAsyncCore<T>(
        string commandName,
        IReadOnlyList<T> items,
        Func<int> action,
        Func<T, string?> actorKeySelector,
        CancellationToken cancellationToken)
    {
        return items.Count == 0
            ? CreateEmptyBatchResult(cancellationToken)
            : ExecuteCommandAsyncCore(commandName, action, () => GetActorKey(items, actorKeySelector), cancellationToken);
    }

    private Task<int> ExecuteBatchCommandAsyncCore<T>(
        string commandName,
        IReadOnlyList<T> items,
        Func<CancellationToken, Task<int>> action,
        Func<T, string?> actorKeySelector,
        CancellationToken cancellationToken)
    {
        return items.Count == 0
            ? CreateEmptyBatchResult(cancellationToken)
            : ExecuteCommandAsyncCore(commandName, action, () => GetActorKey(items, actorKeySelector), cancellationToken);
    }

    /// <summary>
    /// A canceled token gives a canceled task instead of 0, so an empty batch still reports
    /// cancellation to the caller.
    /// </summary>
    private static Task<int> CreateEmptyBatchResult(CancellationToken cancellationToken)
    {
        return cancellationToken.IsCancellationRequested
            ? Task.FromCanceled<int>(cancellationToken)
            : Task.FromResult(0);
    }

    /// <summary>
    /// Stops at the first blank or differing key. Examples: ["a", "a"] gives "a"; ["a", "b"] gives
    /// null; ["a", " "] gives null; an empty list gives null.
    /// </summary>
    private static string? GetActorKey<T>(IReadOnlyList<T> items, Func<T, string?> selector)
    {
        string? result = null;
        for (var i = 0; i < items.Count; i++)
        {
            var current = selector(items[i]);
            if (string.IsNullOrWhiteSpace(current))
            {
                return null;
            }

            if (result == null)
            {
                result = current;
                continue;
            }

            if (!string.Equals(result, current, StringComparison.Ordinal))
            {
                return null;
            }
        }

        return result;
    }

    /// <summary>
    /// A blank side defers to the other side, equal keys pass through, and different keys give
    /// null. Examples: ("c1", null) gives "c1"; ("c1", "c2") gives null; (" ", " ") returns the
    /// second blank value as is.
    /// </summary>
    private static string? MergeActorKeys(string? currentKey, string? targetKey)
    {
        if (string.IsNullOrWhiteSpace(currentKey))
        {
            return targetKey;
        }

        if (string.IsNullOrWhiteSpace(targetKey))
        {
            return currentKey;
        }

        return string.Equals(currentKey, targetKey, StringComparison.Ordinal)
            ? currentKey
            : null;
    }

    /// <summary>
    /// Merges the car that currently owns the parameter with the car owning the action the dto
    /// points to, so a dto moving a parameter onto another car's action resolves to null.
    /// </summary>
    private string? ResolveCarInstantParameterActorKey(CarInstantParameterDto dto)
    {
        var entityKey = ResolveCarInstantParameterActorKey(dto.Id);
        return MergeActorKeys(entityKey, ResolveCarInstantActionActorKey(dto.ActionId));
    }

    private string? ResolveCarInstantParameterActorKey(string? parameterId)
    {
        return FindCarInstantParameterOwnerCarId(parameterId);
    }

    private string? ResolveCarInstantActionActorKey(CarInstantActionDto dto)
    {
        var entityKey = ResolveCarInstantActionActorKey(dto.Id);
        return MergeActorKeys(entityKey, ResolveCarRuntimeActorKey(dto.CarId));
    }

    private string? ResolveCarInstantActionActorKey(string? actionId)
    {
        return FindCarInstantActionOwnerCarId(actionId);
    }

    private string? ResolveTaskInstanceActorKey(TaskInstanceDto dto)
    {
        var entityKey = ResolveTaskInstanceActorKey(dto.Id);
        return MergeActorKeys(entityKey, ResolveCarRuntimeActorKey(dto.CarId));
    }

    private string? ResolveTaskInstanceActorKey(string? taskInstanceId)
    {
        return FindTaskInstanceOwnerCarId(taskInstanceId);
    }

    /// <summary>
    /// Each DTO resolver climbs one link and merges: process to task instance, action to process,
    /// parameter to action, and task instance to car, so a conflict anywhere in the chain makes the
    /// actor null.
    /// </summary>
    private string? ResolveTaskInstanceProcessActorKey(TaskInstanceProcessDto dto)
    {
        var entityKey = ResolveTaskInstanceProcessActorKey(dto.Id);
        return MergeActorKeys(entityKey, ResolveTaskInstanceActorKey(dto.TaskInstanceId));
    }

    private string? ResolveTaskInstanceProcessActorKey(string? processId)
    {
        return FindTaskInstanceProcessOwnerCarId(processId);
    }

    private string? ResolveTaskInstanceActionActorKey(TaskInstanceActionDto dto)
    {
        var entityKey = ResolveTaskInstanceActionActorKey(dto.Id);
        return MergeActorKeys(entityKey, ResolveTaskInstanceProcessActorKey(dto.TaskInstanceProcessId));
    }

    private string? ResolveTaskInstanceActionActorKey(string? actionId)
    {
        return FindTaskInstanceActionOwnerCarId(actionId);
    }

    private string? ResolveTaskInstanceParameterActorKey(TaskInstanceParameterDto dto)
    {
        var entityKey = ResolveTaskInstanceParameterActorKey(dto.Id);
        return MergeActorKeys(entityKey, ResolveTaskInstanceActionActorKey(dto.ActionId));
    }

    private string? ResolveTaskInstanceParameterActorKey(string? parameterId)
    {
        return FindTaskInstanceParameterOwnerCarId(parameterId);
    }

    /// <summary>
    /// An unknown key gives default; the single-car ReconcileCarRuntimeAsync then falls back from
    /// before.Id to a fresh lookup by key.
    /// </summary>
    private CarRuntimeSyncState CaptureCarRuntimeSyncState(string? carKey)
    {
        var car = FindCarByKey(carKey);
        return car == null
            ? default
            : new CarRuntimeSyncState(car.Id, car.IsEnable, car.Type);
    }

    /// <summary>
    /// Cars with a blank Id are skipped because they cannot be looked up later; capacity is at
    /// least MaxCarServiceLifecycleConcurrency.
    /// </summary>
    private Dictionary<string, CarRuntimeSyncState> CaptureAllCarRuntimeSyncStates()
    {
        var cars = CarAllList;
        var result = new Dictionary<string, CarRuntimeSyncState>(Math.Max(MaxCarServiceLifecycleConcurrency, cars.Count), StringComparer.Ordinal);
        for (var i = 0; i < cars.Count; i++)
        {
            var car = cars[i];
            if (string.IsNullOrWhiteSpace(car.Id))
            {
                continue;
            }

            result[car.Id] = new CarRuntimeSyncState(car.Id, car.IsEnable, car.Type);
        }

        return result;
    }

    /// <summary>
    /// Reconciles exactly the cars present in the snapshot, with nothing added from current data.
    /// </summary>
    private Task ReconcileCarRuntimeAsync(IReadOnlyDictionary<string, CarRuntimeSyncState> beforeByCarId, CancellationToken cancellationToken)
    {
        return ReconcileCarRuntimeAsync(beforeByCarId.Keys, beforeByCarId, cancellationToken);
    }

    private Task ReconcileCarRuntimeAsync(string? carId, CarRuntimeSyncState before, CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(carId))
        {
            return Task.CompletedTask;
        }

        // The actor Id comes from the snapshot first, then from a current lookup by key, and
        // finally from the key itself.
        var actorId = before.Id ?? FindCarByKey(carId)?.Id ?? carId;
        var action = ResolveCarRuntimeActions(actorId, before);
        return ApplyCarRuntimeActionsAsync(action, cancellationToken);
    }

    /// <summary>
    /// Ids are deduplicated and blank ones skipped. All stop ids are collected and awaited in one
    /// call before any start call, so a car whose type changed is stopped before it is started
    /// again.
    /// </summary>
    private async Task ReconcileCarRuntimeAsync(IEnumerable<string> carIds, IReadOnlyDictionary<string, CarRuntimeSyncState> beforeByCarId, CancellationToken cancellationToken)
    {
        List<string>? stopIds = null;
        List<string>? startIds = null;
        var processed = new HashSet<string>(StringComparer.Ordinal);

        foreach (var carId in carIds)
        {
            if (string.IsNullOrWhiteSpace(carId) || !processed.Add(carId))
            {
                continue;
            }

            beforeByCarId.TryGetValue(carId, out var before);
            var action = ResolveCarRuntimeActions(carId, before);
            if (action.StopId != null)
            {
                (stopIds ??= []).Add(action.StopId);
            }

            if (action.StartId != null)
            {
                (startIds ??= []).Add(action.StartId);
            }
        }

        if (stopIds != null)
        {
            await CarServiceStopAsync(stopIds, cancellationToken).ConfigureAwait(false);
        }

        if (startIds != null)
        {
            await CarServiceStartAsync(startIds, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task ApplyCarRuntimeActionsAsync(
        (string? StopId, string? StartId) action,
        CancellationToken cancellationToken)
    {
        if (action.StopId != null)
        {
            await CarServiceStopAsync(action.StopId, cancellationToken).ConfigureAwait(false);
        }

        if (action.StartId != null)
        {
            await CarServiceStartAsync(action.StartId, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Example outcomes: a car no longer in CarDict gives (id, null); a disabled car gives (id,
    /// null); an enabled car whose type went from X to Y gives (id, id); no snapshot, disabled
    /// before, or no running service gives (null, id).
    /// </summary>
    private (string? StopId, string? StartId) ResolveCarRuntimeActions(string carId, CarRuntimeSyncState before)
    {
        var current = CarDict.TryGetValue(carId, out var car) ? car : null;
        if (current == null)
        {
            return (carId, null);
        }

        if (!current.IsEnable)
        {
            return (current.Id, null);
        }

        var existing = FindCarService(current.Id);
        // A type change counts only when a snapshot exists; without one, runtimeChanged is already
        // true through !before.Exists.
        var typeChanged = before.Exists && !string.Equals(before.Type, current.Type, StringComparison.Ordinal);
        var runtimeChanged = !before.Exists || !before.IsEnable || typeChanged;

        if (existing == null || runtimeChanged)
        {
            return (typeChanged ? current.Id : null, current.Id);
        }

        // The runtime is kept only if it holds this exact car object; a reloaded but otherwise
        // unchanged car gets a start call without a stop.
        return ReferenceEquals(existing.Car, current)
            ? (null, null)
            : (null, current.Id);
    }

    /// <summary>
    /// Takes the union of snapshot Ids and current Ids, so cars removed by the reload are stopped
    /// and cars it added are started.
    /// </summary>
    private async Task ReconcileReloadedCarRuntimeAsync(
        IReadOnlyDictionary<string, CarRuntimeSyncState> beforeByCarId,
        CancellationToken cancellationToken)
    {
        // Seeded from the snapshot so Ids missing after the reload still reach
        // ResolveCarRuntimeActions and get a stop.
        var hashSet = new HashSet<string>(beforeByCarId.Keys, StringComparer.Ordinal);

        var cars = CarAllList;
        for (var i = 0; i < cars.Count; i++)
        {
            var car = cars[i];
            if (!string.IsNullOrWhiteSpace(car.Id))
            {
                hashSet.Add(car.Id);
            }
        }
        await ReconcileCarRuntimeAsync(hashSet, beforeByCarId, cancellationToken).ConfigureAwait(false);
    }
}
