/*
 * The partial class exposes the AGV command entry points: delete, enable, lock, reload, instant
 * actions, instant parameters and task instances. Each entry point pairs a synchronous core
 * operation with one of the shared executors (ExecuteCommandAsyncCore, ExecuteDtoCommandAsync,
 * ExecuteKeyCommandAsync, ExecuteBatchCommandAsyncCore or ExecuteCarRuntimeSyncAsync) and a
 * resolver that turns the input into an actor key. Model overloads are mapped to DTOs and reuse
 * the DTO overloads. Caller-owned lists and arrays are copied before capture, so later caller
 * edits do not change queued work. The explicit synchronous IBootService members either block
 * through RunSyncCommand or, for task instances, deduplicate by key and submit in the background,
 * reporting the outcome through TaskInstanceAddCompleted.
 */
using WELBEZO.Core.Services;
using WELBEZO.Core.Utility;
using WELBEZO.Data.Dtos.Flow;
using WELBEZO.Data.Dtos.Instant;
using WELBEZO.Data.Models.Flow;
using WELBEZO.Data.Models.Instant;
using WELBEZO.Data.Services.Runtime.Interfaces;
using System.Buffers;
using System.Runtime.InteropServices;
using WELBEZO.Data.Services.Data.Interfaces;
using Common.Mapping;
using Microsoft.Extensions.Logging;

namespace WELBEZO.Boot.Services;

/// <summary>
/// 启动服务门面。
/// </summary>
public partial class BootService
: CoreService,
  IBootService
{
  /// <summary>
  /// 删除AGV。
  /// 
  /// </summary>
  /// <param name="keyValue"></param>
  /// <param name="cancellationToken"></param>
  /// <returns></returns>
  public Task<int> CarDeleteAsync(string keyValue, CancellationToken cancellationToken = default) =>
  ExecuteCarRuntimeSyncAsync(nameof(CarDelete), () => { return CarDelete(keyValue); }, [keyValue], cancellationToken);

  /// <summary>
  /// 删除AGV。
  /// 
  /// </summary>
  /// <param name="keyValues"></param>
  /// <param name="cancellationToken"></param>
  /// <returns></returns>
  public Task<int> CarDeleteAsync(List<string> keyValues, CancellationToken cancellationToken = default)
  {
    // The spread builds a new list, so the deferred lambda and the key list passed to the executor
    // do not see later changes the caller makes to its own list.
    keyValues = [.. keyValues];
    return ExecuteCarRuntimeSyncAsync(nameof(CarDelete), () => { return CarDelete(keyValues); }, keyValues, cancellationToken);
  }

  /// <summary>
  /// 执行统一的元素状态事件。未挂接命令门面时直接执行。
  /// </summary>
  protected override async Task<int> ExecuteResourceStateAsync(ResourceKind kind, bool lockState, List<string> keys, bool value, CancellationToken token)
  {
    // Initialization is awaited first, so neither the actor key lookup nor the state change runs
    // before it completes.
    await WaitForInitializationAsync(token).ConfigureAwait(false);
    // Only car resources get an actor key; every other ResourceKind passes null as the actor key
    // to the command service.
    string? carActorKey = kind == ResourceKind.Car ? GetActorKey(keys, ResolveCarRuntimeActorKey) : null;
    // Without a CommandService the base implementation runs directly on the caller's token;
    // otherwise it runs as a named command under the car actor key.
    return await (CommandService == null
      ? ExecuteResourceStateCoreAsync(token)
      : CommandService.ExecuteAsync(nameof(ExecuteResourceStateAsync), ExecuteResourceStateCoreAsync, carActorKey, token, true))
      .ConfigureAwait(false);

    // The local function forwards to the base class with the token handed in by the command
    // service, not the caller's original token.
    Task<int> ExecuteResourceStateCoreAsync(CancellationToken commandToken) =>
      base.ExecuteResourceStateAsync(kind, lockState, keys, value, commandToken);
  }

  /// <inheritdoc />
  protected override Task<int> ApplyResourceStateAsync(ResourceKind kind, bool lockState,
      List<string> ids, bool value)
      => kind == ResourceKind.Car && !lockState
      ? SetCarEnableStateAsync(ids, value, CancellationToken.None)
      : base.ApplyResourceStateAsync(kind, lockState, ids, value);

  /// <summary>
  /// 异步设置AGV启用锁定状态。
  /// 
  /// </summary>
  /// <param name="keyValue"></param>
  /// <param name="value"></param>
  /// <param name="cancellationToken"></param>
  /// <returns></returns>
  public Task<int> CarEnableAsync(string keyValue, bool value, CancellationToken cancellationToken = default) =>
   CarEnableAsync([keyValue], value, cancellationToken);

  /// <summary>
  /// 异步设置AGV启用锁定状态。
  /// 
  /// </summary>
  /// <param name="keyValues"></param>
  /// <param name="value"></param>
  /// <param name="cancellationToken"></param>
  /// <returns></returns>
  public Task<int> CarEnableAsync(List<string> keyValues, bool value, CancellationToken cancellationToken = default) =>
    SyncCarStateAsync(keyValues, false, value, cancellationToken);

  /// <summary>
  /// 异步设置AGV重新加载。
  /// 
  /// </summary>
  /// <param name="keyValue"></param>
  /// <param name="carService"></param>
  /// <param name="cancellationToken"></param>
  /// <returns></returns>
  public Task<int> CarReloadAsync(string keyValue, ICarService carService, CancellationToken cancellationToken = default) =>
     ExecuteCommandAsyncCore(nameof(CarReloadAsync), token => ReloadCarCoreAsync(keyValue, carService, token),
        () => ResolveCarRuntimeActorKey(keyValue),
        cancellationToken);

  /// <summary>
  /// 异步设置AGV重新加载。
  /// 
  /// </summary>
  /// <param name="keyValues"></param>
  /// <param name="carService"></param>
  /// <param name="cancellationToken"></param>
  /// <returns></returns>
  public Task<int> CarReloadAsync(List<string> keyValues, ICarService carService, CancellationToken cancellationToken = default)
  {
    // Copies the caller's list so the batch executor and the reload lambda work on a snapshot.
    keyValues = [.. keyValues];
    // The batch executor gets both the key list and the per-key resolver, while the work itself
    // reloads all cars in one call.
    return ExecuteBatchCommandAsyncCore(nameof(CarReloadAsync), keyValues,
      token => ReloadCarsCoreAsync(keyValues, carService, token),
      ResolveCarRuntimeActorKey, cancellationToken);

  }

  /// <summary>
  /// 异步设置AGV锁定解锁。
  /// 
  /// </summary>
  /// <param name="keyValue"></param>
  /// <param name="value"></param>
  /// <param name="cancellationToken"></param>
  /// <returns></returns>
  public Task<int> CarLockAsync(string keyValue, bool value, CancellationToken cancellationToken = default) =>
  CarLockAsync([keyValue], value, cancellationToken);

  /// <summary>
  /// 异步设置AGV锁定解锁。
  /// 
  /// </summary>
  /// <param name="keyValues"></param>
  /// <param name="value"></param>
  /// <param name="cancellationToken"></param>
  /// <returns></returns>
  public Task<int> CarLockAsync(List<string> keyValues, bool value, CancellationToken cancellationToken = default) =>
    SyncCarStateAsync(keyValues, true, value, cancellationToken);

  /// <summary>
  /// 同步AGV启用/锁定状态。
  /// </summary>
  private Task<int> SyncCarStateAsync(List<string> keys, bool lockState, bool value, CancellationToken token)
  {
    // A null list throws at once instead of surfacing later inside a queued command.
    ArgumentNullException.ThrowIfNull(keys);
    token.ThrowIfCancellationRequested();
    // Keys are normalized before the emptiness check. A list that normalizes to nothing, for
    // example one holding no usable car keys, takes the zero-result path.
    keys = NormalizeCarRuntimeKeys(keys);

    // An empty key set returns 0 without submitting any command. Otherwise the command name is
    // chosen from lockState, so lock and enable requests are reported under different names.
    return keys.Count == 0
    ? Task.FromResult(0)
    : ExecuteCommandAsyncCore(lockState ? nameof(CarLockAsync) : nameof(CarEnableAsync),
    commandToken =>
    {
      // The enable or disable path stays asynchronous through SetCarEnableStateAsync and receives
      // the command token. The lock path is synchronous and is wrapped in a completed task.
      if (!lockState)
      {
        // This is the same method ApplyResourceStateAsync routes car non-lock state to, so both
        // entry paths change enable state through one place.
        return SetCarEnableStateAsync(keys, value, commandToken);
      }

      // 命令锁持有期间变更核心状态。
      return Task.FromResult(value ? SetCarLock(keys) : SetCarUnLock(keys));
    }, () => ResolveCarRuntimeActorKey(keys), token,
    completeAfterStart: true);
  }

  #region 扩展-即时-指令 

  /// <summary>
  /// Maps the model to a DTO and delegates, so model and DTO callers share one command path.
  /// </summary>
  public Task<int> CarInstantActionAddAsync(CarInstantAction model, CancellationToken cancellationToken = default) =>
    CarInstantActionAddAsync(model.Map<CarInstantActionDto>(), cancellationToken);

  /// <summary>
  /// The list is mapped as a whole to a DTO list and sent to the batch DTO overload.
  /// </summary>
  public Task<int> CarInstantActionAddAsync(List<CarInstantAction> models, CancellationToken cancellationToken = default) =>
      CarInstantActionAddAsync(models.Map<List<CarInstantActionDto>>(), cancellationToken);

  /// <summary>
  /// The actor key comes from the DTO's CarId, because the action does not exist yet and cannot be
  /// looked up by its own id.
  /// </summary>
  public Task<int> CarInstantActionAddAsync(CarInstantActionDto dto, CancellationToken cancellationToken = default) =>
    ExecuteDtoCommandAsync(nameof(CarInstantActionAddAsync), dto,
        CarInstantActionAdd,
        e => ResolveCarRuntimeActorKey(e.CarId),
        cancellationToken);

  /// <summary>
  /// For a batch, GetActorKey derives the key from each DTO's CarId.
  /// </summary>
  public Task<int> CarInstantActionAddAsync(List<CarInstantActionDto> dtos, CancellationToken cancellationToken = default) =>
     ExecuteDtoCommandAsync(nameof(CarInstantActionAddAsync), dtos,
        CarInstantActionAdd,
        items => GetActorKey(items, dto => ResolveCarRuntimeActorKey(dto.CarId)),
        cancellationToken);

  /// <summary>
  /// Unspecified arguments default to an empty remark, blocking type "NONE" and state "Released".
  /// The actor key is resolved from carId.
  /// </summary>
  public Task<int> CarInstantActionAddAsync(string carId, string actionType, string remark = "",
      string blockingType = "NONE", string state = "Released",
      CancellationToken cancellationToken = default) =>
    ExecuteCommandAsyncCore(nameof(CarInstantActionAddAsync), () => CarInstantActionAdd(carId, actionType, remark, blockingType, state), () => ResolveCarRuntimeActorKey(carId), cancellationToken);

  /// <summary>
  /// Updates resolve the actor key through ResolveCarInstantActionActorKey on the DTO, unlike adds,
  /// which use the CarId directly.
  /// </summary>
  public Task<int> CarInstantActionUpdateAsync(CarInstantActionDto dto, CancellationToken cancellationToken = default) =>
    ExecuteDtoCommandAsync(nameof(CarInstantActionUpdateAsync), dto,
        CarInstantActionUpdate,
        ResolveCarInstantActionActorKey,
        cancellationToken);

  /// <summary>
  /// For a batch, the actor key comes from applying ResolveCarInstantActionActorKey to each DTO
  /// through GetActorKey.
  /// </summary>
  public Task<int> CarInstantActionUpdateAsync(List<CarInstantActionDto> dtos, CancellationToken cancellationToken = default) =>
     ExecuteDtoCommandAsync(nameof(CarInstantActionUpdateAsync), dtos,
        CarInstantActionUpdate,
       items => GetActorKey(items, ResolveCarInstantActionActorKey),
        cancellationToken);

  /// <summary>
  /// The action is addressed by id only, so the actor key is resolved from actionId.
  /// </summary>
  public Task<int> SetCarInstantActionStateAsync(string actionId, string state,
      CancellationToken cancellationToken = default) =>
    ExecuteCommandAsyncCore(nameof(SetCarInstantActionStateAsync), () => SetCarInstantActionState(actionId, state),
        () => ResolveCarInstantActionActorKey(actionId), cancellationToken);

  /// <summary>
  /// Maps to a DTO and delegates to the single DTO add-or-update overload.
  /// </summary>
  public Task<int> CarInstantActionAddOrUpdateAsync(CarInstantAction model, CancellationToken cancellationToken = default) =>
    CarInstantActionAddOrUpdateAsync(model.Map<CarInstantActionDto>(), cancellationToken);

  /// <summary>
  /// Maps the whole list and delegates to the batch DTO add-or-update overload.
  /// </summary>
  public Task<int> CarInstantActionAddOrUpdateAsync(List<CarInstantAction> models, CancellationToken cancellationToken = default) =>
      CarInstantActionAddOrUpdateAsync(models.Map<List<CarInstantActionDto>>(), cancellationToken);

  /// <summary>
  /// The actor key is resolved from the DTO with the same resolver used by updates.
  /// </summary>
  public Task<int> CarInstantActionAddOrUpdateAsync(CarInstantActionDto dto, CancellationToken cancellationToken = default) =>
    ExecuteDtoCommandAsync(nameof(CarInstantActionAddOrUpdateAsync), dto,
        CarInstantActionAddOrUpdate, ResolveCarInstantActionActorKey,
        cancellationToken);

  /// <summary>
  /// For a batch, the actor key is derived through GetActorKey across all DTOs.
  /// </summary>
  public Task<int> CarInstantActionAddOrUpdateAsync(List<CarInstantActionDto> dtos, CancellationToken cancellationToken = default) =>
      ExecuteDtoCommandAsync(nameof(CarInstantActionAddOrUpdateAsync), dtos,
        CarInstantActionAddOrUpdate, items => GetActorKey(items, ResolveCarInstantActionActorKey), cancellationToken);

  /// <summary>
  /// Key commands pass the single key to both the delete and the actor key resolver.
  /// </summary>
  public Task<int> CarInstantActionDeleteAsync(string keyValue, CancellationToken cancellationToken = default) =>
    ExecuteKeyCommandAsync(nameof(CarInstantActionDeleteAsync), keyValue, CarInstantActionDelete, ResolveCarInstantActionActorKey, cancellationToken);

  public Task<int> CarInstantActionDeleteAsync(List<string> keyValues, CancellationToken cancellationToken = default)
  {
    // Copies the list so the deferred delete sees the keys as they were at call time.
    keyValues = [.. keyValues];
    // The whole snapshot is deleted in one call, and each key is resolved with
    // ResolveCarInstantActionActorKey.
    return ExecuteBatchCommandAsyncCore(nameof(CarInstantActionDeleteAsync), keyValues, () => CarInstantActionDelete(keyValues), ResolveCarInstantActionActorKey, cancellationToken);

  }
  #endregion

  #region 扩展-即时-参数 

  /// <summary>
  /// The actor key here comes from FindCarInstantParameterOwnerCarId, the parameter's owning car,
  /// rather than a Resolve method.
  /// </summary>
  public Task<int> SetCarInstantParameterValueAsync(string parameterId, string value,
      CancellationToken cancellationToken = default) =>
    ExecuteCommandAsyncCore(nameof(SetCarInstantParameterValueAsync), () => SetCarInstantParameterValue(parameterId, value),
        () => FindCarInstantParameterOwnerCarId(parameterId), cancellationToken);

  /// <summary>
  /// A single parameter DTO is keyed through ResolveCarInstantParameterActorKey.
  /// </summary>
  public Task<int> CarInstantParameterAddOrUpdateAsync(CarInstantParameterDto dto, CancellationToken cancellationToken = default) =>
    ExecuteDtoCommandAsync(nameof(CarInstantParameterAddOrUpdateAsync), dto,
       CarInstantParameterAddOrUpdate, ResolveCarInstantParameterActorKey, cancellationToken);

  /// <summary>
  /// For a batch, the parameter actor key is derived across all DTOs.
  /// </summary>
  public Task<int> CarInstantParameterAddOrUpdateAsync(List<CarInstantParameterDto> dtos, CancellationToken cancellationToken = default) =>
    ExecuteDtoCommandAsync(nameof(CarInstantParameterAddOrUpdateAsync), dtos,
        CarInstantParameterAddOrUpdate, items => GetActorKey(items, ResolveCarInstantParameterActorKey), cancellationToken);

  /// <summary>
  /// Deletes one parameter by key, and the same key feeds the actor resolver.
  /// </summary>
  public Task<int> CarInstantParameterDeleteAsync(string keyValue, CancellationToken cancellationToken = default) =>
    ExecuteKeyCommandAsync(nameof(CarInstantParameterDeleteAsync), keyValue, CarInstantParameterDelete, ResolveCarInstantParameterActorKey, cancellationToken);

  public Task<int> CarInstantParameterDeleteAsync(List<string> keyValues, CancellationToken cancellationToken = default)
  {
    // Copies the list before it is captured by the deferred delete.
    keyValues = [.. keyValues];
    // One batch delete covers the snapshot, with each key resolved through
    // ResolveCarInstantParameterActorKey.
    return ExecuteBatchCommandAsyncCore(nameof(CarInstantParameterDeleteAsync), keyValues, () => CarInstantParameterDelete(keyValues), ResolveCarInstantParameterActorKey, cancellationToken);

  }
  #endregion

  /// <summary>
  /// 同步接口只允许在核心锁和命令回调之外调用。持锁上下文必须直接调用异步入口。
  /// </summary>
  private int RunSyncCommand(Func<Task<int>> submit)
  {
    // Blocking in these contexts would wait on a command that can only run after the held lock is
    // released or the current command ends. These cases therefore throw instead of waiting.
    if (IsCoreLockHeld || (CommandService?.IsExecuting ?? false))
    {
      throw new InvalidOperationException("核心锁或命令回调内不能等待同步命令；请释放锁并退出当前命令后使用异步入口。");
    }
    // GetResult blocks the calling thread and rethrows the task's own exception rather than an
    // AggregateException.
    return submit().ConfigureAwait(false).GetAwaiter().GetResult();
  }

  /// <summary>
  /// The model is used as is, without DTO mapping. The command runs with CancellationToken.None and
  /// is keyed by the action's CarId.
  /// </summary>
  int IBootService.CarInstantActionAdd(CarInstantAction action) =>
    RunSyncCommand(() => ExecuteCommandAsyncCore(nameof(IBootService.CarInstantActionAdd), () => CarInstantActionAdd(action),
        () => ResolveCarRuntimeActorKey(action.CarId), CancellationToken.None));

  /// <summary>
  /// Blocks on the async overload, so the defaults and the actor key rule match it.
  /// </summary>
  int IBootService.CarInstantActionAdd(string carId, string actionType, string remark, string blockingType, string state) =>
    RunSyncCommand(() => CarInstantActionAddAsync(carId, actionType, remark, blockingType, state));

  /// <summary>
  /// Returns 1 when the submission was started and 0 when an identical key is already pending. The
  /// real insert count arrives later through TaskInstanceAddCompleted.
  /// </summary>
  int IBootService.TaskInstanceAdd(TaskInstance task)
  {
    var dto = task.Map<TaskInstanceDto>();
    var actorKey = ResolveCarRuntimeActorKey(dto.CarId);
    // Charge, Standby and Append tasks are deduplicated by AppendId, and all other types by Id.
    // For example, two Charge tasks for the same car that share an AppendId but have different Ids
    // form the same key, so the second returns 0 while the first is pending.
    var key = (actorKey, dto.Type, (dto.Type is "Charge" or "Standby" or "Append")
        ? dto.AppendId : dto.Id);
    // HashSet.Add returns false for a key already present, and that is what rejects the duplicate.
    lock (_pendingTasks)
      if (!_pendingTasks.Add(key))
        return 0;
    // Inside the core lock or a command callback, the submission is moved to the thread pool
    // instead of being started inline.
    if (IsCoreLockHeld || (CommandService?.IsExecuting ?? false))
    {
      // SuppressFlow throws if flow is already suppressed, so it is only called when needed.
      // Disposing it after Task.Run restores flow, and the queued work does not carry the current
      // ExecutionContext.
      using var flow = ExecutionContext.IsFlowSuppressed() ? (AsyncFlowControl?)null : ExecutionContext.SuppressFlow();
      _ = Task.Run(() => SubmitTaskAsync(dto, key));
    }
    else
    {
      // Outside those contexts the task is started inline and its returned Task is discarded;
      // failures are handled inside SubmitTaskAsync.
      _ = SubmitTaskAsync(dto, key);
    }
    return 1;
  }

  async Task SubmitTaskAsync(TaskInstanceDto dto, (string CarId, string Type, string BusinessId) key)
  {
    // Stays 0 when the add throws, and that value is reported in the completion result.
    var changed = 0;
    string? error = null;
    try
    {
      changed = await TaskInstanceAddAsync(dto).ConfigureAwait(false);
    }
    catch (Exception ex)
    {
      // Only the exception type name and message go into the result; the full exception goes to
      // the log.
      error = $"{ex.GetType().Name}: {ex.Message}";
      Logger.LogError(ex, "扩展任务提交失败：任务[{TaskId}]。", dto.Id);
    }
    finally
    {
      // The pending key is removed whether the add succeeded or failed, so the same key can be
      // submitted again.
      lock (_pendingTasks)
        _pendingTasks.Remove(key);
    }
    // ForceYielding makes the completion event always run after an asynchronous hop, never inline
    // on the stack that finished the add.
    await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);
    // The result reports AppendId, or TaskTemplateId when AppendId is null, together with the
    // change count and any error text.
    EventInvoker.Invoke(Logger, TaskInstanceAddCompleted,
      new TaskInstanceAddResult(dto.Id, dto.AppendId ?? dto.TaskTemplateId, dto.CarId, dto.Type,
          changed, error),
      nameof(TaskInstanceAddCompleted), static (handler, result) => handler(result), this, false);
  }

  #region 扩展-即时-任务实例

  /// <summary>
  /// A new task instance is keyed by its CarId.
  /// </summary>
  public Task<int> TaskInstanceAddAsync(TaskInstanceDto dto, CancellationToken cancellationToken = default) =>
      ExecuteDtoCommandAsync(nameof(TaskInstanceAddAsync), dto,
        TaskInstanceAdd, e => ResolveCarRuntimeActorKey(e.CarId), cancellationToken);

  /// <summary>
  /// For a batch, the actor key is derived across each DTO's CarId.
  /// </summary>
  public Task<int> TaskInstanceAddAsync(List<TaskInstanceDto> dtos, CancellationToken cancellationToken = default) =>
      ExecuteDtoCommandAsync(nameof(TaskInstanceAddAsync), dtos,
        TaskInstanceAdd,
        items => GetActorKey(items, dto => ResolveCarRuntimeActorKey(dto.CarId)),
        cancellationToken);

  /// <summary>
  /// Maps the model and delegates to the DTO overload.
  /// </summary>
  public Task<int> TaskInstanceAddAsync(TaskInstance model, CancellationToken cancellationToken = default) => TaskInstanceAddAsync(model.Map<TaskInstanceDto>(), cancellationToken);

  /// <summary>
  /// Maps the list and delegates to the batch DTO overload.
  /// </summary>
  public Task<int> TaskInstanceAddAsync(List<TaskInstance> models, CancellationToken cancellationToken = default) => TaskInstanceAddAsync(models.Map<List<TaskInstanceDto>>(), cancellationToken);

  /// <summary>
  /// The template code is captured into the lambda, and the actor key still comes from the item's
  /// CarId.
  /// </summary>
  public Task<int> TaskInstanceAddAsync(TaskInstanceDto dto, string taskTemplateCode,
      CancellationToken cancellationToken = default) =>
      ExecuteDtoCommandAsync(nameof(TaskInstanceAddAsync), dto,
        item => TaskInstanceAdd(item, taskTemplateCode),
            item => ResolveCarRuntimeActorKey(item.CarId),
        cancellationToken);

  public Task<int> TaskInstanceAddAsync(string taskTemplateCode, string code,
      string state = "Released", string? carTypeId = default,
      string? carId = default, string? name = default,
      string type = "Normal", double? priority = default,
      bool? isBreak = default, bool? isPreempt = default, string[]? nodes = default,
      string[]? edges = default, CancellationToken cancellationToken = default)
  {
    // The arrays are copied so caller changes after this call do not reach the deferred add.
    nodes = nodes?.ToArray();
    edges = edges?.ToArray();

    // The actor key comes from carId, which may be null when no car is given.
    return ExecuteCommandAsyncCore(nameof(TaskInstanceAddAsync), () => TaskInstanceAdd(taskTemplateCode,
        code, state, carTypeId,
        carId, name, type, priority, isBreak, isPreempt, nodes, edges), () => ResolveCarRuntimeActorKey(carId), cancellationToken);
  }

  /// <summary>
  /// Updates resolve the actor key through ResolveTaskInstanceActorKey on the DTO.
  /// </summary>
  public Task<int> TaskInstanceUpdateAsync(TaskInstanceDto dto, CancellationToken cancellationToken = default) =>
    ExecuteDtoCommandAsync(nameof(TaskInstanceUpdateAsync), dto,
      TaskInstanceUpdate, ResolveTaskInstanceActorKey, cancellationToken);

  /// <summary>
  /// For a batch, the task actor key is derived across all DTOs.
  /// </summary>
  public Task<int> TaskInstanceUpdateAsync(List<TaskInstanceDto> dtos, CancellationToken cancellationToken = default) =>
      ExecuteDtoCommandAsync(nameof(TaskInstanceUpdateAsync), dtos,
        TaskInstanceUpdate,
        items => GetActorKey(items, ResolveTaskInstanceActorKey),
        cancellationToken);

  /// <summary>
  /// The task is addressed by id only, so the actor key is resolved from taskId.
  /// </summary>
  public Task<int> SetTaskInstanceStateAsync(string taskId, string state,
      CancellationToken cancellationToken = default) =>
      ExecuteCommandAsyncCore(nameof(SetTaskInstanceStateAsync), () => SetTaskInstanceState(taskId, state), () => ResolveTaskInstanceActorKey(taskId), cancellationToken);

  /// <summary>
  /// The priority is nullable and is passed to SetTaskInstancePriority unchanged.
  /// </summary>
  public Task<int> SetTaskInstancePriorityAsync(string taskId, double? priority, CancellationToken cancellationToken = default) =>
      ExecuteCommandAsyncCore(nameof(SetTaskInstancePriorityAsync), () => SetTaskInstancePriority(taskId, priority), () => ResolveTaskInstanceActorKey(taskId), cancellationToken);

  /// <summary>
  /// Keyed by taskId, like the other task field setters.
  /// </summary>
  public Task<int> SetTaskInstanceBreakAsync(string taskId, bool value, CancellationToken cancellationToken = default) =>
      ExecuteCommandAsyncCore(nameof(SetTaskInstanceBreakAsync), () => SetTaskInstanceBreak(taskId, value), () => ResolveTaskInstanceActorKey(taskId), cancellationToken);

  /// <summary>
  /// Keyed by taskId, like the other task field setters.
  /// </summary>
  public Task<int> SetTaskInstancePreemptAsync(string taskId, bool value, CancellationToken cancellationToken = default) =>
      ExecuteCommandAsyncCore(nameof(SetTaskInstancePreemptAsync), () => SetTaskInstancePreempt(taskId, value), () => ResolveTaskInstanceActorKey(taskId), cancellationToken);

  #endregion

}
