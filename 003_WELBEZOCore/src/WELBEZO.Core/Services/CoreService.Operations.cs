/*
 * Implements the CoreService operations for resource state, car records, instant actions, task
 * instances, routing, occupation and occupancy queries. Resource-state writes and runtime loads
 * run one at a time behind _resourceStateGate. EnterResourceStateAsync either takes the gate or
 * throws once _resourceStateClosed is set, and both callers shown here release the gate in a
 * finally block. A state write is persisted through a scoped IResourceStateStoreService first, and
 * only then are the ids the store returned applied to the in-memory objects through
 * ApplyResourceStateAsync. Most other members hand their arguments to Access, RoutePlans,
 * RouteService, OccupyControl, OccupyService or FlowTasks and return the result unchanged. The
 * occupancy queries read nodes, edges and enabled cars inside ReadLock, and each All* check is the
 * negation of an Any* check.
 */
using WELBEZO.Core.Services.Data;
using WELBEZO.Core.Services.Flows;
using WELBEZO.Core.Services.Occupies;
using WELBEZO.Core.Services.Routes;
using WELBEZO.Data.Models.Base;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Flow;
using WELBEZO.Data.Models.Instant;
using WELBEZO.Data.Models.Record;
using WELBEZO.Data.Models.RuntimeStore;
using WELBEZO.Data.Services.Runtime.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace WELBEZO.Core.Services
{
    public partial class CoreService : ICoreService, IAsyncDisposable
    {
        /// <summary>执行资源状态写入并同步内存快照。</summary>
        /// <param name="kind">资源种类。</param>
        /// <param name="lockState">true 时写锁定状态，false 时写启用状态。</param>
        /// <param name="keys">资源编码或主键集合。</param>
        /// <param name="value">目标状态。</param>
        /// <param name="token">取消令牌。</param>
        /// <returns>实际变更的资源数量。</returns>
        protected virtual async Task<int> ExecuteResourceStateAsync(ResourceKind kind, bool lockState, List<string> keys, bool value, System.Threading.CancellationToken token)
        {
            // The gate is taken before the try block. If the wait is cancelled, or
            // EnterResourceStateAsync throws ObjectDisposedException, this call no longer holds
            // the gate, so the finally below must not run and does not.
            await EnterResourceStateAsync(token).ConfigureAwait(false);
            try
            {
                // This check runs inside the try while the gate is held. The
                // InvalidOperationException therefore still passes through the finally and frees
                // the gate. Without that, every later state write or load would wait on the gate
                // indefinitely.
                if (DataService is null) throw new InvalidOperationException("请先初始化调度内核。");
                // A new async scope gives the store service its own scoped dependencies for this
                // single write. The await using disposes the scope when the block ends, whether
                // the store call returns or throws.
                var scope = ServiceProvider.CreateAsyncScope();
                await using (scope)
                {
                    var store = scope.ServiceProvider.GetRequiredService<IResourceStateStoreService>();
                    // The persistent write happens before any in-memory change. If the store
                    // throws, ApplyResourceStateAsync is never reached, the memory objects keep
                    // their old flags, and the finally still releases the gate.
                    var result = await store.SetResourceStateAsync(kind, lockState, keys, value, token).ConfigureAwait(false);
                    // Memory is updated from result.Ids, not from the caller's keys, which may be
                    // codes or primary keys. The in-memory change therefore follows what the store
                    // resolved, and keys the store did not return are not applied.
                    await ApplyResourceStateAsync(kind, lockState, result.Ids, value).ConfigureAwait(false);
                    // The count returned to the caller comes from the store result, so it
                    // describes the persisted write rather than the in-memory update.
                    return result.Count;
                }
            }
            finally
            {
                // This release pairs with the successful EnterResourceStateAsync above. It runs
                // after the scope has been disposed, on both the return path and the exception
                // path.
                _resourceStateGate.Release();
            }
        }

        /// <summary>进入资源状态同步门。</summary>
        /// <param name="token">取消令牌。</param>
        protected async Task EnterResourceStateAsync(System.Threading.CancellationToken token)
        {
            // WaitAsync with a cancelled token throws OperationCanceledException without taking
            // the gate, so nothing needs to be released on that path.
            await _resourceStateGate.WaitAsync(token).ConfigureAwait(false);
            // The flag is checked only after the wait completes. A caller that queued behind other
            // holders is still turned away if the service was closed while it waited. On the
            // normal path the method returns while holding the gate, and the caller owns exactly
            // one release.
            if (!_resourceStateClosed) return;

            // On the closed path the gate is returned before throwing, because the caller's
            // try/finally begins only after this call returns. Other queued waiters can then reach
            // the same check and fail in turn.
            _resourceStateGate.Release();
            throw new ObjectDisposedException(nameof(CoreService));
        }

        /// <summary>退出资源状态同步门。</summary>
        protected void ExitResourceState()
        {
            // Call this once for each EnterResourceStateAsync that returned normally, and never
            // after that method threw. It releases the same gate the enter call acquired.
            _resourceStateGate.Release();
        }

        /// <summary>从数据库加载资源数据。</summary>
        /// <param name="token">取消令牌。</param>
        protected internal async Task LoadResourceDataAsync(System.Threading.CancellationToken token)
        {
            // Loading uses the same gate as ExecuteResourceStateAsync, so a runtime reload and a
            // resource-state write made through these two methods never overlap.
            await EnterResourceStateAsync(token).ConfigureAwait(false);
            try
            {
                // The runtime store comes from its own async scope. That scope is disposed after
                // InstallData returns, or when the load or the install throws.
                var scope = ServiceProvider.CreateAsyncScope();
                await using (scope)
                {
                    var store = scope.ServiceProvider.GetRequiredService<IRuntimeStoreService>();
                    var runtime = await store.LoadRuntimeAsync(token).ConfigureAwait(false);
                    // The token is checked again after the database read. A cancellation requested
                    // during the load then stops before InstallData receives the loaded runtime.
                    // Once InstallData has started, the token no longer interrupts it.
                    token.ThrowIfCancellationRequested();
                    // InstallData runs while the gate is still held. A state write waiting on the
                    // gate therefore applies its in-memory change only after installation has
                    // finished.
                    InstallData(runtime);
                }
            }
            finally
            {
                // The same release pattern as the write path: the gate is freed after a successful
                // install, a cancelled load or an exception.
                _resourceStateGate.Release();
            }
        }

        /// <summary>把资源启用或锁定状态写入当前内存资源对象。</summary>
        /// <param name="kind">资源种类。</param>
        /// <param name="lockState">true 时更新锁定状态，false 时更新启用状态。</param>
        /// <param name="ids">资源主键列表。</param>
        /// <param name="value">目标状态。</param>
        protected virtual Task<int> ApplyResourceStateAsync(ResourceKind kind, bool lockState, List<string> ids, bool value)
        {
            // The in-memory update is synchronous, and Task.FromResult wraps the count from
            // Access.SetResourceState. Because the method is virtual, a derived class can override
            // it with asynchronous work while ExecuteResourceStateAsync awaits it unchanged.
            return Task.FromResult(Access.SetResourceState(kind, lockState, ids, value));
        }

        /// <summary>按小车编码绑定调度地图小车。</summary>
        /// <param name="keyValue">小车编码。</param>
        /// <returns>修改行数。</returns>
        internal int CarEnable(string keyValue)
        {
            // Both the single-key and the list CarEnable return Access's row count as is. Neither
            // takes _resourceStateGate nor creates a scope, unlike ExecuteResourceStateAsync.
            return Access.CarEnable(keyValue);
        }

        /// <summary>按小车编码集合绑定调度地图小车。</summary>
        /// <param name="keyValues">小车编码集合。</param>
        /// <returns>修改行数。</returns>
        internal int CarEnable(List<string> keyValues)
        {
            // The whole list goes to Access in one call, so the count is Access's total for the
            // batch and not a per-key sum computed here.
            return Access.CarEnable(keyValues);
        }

        /// <summary>按小车编码解绑调度地图小车。</summary>
        /// <param name="keyValue">小车编码。</param>
        /// <returns>修改行数。</returns>
        internal int CarDisable(string keyValue)
        {
            // The key is passed through without trimming or a null check here, so blank or unknown
            // codes are handled entirely by Access.
            return Access.CarDisable(keyValue);
        }

        /// <summary>按小车编码集合解绑调度地图小车。</summary>
        /// <param name="keyValues">小车编码集合。</param>
        /// <returns>修改行数。</returns>
        internal int CarDisable(List<string> keyValues)
        {
            // This is the batch form of CarDisable. It follows the same single-call rule as the
            // CarEnable list overload.
            return Access.CarDisable(keyValues);
        }

        /// <summary>按小车编码锁定调度地图小车。</summary>
        /// <param name="keyValue">小车编码。</param>
        /// <returns>修改行数。</returns>
        internal int SetCarLock(string keyValue)
        {
            // SetCarLock does not go through _resourceStateGate, so it does not wait for a running
            // ExecuteResourceStateAsync or LoadResourceDataAsync.
            return Access.SetCarLock(keyValue);
        }

        /// <summary>按小车编码集合锁定调度地图小车。</summary>
        /// <param name="keyValues">小车编码集合。</param>
        /// <returns>修改行数。</returns>
        internal int SetCarLock(List<string> keyValues)
        {
            // The list is handed over in one call, and the return value is whatever count Access
            // reports for it.
            return Access.SetCarLock(keyValues);
        }

        /// <summary>按小车编码解锁调度地图小车。</summary>
        /// <param name="keyValue">小车编码。</param>
        /// <returns>修改行数。</returns>
        internal int SetCarUnLock(string keyValue)
        {
            // Unlocking goes through Access as well. Like locking, it bypasses the state gate and
            // the store service used by ExecuteResourceStateAsync.
            return Access.SetCarUnLock(keyValue);
        }

        /// <summary>按小车编码集合解锁调度地图小车。</summary>
        /// <param name="keyValues">小车编码集合。</param>
        /// <returns>修改行数。</returns>
        internal int SetCarUnLock(List<string> keyValues)
        {
            // This is the batch unlock. Duplicate or empty lists reach Access as given, with no
            // filtering here.
            return Access.SetCarUnLock(keyValues);
        }

        /// <summary>新增小车日记。</summary>
        /// <param name="car">小车基础数据。</param>
        /// <param name="model">日记数据。</param>
        public int CarAddDiary(Car car, Diary model)
        {
            // The car is forwarded as given rather than looked up by code. The diary record is
            // associated with whatever car object the caller supplies.
            return Access.CarAddDiary(car, model);
        }

        /// <summary>批量新增小车日记。</summary>
        /// <param name="car">小车基础数据。</param>
        /// <param name="models">日记数据集合。</param>
        public int CarAddDiary(Car car, List<Diary> models)
        {
            // The batch form sends the car and the whole list in one call. The return is Access's
            // count for that call.
            return Access.CarAddDiary(car, models);
        }


        /// <summary>新增小车告警。</summary>
        /// <param name="car">小车基础数据。</param>
        /// <param name="model">告警数据。</param>
        public int CarAddAlarm(Car car, Alarm model)
        {
            // Alarm records follow the same path as diaries: the car and the model go straight to
            // Access, with no lock taken here.
            return Access.CarAddAlarm(car, model);
        }

        /// <summary>批量新增小车告警。</summary>
        /// <param name="car">小车基础数据。</param>
        /// <param name="models">告警数据集合。</param>
        public int CarAddAlarm(Car car, List<Alarm> models)
        {
            // This is the batch form of CarAddAlarm. An empty list is forwarded as is.
            return Access.CarAddAlarm(car, models);
        }


        /// <summary>判断车辆是否有指定类型的指令动作。</summary>
        /// <param name="carId">车辆标识。</param>
        /// <param name="actionType">车辆动作类型。</param>
        /// <returns>车辆存在指定类型的指令动作时返回 true，否则返回 false。</returns>
        public bool CarInstantActionAny(string carId, string actionType)
        {
            // Only this string overload reaches Access. The model and DTO overloads below extract
            // CarId and ActionType and call this one, so a change here affects all three.
            return Access.CarInstantActionAny(carId, actionType);
        }

        /// <summary>判断车辆是否有指定类型的指令动作。</summary>
        /// <param name="model">车辆指令动作。</param>
        /// <returns>车辆存在指定类型的指令动作时返回 true，否则返回 false。</returns>
        public bool CarInstantActionAny(CarInstantAction model)
        {
            // Reading model.CarId throws NullReferenceException when model is null, because no
            // null check comes before it.
            return CarInstantActionAny(model.CarId, model.ActionType);
        }

        /// <summary>判断车辆是否有指定类型的指令动作。</summary>
        /// <param name="dto">车辆指令动作传输对象。</param>
        /// <returns>车辆存在指定类型的指令动作时返回 true，否则返回 false。</returns>
        public bool CarInstantActionAny(WELBEZO.Data.Dtos.Instant.CarInstantActionDto dto)
        {
            // This does the same field extraction as the model overload, for the DTO type, and has
            // the same behaviour when dto is null.
            return CarInstantActionAny(dto.CarId, dto.ActionType);
        }


        /// <summary>新增车辆指令动作记录。</summary>
        /// <param name="model">车辆指令动作。</param>
        internal int CarInstantActionAdd(CarInstantAction model)
        {
            // A single model goes to Access. The return is Access's affected-row count.
            return Access.CarInstantActionAdd(model);
        }

        /// <summary>批量新增车辆指令动作记录。</summary>
        /// <param name="models">车辆指令动作集合。</param>
        internal int CarInstantActionAdd(List<CarInstantAction> models)
        {
            // The batch form passes the list in one call rather than looping over the single
            // overload.
            return Access.CarInstantActionAdd(models);
        }

        /// <summary>新增车辆指令动作记录。</summary>
        /// <param name="dto">车辆指令动作传输对象。</param>
        internal int CarInstantActionAdd(WELBEZO.Data.Dtos.Instant.CarInstantActionDto dto)
        {
            // The DTO goes to Access directly rather than being converted to a model here, so any
            // mapping happens in Access.
            return Access.CarInstantActionAdd(dto);
        }

        /// <summary>批量新增车辆指令动作记录。</summary>
        /// <param name="dtos">车辆指令动作传输对象集合。</param>
        internal int CarInstantActionAdd(List<WELBEZO.Data.Dtos.Instant.CarInstantActionDto> dtos)
        {
            // The DTO list is forwarded whole. Its count is Access's total for the batch.
            return Access.CarInstantActionAdd(dtos);
        }

        /// <summary>新增车辆指令动作记录。</summary>
        /// <param name="carId">车辆标识。</param>
        /// <param name="actionType">车辆动作类型。</param>
        /// <param name="remark">备注说明。</param>
        /// <param name="blockingType">阻塞模式类型。</param>
        /// <param name="state">车辆动作状态。</param>
        internal int CarInstantActionAdd(string carId, string actionType, string remark = "", string blockingType = "NONE", string state = "Released")
        {
            // When only carId and actionType are given, blockingType "NONE" and state "Released"
            // are forwarded to Access as literal strings. Callers that need another state must
            // pass it explicitly.
            return Access.CarInstantActionAdd(carId, actionType, remark, blockingType, state);
        }


        /// <summary>编辑车辆指令动作记录。</summary>
        /// <param name="model">车辆指令动作。</param>
        internal int CarInstantActionUpdate(CarInstantAction model)
        {
            // An update of one model returns Access's count, which the caller can check to see
            // whether anything was written.
            return Access.CarInstantActionUpdate(model);
        }

        /// <summary>批量编辑车辆指令动作记录。</summary>
        /// <param name="models">车辆指令动作集合。</param>
        internal int CarInstantActionUpdate(List<CarInstantAction> models)
        {
            // The batch update passes the list in one call.
            return Access.CarInstantActionUpdate(models);
        }

        /// <summary>编辑车辆指令动作记录。</summary>
        /// <param name="dto">车辆指令动作传输对象。</param>
        internal int CarInstantActionUpdate(WELBEZO.Data.Dtos.Instant.CarInstantActionDto dto)
        {
            // The DTO update is handled by Access without conversion here.
            return Access.CarInstantActionUpdate(dto);
        }

        /// <summary>批量编辑车辆指令动作记录。</summary>
        /// <param name="dtos">车辆指令动作传输对象集合。</param>
        internal int CarInstantActionUpdate(List<WELBEZO.Data.Dtos.Instant.CarInstantActionDto> dtos)
        {
            // The DTO list is forwarded whole for the batch update.
            return Access.CarInstantActionUpdate(dtos);
        }


        /// <summary>新增或编辑车辆指令动作记录。</summary>
        /// <param name="model">车辆指令动作。</param>
        internal int CarInstantActionAddOrUpdate(CarInstantAction model)
        {
            // AddOrUpdate leaves the choice between insert and update to Access. Nothing here
            // checks for existence first.
            return Access.CarInstantActionAddOrUpdate(model);
        }

        /// <summary>批量新增或编辑车辆指令动作记录。</summary>
        /// <param name="models">车辆指令动作集合。</param>
        internal int CarInstantActionAddOrUpdate(List<CarInstantAction> models)
        {
            // The batch upsert goes through one Access call.
            return Access.CarInstantActionAddOrUpdate(models);
        }

        /// <summary>新增或编辑车辆指令动作记录。</summary>
        /// <param name="dto">车辆指令动作传输对象。</param>
        internal int CarInstantActionAddOrUpdate(WELBEZO.Data.Dtos.Instant.CarInstantActionDto dto)
        {
            // The DTO upsert is decided entirely by Access.
            return Access.CarInstantActionAddOrUpdate(dto);
        }

        /// <summary>批量新增或编辑车辆指令动作记录。</summary>
        /// <param name="dtos">车辆指令动作传输对象集合。</param>
        internal int CarInstantActionAddOrUpdate(List<WELBEZO.Data.Dtos.Instant.CarInstantActionDto> dtos)
        {
            // The batch DTO upsert is forwarded whole.
            return Access.CarInstantActionAddOrUpdate(dtos);
        }


        /// <summary>按车辆指令动作编码删除指令动作记录。</summary>
        /// <param name="keyValue">车辆指令动作编码。</param>
        internal int CarInstantActionDelete(string keyValue)
        {
            // Deletion is by action code. A code with no match is left to Access, and its count
            // reports the outcome.
            return Access.CarInstantActionDelete(keyValue);
        }

        /// <summary>按车辆指令动作编码集合批量删除指令动作记录。</summary>
        /// <param name="keyValues">车辆指令动作编码集合。</param>
        internal int CarInstantActionDelete(List<string> keyValues)
        {
            // The batch delete passes all codes in one call.
            return Access.CarInstantActionDelete(keyValues);
        }


        /// <summary>新增或编辑车辆指令参数记录。</summary>
        /// <param name="dto">车辆指令参数传输对象。</param>
        internal int CarInstantParameterAddOrUpdate(WELBEZO.Data.Dtos.Instant.CarInstantParameterDto dto)
        {
            // Instant parameters have only DTO-based upserts here. No model overload is provided.
            return Access.CarInstantParameterAddOrUpdate(dto);
        }

        /// <summary>批量新增或编辑车辆指令参数记录。</summary>
        /// <param name="dtos">车辆指令参数传输对象集合。</param>
        internal int CarInstantParameterAddOrUpdate(List<WELBEZO.Data.Dtos.Instant.CarInstantParameterDto> dtos)
        {
            // The batch parameter upsert is forwarded in one call.
            return Access.CarInstantParameterAddOrUpdate(dtos);
        }


        /// <summary>按车辆指令参数编码删除指令参数记录。</summary>
        /// <param name="keyValue">车辆指令参数编码。</param>
        internal int CarInstantParameterDelete(string keyValue)
        {
            // This deletes one parameter by code through Access.
            return Access.CarInstantParameterDelete(keyValue);
        }

        /// <summary>按车辆指令参数编码集合批量删除指令参数记录。</summary>
        /// <param name="keyValues">车辆指令参数编码集合。</param>
        internal int CarInstantParameterDelete(List<string> keyValues)
        {
            // This deletes parameters in one batch call.
            return Access.CarInstantParameterDelete(keyValues);
        }


        /// <summary>判断流程任务实例是否存在。</summary>
        /// <param name="model">流程任务实例。</param>
        /// <returns>流程任务实例存在时返回 true，否则返回 false。</returns>
        public bool TaskInstanceAny(TaskInstance model)
        {
            // The existence check for a model is answered by Access. No lock is taken here.
            return Access.TaskInstanceAny(model);
        }

        /// <summary>判断流程任务实例是否存在。</summary>
        /// <param name="dto">流程任务实例传输对象。</param>
        /// <returns>流程任务实例存在时返回 true，否则返回 false。</returns>
        public bool TaskInstanceAny(WELBEZO.Data.Dtos.Flow.TaskInstanceDto dto)
        {
            // The DTO form of the existence check goes directly to Access.
            return Access.TaskInstanceAny(dto);
        }


        /// <summary>新增流程任务实例记录。</summary>
        /// <param name="model">流程任务实例。</param>
        internal int TaskInstanceAdd(TaskInstance model)
        {
            // A plain insert of one model. Template-based child records are written only by the
            // overloads that take taskTemplateCode.
            return Access.TaskInstanceAdd(model);
        }

        /// <summary>批量新增流程任务实例记录。</summary>
        /// <param name="models">流程任务实例集合。</param>
        internal int TaskInstanceAdd(List<TaskInstance> models)
        {
            // The batch insert of models goes through one call.
            return Access.TaskInstanceAdd(models);
        }

        /// <summary>新增流程任务实例记录。</summary>
        /// <param name="dto">流程任务实例传输对象。</param>
        internal int TaskInstanceAdd(WELBEZO.Data.Dtos.Flow.TaskInstanceDto dto)
        {
            // The DTO insert is handled by Access.
            return Access.TaskInstanceAdd(dto);
        }

        /// <summary>批量新增流程任务实例记录。</summary>
        /// <param name="dtos">流程任务实例传输对象集合。</param>
        internal int TaskInstanceAdd(List<WELBEZO.Data.Dtos.Flow.TaskInstanceDto> dtos)
        {
            // The batch DTO insert is forwarded whole.
            return Access.TaskInstanceAdd(dtos);
        }

        /// <summary>按流程任务模板编码新增流程任务实例并写入流程任务进程、流程任务动作和流程任务参数。</summary>
        /// <param name="model">流程任务实例。</param>
        /// <param name="taskTemplateCode">流程任务模板编码。</param>
        /// <returns>实例及子项相关记录返回影响行数；模板缺失时返回 0。</returns>
        internal int TaskInstanceAdd(TaskInstance model, string taskTemplateCode)
        {
            // Nothing here throws for a missing template, so callers must treat a 0 return as that
            // case, as the doc comment above describes.
            return Access.TaskInstanceAdd(model, taskTemplateCode);
        }

        /// <summary>按流程任务模板编码新增流程任务实例并写入流程任务进程、流程任务动作和流程任务参数。</summary>
        /// <param name="dto">流程任务实例传输对象。</param>
        /// <param name="taskTemplateCode">流程任务模板编码。</param>
        /// <returns>实例及子项相关记录返回影响行数；模板缺失时返回 0。</returns>
        internal int TaskInstanceAdd(WELBEZO.Data.Dtos.Flow.TaskInstanceDto dto, string taskTemplateCode)
        {
            // This is the DTO form of the template insert, with the same rule that a 0 return
            // means no template.
            return Access.TaskInstanceAdd(dto, taskTemplateCode);
        }

        /// <summary>新增流程任务实例并写入流程任务进程、流程任务动作和流程任务参数。</summary>
        /// <param name="taskTemplateCode">流程任务模板编码。</param>
        /// <param name="code">流程任务实例编码。</param>
        /// <param name="state">任务实例状态。</param>
        /// <param name="carTypeId">承接车辆类型标识。</param>
        /// <param name="carId">承接车辆标识。</param>
        /// <param name="name">任务实例名称。</param>
        /// <param name="type">任务实例类型。</param>
        /// <param name="priority">任务实例优先级。</param>
        /// <param name="isBreak">任务实例是否允许中途拆卸。</param>
        /// <param name="isPreempt">任务实例是否允许抢占。</param>
        /// <param name="nodes">任务创建时固化的相关调度地图点位数据。</param>
        /// <param name="edges">任务创建时固化的相关调度地图线段数据。</param>
        internal int TaskInstanceAdd(string taskTemplateCode, string code, string state = "Released", string? carTypeId = null, string? carId = null, string? name = null, string type = "Normal", double? priority = null, bool? isBreak = null, bool? isPreempt = null, string[] nodes = null, string[] edges = null)
        {
            // All twelve arguments go to Access in order. Null nodes and edges, and null priority,
            // isBreak and isPreempt, are forwarded as null rather than being filled with defaults
            // here.
            return Access.TaskInstanceAdd(taskTemplateCode, code, state, carTypeId, carId, name, type, priority, isBreak, isPreempt, nodes, edges);
        }


        /// <summary>编辑流程任务实例记录。</summary>
        /// <param name="model">流程任务实例。</param>
        internal int TaskInstanceUpdate(TaskInstance model)
        {
            // The update of one task instance returns Access's count.
            return Access.TaskInstanceUpdate(model);
        }

        /// <summary>批量编辑流程任务实例记录。</summary>
        /// <param name="models">流程任务实例集合。</param>
        internal int TaskInstanceUpdate(List<TaskInstance> models)
        {
            // The batch model update is one call.
            return Access.TaskInstanceUpdate(models);
        }

        /// <summary>编辑流程任务实例记录。</summary>
        /// <param name="dto">流程任务实例传输对象。</param>
        internal int TaskInstanceUpdate(WELBEZO.Data.Dtos.Flow.TaskInstanceDto dto)
        {
            // The DTO update is forwarded without mapping here.
            return Access.TaskInstanceUpdate(dto);
        }

        /// <summary>批量编辑流程任务实例记录。</summary>
        /// <param name="dtos">流程任务实例传输对象集合。</param>
        internal int TaskInstanceUpdate(List<WELBEZO.Data.Dtos.Flow.TaskInstanceDto> dtos)
        {
            // The batch DTO update is forwarded whole.
            return Access.TaskInstanceUpdate(dtos);
        }


        /// <summary>新增或编辑流程任务实例记录。</summary>
        /// <param name="model">流程任务实例。</param>
        internal int TaskInstanceAddOrUpdate(TaskInstance model)
        {
            // Whether this inserts or updates is decided in Access.
            return Access.TaskInstanceAddOrUpdate(model);
        }

        /// <summary>批量新增或编辑流程任务实例记录。</summary>
        /// <param name="models">流程任务实例集合。</param>
        internal int TaskInstanceAddOrUpdate(List<TaskInstance> models)
        {
            // The batch upsert of models goes through one call.
            return Access.TaskInstanceAddOrUpdate(models);
        }

        /// <summary>新增或编辑流程任务实例记录。</summary>
        /// <param name="dto">流程任务实例传输对象。</param>
        internal int TaskInstanceAddOrUpdate(WELBEZO.Data.Dtos.Flow.TaskInstanceDto dto)
        {
            // The DTO upsert is decided in Access.
            return Access.TaskInstanceAddOrUpdate(dto);
        }

        /// <summary>批量新增或编辑流程任务实例记录。</summary>
        /// <param name="dtos">流程任务实例传输对象集合。</param>
        internal int TaskInstanceAddOrUpdate(List<WELBEZO.Data.Dtos.Flow.TaskInstanceDto> dtos)
        {
            // The batch DTO upsert is forwarded whole.
            return Access.TaskInstanceAddOrUpdate(dtos);
        }


        /// <summary>按流程任务实例编码删除流程任务实例记录。</summary>
        /// <param name="keyValue">流程任务实例编码。</param>
        internal int TaskInstanceDelete(string keyValue)
        {
            // Deletion is by instance code. Whether child process, action or parameter rows are
            // affected is determined by Access.
            return Access.TaskInstanceDelete(keyValue);
        }

        /// <summary>按流程任务实例编码集合批量删除流程任务实例记录。</summary>
        /// <param name="keyValues">流程任务实例编码集合。</param>
        internal int TaskInstanceDelete(List<string> keyValues)
        {
            // The batch delete by instance codes is one call.
            return Access.TaskInstanceDelete(keyValues);
        }


        /// <summary>新增或编辑流程任务进程记录。</summary>
        /// <param name="dto">流程任务进程传输对象。</param>
        internal int TaskInstanceProcessAddOrUpdate(WELBEZO.Data.Dtos.Flow.TaskInstanceProcessDto dto)
        {
            // Process records have only DTO-based upserts here.
            return Access.TaskInstanceProcessAddOrUpdate(dto);
        }

        /// <summary>批量新增或编辑流程任务进程记录。</summary>
        /// <param name="dtos">流程任务进程传输对象集合。</param>
        internal int TaskInstanceProcessAddOrUpdate(List<WELBEZO.Data.Dtos.Flow.TaskInstanceProcessDto> dtos)
        {
            // The batch process upsert is one call.
            return Access.TaskInstanceProcessAddOrUpdate(dtos);
        }


        /// <summary>按流程任务进程编码删除流程任务进程记录。</summary>
        /// <param name="keyValue">流程任务进程编码。</param>
        internal int TaskInstanceProcessDelete(string keyValue)
        {
            // This deletes one process by code through Access.
            return Access.TaskInstanceProcessDelete(keyValue);
        }

        /// <summary>按流程任务进程编码集合批量删除流程任务进程记录。</summary>
        /// <param name="keyValues">流程任务进程编码集合。</param>
        internal int TaskInstanceProcessDelete(List<string> keyValues)
        {
            // This deletes processes in one batch call.
            return Access.TaskInstanceProcessDelete(keyValues);
        }


        /// <summary>新增或编辑流程任务动作记录。</summary>
        /// <param name="dto">流程任务动作传输对象。</param>
        internal int TaskInstanceActionAddOrUpdate(WELBEZO.Data.Dtos.Flow.TaskInstanceActionDto dto)
        {
            // Task actions, like processes, are upserted only from DTOs.
            return Access.TaskInstanceActionAddOrUpdate(dto);
        }

        /// <summary>批量新增或编辑流程任务动作记录。</summary>
        /// <param name="dtos">流程任务动作传输对象集合。</param>
        internal int TaskInstanceActionAddOrUpdate(List<WELBEZO.Data.Dtos.Flow.TaskInstanceActionDto> dtos)
        {
            // The batch action upsert is one call.
            return Access.TaskInstanceActionAddOrUpdate(dtos);
        }


        /// <summary>按流程任务动作编码删除流程任务动作记录。</summary>
        /// <param name="keyValue">流程任务动作编码。</param>
        internal int TaskInstanceActionDelete(string keyValue)
        {
            // This deletes one task action by code.
            return Access.TaskInstanceActionDelete(keyValue);
        }

        /// <summary>按流程任务动作编码集合批量删除流程任务动作记录。</summary>
        /// <param name="keyValues">流程任务动作编码集合。</param>
        internal int TaskInstanceActionDelete(List<string> keyValues)
        {
            // This deletes task actions in one batch call.
            return Access.TaskInstanceActionDelete(keyValues);
        }


        /// <summary>新增或编辑流程任务参数记录。</summary>
        /// <param name="dto">流程任务参数传输对象。</param>
        internal int TaskInstanceParameterAddOrUpdate(WELBEZO.Data.Dtos.Flow.TaskInstanceParameterDto dto)
        {
            // Task parameters are upserted from DTOs through Access.
            return Access.TaskInstanceParameterAddOrUpdate(dto);
        }

        /// <summary>批量新增或编辑流程任务参数记录。</summary>
        /// <param name="dtos">流程任务参数传输对象集合。</param>
        internal int TaskInstanceParameterAddOrUpdate(List<WELBEZO.Data.Dtos.Flow.TaskInstanceParameterDto> dtos)
        {
            // The batch parameter upsert is one call.
            return Access.TaskInstanceParameterAddOrUpdate(dtos);
        }


        /// <summary>按流程任务参数编码删除流程任务参数记录。</summary>
        /// <param name="keyValue">流程任务参数编码。</param>
        internal int TaskInstanceParameterDelete(string keyValue)
        {
            // This deletes one task parameter by code.
            return Access.TaskInstanceParameterDelete(keyValue);
        }

        /// <summary>按流程任务参数编码集合批量删除流程任务参数记录。</summary>
        /// <param name="keyValues">流程任务参数编码集合。</param>
        internal int TaskInstanceParameterDelete(List<string> keyValues)
        {
            // This deletes task parameters in one batch call.
            return Access.TaskInstanceParameterDelete(keyValues);
        }


        /// <summary>按小车计划路径动态规划计算从起始点到终止点的路线。</summary>
        /// <param name="car">用于平台计划路径规划的小车。</param>
        /// <param name="startNode">路径起始点。</param>
        /// <param name="endNode">路径终止点。</param>
        /// <param name="result">返回的线段队列。</param>
        /// <returns>找到路径时返回 true，否则返回 false。</returns>
        public bool TryGetPlanRoute(Car car, Node startNode, Node endNode, out Queue<Edge> result)
        {
            // Every Plan method goes to RoutePlans, while the TryGetRoute family further down goes
            // to RouteService. The result is whatever RoutePlans writes to its out parameter,
            // including on a false return.
            return RoutePlans.TryGetPlanRoute(car, startNode, endNode, out result);
        }

        /// <summary>返回当前点小车计划路径队列下一条线段列表。</summary>
        /// <param name="car">用于平台计划路径规划的小车。</param>
        /// <param name="currNode">路径当前点。</param>
        /// <param name="result">返回的线段列表。</param>
        /// <returns>找到线段时返回 true，否则返回 false。</returns>
        public bool TryGetPlanNextEdges(Car car, Node currNode, out IReadOnlyList<Edge> result)
        {
            // The next-edges lookup returns a read-only list from RoutePlans, so callers cannot
            // change the plan through it.
            return RoutePlans.TryGetPlanNextEdges(car, currNode, out result);
        }

        /// <summary>返回当前线段小车计划路径队列下一条匹配线段。</summary>
        /// <param name="car">用于平台计划路径规划的小车。</param>
        /// <param name="nextEdge">路径下一条线段。</param>
        /// <param name="result">返回的线段。</param>
        /// <returns>找到线段时返回 true，否则返回 false。</returns>
        public bool TryGetPlanNextEdge(Car car, Edge nextEdge, out Edge result)
        {
            // The single next edge for a given edge is resolved by RoutePlans.
            return RoutePlans.TryGetPlanNextEdge(car, nextEdge, out result);
        }

        /// <summary>返回当前线段小车计划路径队列净下一个线段的区域标识匹配的点。</summary>
        /// <param name="car">用于平台计划路径规划的小车。</param>
        /// <param name="nextNode">路径下一个点。</param>
        /// <param name="result">返回的点。</param>
        /// <returns>找到区域匹配线段时返回 true，否则返回 false。</returns>
        public bool TryGetPlanNextNode(Car car, Node nextNode, out Node result)
        {
            // The area-matched next node is resolved by RoutePlans from the given node.
            return RoutePlans.TryGetPlanNextNode(car, nextNode, out result);
        }

        /// <summary>基于给定路径线段 请求路径包络并返回包络后的线段。</summary>
        /// <param name="car">用于平台计划路径规划的小车。</param>
        /// <param name="nextEdge">上一条路径线段。</param>
        /// <param name="result">返回的线段。</param>
        /// <returns>找到线段时返回 true，否则返回 false。</returns>
        public bool TryGetPlanNextEnvelope(Car car, Edge nextEdge, out Edge result)
        {
            // Envelope expansion of an edge is done by RoutePlans, and the returned edge comes
            // from it.
            return RoutePlans.TryGetPlanNextEnvelope(car, nextEdge, out result);
        }

        /// <summary>按小车计划路径动态规划计算从起始点到终止点避让预占路线。</summary>
        /// <param name="car">用于平台计划路径规划的小车。</param>
        /// <param name="startNode">路径起始点。</param>
        /// <param name="endNode">路径终止点。</param>
        /// <param name="result">返回的线段队列。</param>
        /// <returns>找到路径时返回 true，否则返回 false。</returns>
        public bool TryGetAvoidPlanRoute(Car car, Node startNode, Node endNode, out Queue<Edge> result)
        {
            // The avoid variants also go to RoutePlans and keep the same out-parameter contract as
            // TryGetPlanRoute.
            return RoutePlans.TryGetAvoidPlanRoute(car, startNode, endNode, out result);
        }

        /// <summary>返回当前点小车计划路径需要避让占用的下一条线段列表。</summary>
        /// <param name="car">用于平台计划路径规划的小车。</param>
        /// <param name="currNode">路径当前点。</param>
        /// <param name="result">返回的线段列表。</param>
        /// <returns>找到线段时返回 true，否则返回 false。</returns>
        public bool TryGetAvoidPlanNextEdges(Car car, Node currNode, out IReadOnlyList<Edge> result)
        {
            // This is the avoid counterpart of TryGetPlanNextEdges, with the same read-only list
            // result.
            return RoutePlans.TryGetAvoidPlanNextEdges(car, currNode, out result);
        }

        /// <summary>返回当前线段小车计划路径队列避让占用下一条匹配线段。</summary>
        /// <param name="car">用于平台计划路径规划的小车。</param>
        /// <param name="nextEdge">路径下一条线段。</param>
        /// <param name="result">返回的线段。</param>
        /// <returns>找到线段时返回 true，否则返回 false。</returns>
        public bool TryGetAvoidPlanNextEdge(Car car, Edge nextEdge, out Edge result)
        {
            // This is the avoid counterpart of TryGetPlanNextEdge.
            return RoutePlans.TryGetAvoidPlanNextEdge(car, nextEdge, out result);
        }

        /// <summary>返回当前线段小车计划路径队列避让占用净下一个线段的区域标识匹配的点。</summary>
        /// <param name="car">用于平台计划路径规划的小车。</param>
        /// <param name="nextNode">路径下一个点。</param>
        /// <param name="result">返回的点。</param>
        /// <returns>找到区域匹配线段时返回 true，否则返回 false。</returns>
        public bool TryGetAvoidPlanNextNode(Car car, Node nextNode, out Node result)
        {
            // This is the avoid counterpart of TryGetPlanNextNode.
            return RoutePlans.TryGetAvoidPlanNextNode(car, nextNode, out result);
        }

        /// <summary>基于给定路径线段 请求避让占用路径包络并返回包络后的线段。</summary>
        /// <param name="car">用于平台计划路径规划的小车。</param>
        /// <param name="nextEdge">上一条路径线段。</param>
        /// <param name="result">返回的线段。</param>
        /// <returns>找到线段时返回 true，否则返回 false。</returns>
        public bool TryGetAvoidPlanNextEnvelope(Car car, Edge nextEdge, out Edge result)
        {
            // This is the avoid counterpart of TryGetPlanNextEnvelope.
            return RoutePlans.TryGetAvoidPlanNextEnvelope(car, nextEdge, out result);
        }
        /// <summary>按小车状态动态规划计算从起始点到终止点的路线。</summary>
        /// <param name="car">用于规划的小车。</param>
        /// <param name="startNode">路线起始点。</param>
        /// <param name="endNode">路线终止点。</param>
        /// <param name="result">返回的线段队列。</param>
        /// <returns>找到路线时返回 true，否则返回 false。</returns>
        public bool TryGetRoute(Car car, Node startNode, Node endNode, out Queue<Edge> result)
        {
            // State-based routing lives in RouteService. These wrappers add no lock and no null
            // checks of their own.
            return RouteService.TryGetRoute(car, startNode, endNode, out result);
        }

        /// <summary>按小车状态动态规划计算从起始点到终止点且规避占用路径的路线。</summary>
        /// <param name="car">用于规划的小车。</param>
        /// <param name="startNode">路线起始点。</param>
        /// <param name="endNode">路线终止点。</param>
        /// <param name="result">返回的线段队列。</param>
        /// <returns>找到路线时返回 true，否则返回 false。</returns>
        public bool TryGetAvoidRoute(Car car, Node startNode, Node endNode, out Queue<Edge> result)
        {
            // The occupation-avoiding route is computed by RouteService with the same arguments as
            // TryGetRoute.
            return RouteService.TryGetAvoidRoute(car, startNode, endNode, out result);
        }

        /// <summary>按小车状态动态规划计算从起始点经过中间点到终止点的路线。</summary>
        /// <param name="car">用于规划的小车。</param>
        /// <param name="startNode">路线起始点。</param>
        /// <param name="middleNode">路线中间点。</param>
        /// <param name="endNode">路线终止点。</param>
        /// <param name="result">返回的线段队列。</param>
        /// <returns>找到路线时返回 true，否则返回 false。</returns>
        public bool TryGetRoute2(Car car, Node startNode, Node middleNode, Node endNode, out Queue<Edge> result)
        {
            // The middle node is forwarded as a required waypoint. Splitting the route into legs
            // is left to RouteService.
            return RouteService.TryGetRoute2(car, startNode, middleNode, endNode, out result);
        }

        /// <summary>按小车状态动态规划计算从起始点经过中间点到终止点且规避占用路径的路线。</summary>
        /// <param name="car">用于规划的小车。</param>
        /// <param name="startNode">路线起始点。</param>
        /// <param name="middleNode">路线中间点。</param>
        /// <param name="endNode">路线终止点。</param>
        /// <param name="result">返回的线段队列。</param>
        /// <returns>找到路线时返回 true，否则返回 false。</returns>
        public bool TryGetAvoidRoute2(Car car, Node startNode, Node middleNode, Node endNode, out Queue<Edge> result)
        {
            // This is the avoid form of TryGetRoute2.
            return RouteService.TryGetAvoidRoute2(car, startNode, middleNode, endNode, out result);
        }

        /// <summary>按小车状态动态规划计算从起始点到多个可选终止点的路线。</summary>
        /// <param name="car">用于规划的小车。</param>
        /// <param name="startNode">路线起始点。</param>
        /// <param name="endNodes">路线终止点集合。</param>
        /// <param name="result">返回的线段队列。</param>
        /// <returns>找到路线时返回 true，否则返回 false。</returns>
        public bool TryGetRoute3(Car car, Node startNode, Node[] endNodes, out Queue<Edge> result)
        {
            // The endNodes array is forwarded unchecked, so null or empty arrays are handled by
            // RouteService.
            return RouteService.TryGetRoute3(car, startNode, endNodes, out result);
        }

        /// <summary>按小车状态动态规划计算从起始点到多个可选终止点且规避占用路径的路线。</summary>
        /// <param name="car">用于规划的小车。</param>
        /// <param name="startNode">路线起始点。</param>
        /// <param name="endNodes">路线终止点集合。</param>
        /// <param name="result">返回的线段队列。</param>
        /// <returns>找到路线时返回 true，否则返回 false。</returns>
        public bool TryGetAvoidRoute3(Car car, Node startNode, Node[] endNodes, out Queue<Edge> result)
        {
            // This is the avoid form of TryGetRoute3.
            return RouteService.TryGetAvoidRoute3(car, startNode, endNodes, out result);
        }

        /// <summary>优选并占用符合条件的空闲小车。</summary>
        /// <param name="node">车辆目标允许所在的点。</param>
        /// <param name="evaluator">可选小车评分函数，返回 0 时拒绝候选小车，值越大越优先。</param>
        /// <param name="result">成功时返回已占用的小车。</param>
        /// <returns>成功占用符合条件的空闲小车时返回 true，否则返回 false。</returns>
        public bool TryGetCar(Node node, Func<Car, double> evaluator, out Car result)
        {
            // Selection and occupation both happen inside RouteService. This wrapper does not
            // check node or evaluator for null.
            return RouteService.TryGetCar(node, evaluator, out result);
        }

        /// <summary>优选并占用符合路线评估条件的待命点。</summary>
        /// <param name="car">用于规划路线的小车。</param>
        /// <param name="evaluator">可选路线评估函数，值越大越优先。</param>
        /// <param name="standbyResult">返回的待命点。</param>
        /// <param name="edgesResult">返回的最优路线。</param>
        /// <returns>成功占用待命点时返回 true，否则返回 false。</returns>
        public bool TryGetStandby(Car car, Func<Standby, double> evaluator, out Standby standbyResult, out Queue<Edge> edgesResult)
        {
            // Both out values come from RouteService, so the standby point and its route are
            // produced together in one call.
            return RouteService.TryGetStandby(car, evaluator, out standbyResult, out edgesResult);
        }

        /// <summary>优选并占用符合路线评估条件的充电点。</summary>
        /// <param name="car">用于规划路线的小车。</param>
        /// <param name="evaluator">可选路线评估函数，值越大越优先。</param>
        /// <param name="chargeResult">返回的充电点。</param>
        /// <param name="edgesResult">返回的最优路线。</param>
        /// <returns>成功占用充电点时返回 true，否则返回 false。</returns>
        public bool TryGetCharge(Car car, Func<Charge, double> evaluator, out Charge chargeResult, out Queue<Edge> edgesResult)
        {
            // The charge point and its route are returned together from one RouteService call.
            return RouteService.TryGetCharge(car, evaluator, out chargeResult, out edgesResult);
        }

        /// <summary>优选并占用符合路线评估条件的避让点。</summary>
        /// <param name="car">用于规划路线的小车。</param>
        /// <param name="evaluator">可选路线评估函数，值越大越优先。</param>
        /// <param name="avoidResult">返回的避让点。</param>
        /// <param name="edgesResult">返回的最优路线。</param>
        /// <returns>成功占用避让点时返回 true，否则返回 false。</returns>
        public bool TryGetAvoid(Car car, Func<Avoid, double> evaluator, out Avoid avoidResult, out Queue<Edge> edgesResult)
        {
            // The avoid point and its route are returned together from one RouteService call.
            return RouteService.TryGetAvoid(car, evaluator, out avoidResult, out edgesResult);
        }

        /// <summary>更新小车姿态。</summary>
        /// <param name="car">要更新的小车。</param>
        /// <param name="distance">行进距离。</param>
        /// <param name="result">返回的小车。</param>
        /// <returns>更新小车姿态成功时返回 true，否则返回 false。</returns>
        public bool TryUpdateCarPosture(Car car, double distance, out Car result)
        {
            // The distance is forwarded unchanged. Any range check on it is up to RouteService.
            return RouteService.TryUpdateCarPosture(car, distance, out result);
        }


        /// <summary>按优先级与算法设置尝试占用小车允许的空闲控制区。</summary>
        /// <param name="car">请求控制区域的小车。</param>
        /// <param name="zone">要尝试控制的区域。</param>
        /// <param name="result">返回的区域。</param>
        /// <returns>成功占用区域时返回 true，否则返回 false。</returns>
        public bool TryEnterControlZone(Car car, Zone zone, out Zone result)
        {
            // Zone and node control go to OccupyControl, but edge control below goes through
            // TryEnterEdge to OccupyService.
            return OccupyControl.TryEnterControlZone(car, zone, out result);
        }

        /// <summary>按优先级与算法设置尝试占用小车允许的空闲控制点。</summary>
        /// <param name="car">请求控制点的小车。</param>
        /// <param name="node">要尝试控制的点。</param>
        /// <param name="result">返回的点。</param>
        /// <returns>成功占用点时返回 true，否则返回 false。</returns>
        public bool TryEnterControlNode(Car car, Node node, out Node result)
        {
            // Node control is requested from OccupyControl.
            return OccupyControl.TryEnterControlNode(car, node, out result);
        }

        /// <summary>尝试离开小车占用的控制点。</summary>
        /// <param name="car">离开控制点的小车。</param>
        /// <param name="node">要尝试退出的点。</param>
        /// <param name="result">返回的点。</param>
        /// <returns>成功释放点时返回 true，否则返回 false。</returns>
        public bool TryLeaveControlNode(Car car, Node node, out Node result)
        {
            // Leaving a control node is handled by OccupyControl, which also supplies the result.
            return OccupyControl.TryLeaveControlNode(car, node, out result);
        }


        /// <summary>按优先级与算法设置尝试占用小车允许的空闲控制线段。</summary>
        /// <param name="car">请求控制线段的小车。</param>
        /// <param name="edge">要尝试控制的线段。</param>
        /// <param name="result">返回的线段。</param>
        /// <returns>成功占用线段时返回 true，否则返回 false。</returns>
        public bool TryEnterControlEdge(Car car, Edge edge, out Edge result)
        {
            // Control edges reuse the plain edge path. For the same car and edge,
            // TryEnterControlEdge and TryEnterEdge give the same result, and a change to
            // TryEnterEdge changes both.
            return TryEnterEdge(car, edge, out result);
        }

        /// <summary>尝试离开小车占用的控制线段。</summary>
        /// <param name="car">离开控制线段的小车。</param>
        /// <param name="edge">要尝试退出的线段。</param>
        /// <param name="result">返回的线段。</param>
        /// <returns>成功释放线段时返回 true，否则返回 false。</returns>
        public bool TryLeaveControlEdge(Car car, Edge edge, out Edge result)
        {
            // Leaving a control edge likewise reuses TryLeaveEdge.
            return TryLeaveEdge(car, edge, out result);
        }


        /// <summary>尝试占用小车允许驶入的调度地图点位。</summary>
        /// <param name="car">请求占用点位的小车。</param>
        /// <param name="node">要尝试控制的点位。</param>
        /// <param name="result">返回的点位。</param>
        /// <param name="zonesResult">成功时返回被小车覆盖的调度地图区域。</param>
        /// <returns>成功占用点位时返回 true，否则返回 false。</returns>
        public bool TryEnterNode(Car car, Node node, out Node result, out List<Zone> zonesResult)
        {
            // Both the node and the covered zones are produced by OccupyService in a single call.
            return OccupyService.TryEnterNode(car, node, out result, out zonesResult);
        }

        /// <summary>尝试释放小车占用的调度地图点位。</summary>
        /// <param name="car">释放点位的小车。</param>
        /// <param name="node">要尝试退出的点位。</param>
        /// <param name="result">返回的点位。</param>
        /// <param name="zonesResult">成功时返回被小车覆盖的调度地图区域。</param>
        /// <returns>成功释放点位时返回 true，否则返回 false。</returns>
        public bool TryLeaveNode(Car car, Node node, out Node result, out List<Zone> zonesResult)
        {
            // Release of the node and the covered zones is reported by OccupyService.
            return OccupyService.TryLeaveNode(car, node, out result, out zonesResult);
        }

        /// <summary>尝试占用小车允许驶入的调度地图线段。</summary>
        /// <param name="car">请求占用线段的小车。</param>
        /// <param name="edge">要尝试控制的线段。</param>
        /// <param name="result">返回的线段。</param>
        /// <returns>成功占用线段时返回 true，否则返回 false。</returns>
        public bool TryEnterEdge(Car car, Edge edge, out Edge result)
        {
            // TryEnterControlEdge also ends here, so this is the single route into OccupyService
            // for entering edges.
            return OccupyService.TryEnterEdge(car, edge, out result);
        }

        /// <summary>尝试占用小车允许驶入的调度地图线段并返回两端点。</summary>
        /// <param name="car">请求占用线段的小车。</param>
        /// <param name="edge">要尝试控制的线段。</param>
        /// <param name="result">返回的线段。</param>
        /// <param name="startNodeResult">返回的线段起点安全切换点。</param>
        /// <param name="endNodeResult">返回的线段终点安全切换点。</param>
        /// <returns>成功占用线段时返回 true，否则返回 false。</returns>
        public bool TryEnterEdge2(Car car, Edge edge, out Edge result, out Node startNodeResult, out Node endNodeResult)
        {
            // The two-node form returns the edge's switch points together with the edge, all from
            // one OccupyService call.
            return OccupyService.TryEnterEdge2(car, edge, out result, out startNodeResult, out endNodeResult);
        }

        /// <summary>尝试释放小车占用的调度地图线段。</summary>
        /// <param name="car">释放线段的小车。</param>
        /// <param name="edge">要尝试退出的线段。</param>
        /// <param name="result">返回的线段。</param>
        /// <returns>成功释放线段时返回 true，否则返回 false。</returns>
        public bool TryLeaveEdge(Car car, Edge edge, out Edge result)
        {
            // TryLeaveControlEdge also ends here.
            return OccupyService.TryLeaveEdge(car, edge, out result);
        }



        /// <summary>尝试释放小车占用的调度地图线段并返回两端点。</summary>
        /// <param name="car">释放线段的小车。</param>
        /// <param name="edge">要尝试退出的线段。</param>
        /// <param name="result">返回的线段。</param>
        /// <param name="startNodeResult">返回的线段起点安全切换点。</param>
        /// <param name="endNodeResult">返回的线段终点安全切换点。</param>
        /// <returns>成功释放线段时返回 true，否则返回 false。</returns>
        public bool TryLeaveEdge2(Car car, Edge edge, out Edge result, out Node startNodeResult, out Node endNodeResult)
        {
            // The two-node release returns both switch points from OccupyService.
            return OccupyService.TryLeaveEdge2(car, edge, out result, out startNodeResult, out endNodeResult);
        }


        /// <summary>读取调度地图点位占用快照。</summary>
        /// <param name="key">点位主键、点位编码或点位完全限定名称。</param>
        /// <returns>点位不存在时返回 null，否则返回当前占用快照。</returns>
        public ResourceOccupySnapshot? GetNodeOccupySnapshot(string key)
        {
            // The lookup and every field read happen in one ReadLock callback, so the snapshot is
            // built in a single locked pass rather than in separate reads.
            return ReadLock(() =>
            {
                var node = FindNodeByKey(key);
                // An unknown key yields null rather than an exception, so callers must check for
                // null before using the snapshot.
                if (node is null) return null;
                // The car id comes from OccupyCarId and the car code from the OccupyCar object, so
                // the code is null whenever OccupyCar is null.
                return new ResourceOccupySnapshot(
                    node.Id,
                    node.Code,
                    node.IsOccupy,
                    node.OccupyCarId,
                    node.OccupyCar?.Code,
                    node.CarEnterTime,
                    node.CarLeaveTime);
            });
        }

        /// <summary>读取调度地图线段占用快照。</summary>
        /// <param name="key">线段主键、线段编码或线段完全限定名称。</param>
        /// <returns>线段不存在时返回 null，否则返回当前占用快照。</returns>
        public ResourceOccupySnapshot? GetEdgeOccupySnapshot(string key)
        {
            // Edges use the same single-callback pattern as nodes.
            return ReadLock(() =>
            {
                var edge = FindEdgeByKey(key);
                // Unknown edge keys also yield null.
                if (edge is null) return null;
                // The fields are copied the same way as for nodes, with the same null car code
                // when OccupyCar is null.
                return new ResourceOccupySnapshot(
                    edge.Id,
                    edge.Code,
                    edge.IsOccupy,
                    edge.OccupyCarId,
                    edge.OccupyCar?.Code,
                    edge.CarEnterTime,
                    edge.CarLeaveTime);
            });
        }

        /// <summary>判断任一节点占用状态字段是否为真。</summary>
        /// <param name="nodeCodes">要检测的点位编码集合。</param>
        /// <returns>任一点位占用状态字段为 true 时返回 true，否则返回 false。</returns>
        public bool AnyOccupyNode(string[] nodeCodes)
        {
            // The null check runs before ReadLock, so a null array throws ArgumentNullException
            // without taking the lock.
            ArgumentNullException.ThrowIfNull(nodeCodes);
            return ReadLock(() =>
            {
                // Blank codes and codes missing from NodeByCode are skipped, and Any stops at the
                // first occupied node. For example, with ["N1", " ", "N9"], where only N9 exists
                // and is occupied, the result is true. An empty array gives false. Only the
                // IsOccupy flag is read; car positions are not.
                return nodeCodes.Any(code =>
                    !string.IsNullOrWhiteSpace(code) &&
                    DataService.NodeByCode.TryGetValue(code, out var node) &&
                    node.IsOccupy);
            });
        }

        /// <summary>判断任一线段占用状态字段是否为真。</summary>
        /// <param name="edgeCodes">要检测的线段编码集合。</param>
        /// <returns>任一线段占用状态字段为 true 时返回 true，否则返回 false。</returns>
        public bool AnyOccupyEdge(string[] edgeCodes)
        {
            // Edge codes get the same pre-lock null check.
            ArgumentNullException.ThrowIfNull(edgeCodes);
            return ReadLock(() =>
            {
                // The same skip and short-circuit rules as AnyOccupyNode apply, using EdgeByCode
                // and each edge's IsOccupy flag.
                return edgeCodes.Any(code =>
                    !string.IsNullOrWhiteSpace(code) &&
                    DataService.EdgeByCode.TryGetValue(code, out var edge) &&
                    edge.IsOccupy);
            });
        }

        /// <summary>判断任一点位是否存在小车。</summary>
        /// <param name="nodeCodes">要检测的点位编码集合。</param>
        /// <returns>任一点位存在小车时返回 true，否则返回 false。</returns>
        public bool AnyOccupyNodeWithCar(string[] nodeCodes)
        {
            // Unlike AnyOccupyNode, this ignores the IsOccupy flag and looks for enabled cars
            // whose current or next node is in the list.
            return AnyCarAtNodes(nodeCodes);
        }

        /// <summary>判断任一点位是否存在小车编码匹配的小车。</summary>
        /// <param name="nodeCodes">要检测的点位编码集合。</param>
        /// <param name="carCode">要匹配的小车编码。</param>
        /// <returns>任一点位存在小车编码匹配的小车时返回 true，否则返回 false。</returns>
        public bool AnyOccupyNodeWithCarCode(string[] nodeCodes, string carCode)
        {
            // The comparison uses string ==, which is ordinal and case-sensitive. A null carCode
            // matches only cars whose Code is null.
            return AnyCarAtNodes(nodeCodes, car => car.Code == carCode);
        }

        /// <summary>判断任一点位是否存在小车状态匹配的小车。</summary>
        /// <param name="nodeCodes">要检测的点位编码集合。</param>
        /// <param name="carState">要匹配的小车状态。</param>
        /// <returns>任一点位存在小车状态匹配的小车时返回 true，否则返回 false。</returns>
        public bool AnyOccupyNodeWithCarState(string[] nodeCodes, string carState)
        {
            // MatchCarState decides what counts as a state match for every state-based check in
            // this group.
            return AnyCarAtNodes(nodeCodes, car => MatchCarState(car, carState));
        }

        /// <summary>判断任一点位是否存在小车编码或小车状态匹配的小车。</summary>
        /// <param name="nodeCodes">要检测的点位编码集合。</param>
        /// <param name="carCode">要匹配的小车编码。</param>
        /// <param name="carState">要匹配的小车状态。</param>
        /// <returns>任一点位存在小车编码或小车状态匹配的小车时返回 true，否则返回 false。</returns>
        public bool AnyOccupyNodeWithCarCodeOrCarState(string[] nodeCodes, string carCode, string carState)
        {
            // A car matches when either test passes, so a car with the given code matches whatever
            // its state.
            return AnyCarAtNodes(nodeCodes, car => car.Code == carCode || MatchCarState(car, carState));
        }

        /// <summary>判断任一点位是否存在小车编码不匹配的小车。</summary>
        /// <param name="nodeCodes">要检测的点位编码集合。</param>
        /// <param name="carCode">要排除的小车编码。</param>
        /// <returns>任一点位存在小车编码不匹配的小车时返回 true，否则返回 false。</returns>
        public bool AnyOccupyNodeWithoutCarCode(string[] nodeCodes, string carCode)
        {
            // This is true as soon as any other car is on or heading to a listed node. For
            // example, with nodes ["A"] and only car "C1" at A, carCode "C1" gives false and
            // carCode "C2" gives true.
            return AnyCarAtNodes(nodeCodes, car => car.Code != carCode);
        }

        /// <summary>判断任一点位是否存在小车状态不匹配的小车。</summary>
        /// <param name="nodeCodes">要检测的点位编码集合。</param>
        /// <param name="carState">要排除的小车状态。</param>
        /// <returns>任一点位存在小车状态不匹配的小车时返回 true，否则返回 false。</returns>
        public bool AnyOccupyNodeWithoutCarState(string[] nodeCodes, string carState)
        {
            // A car is counted only when MatchCarState is false for it.
            return AnyCarAtNodes(nodeCodes, car => !MatchCarState(car, carState));
        }

        /// <summary>判断任一点位是否存在小车编码和小车状态均不匹配的小车。</summary>
        /// <param name="nodeCodes">要检测的点位编码集合。</param>
        /// <param name="carCode">要排除的小车编码。</param>
        /// <param name="carState">要排除的小车状态。</param>
        /// <returns>任一点位存在小车编码和小车状态均不匹配的小车时返回 true，否则返回 false。</returns>
        public bool AnyOccupyNodeWithoutCarCodeAndCarState(string[] nodeCodes, string carCode, string carState)
        {
            // Both exclusions must hold, so a car is ignored if it has the given code or the given
            // state.
            return AnyCarAtNodes(nodeCodes, car => car.Code != carCode && !MatchCarState(car, carState));
        }

        /// <summary>判断所有点位均不存在小车。</summary>
        /// <param name="nodeCodes">要检测的点位编码集合。</param>
        /// <returns>所有点位均不存在小车时返回 true，否则返回 false。</returns>
        public bool AllNotOccupyNodeWithCar(string[] nodeCodes)
        {
            // Each All* check is the negation of its Any* counterpart. When the code set built
            // from nodeCodes is empty, the Any check returns false and this returns true. A null
            // array still throws from AnyCarAtNodes.
            return !AnyOccupyNodeWithCar(nodeCodes);
        }

        /// <summary>判断所有点位均不存在小车编码匹配的小车。</summary>
        /// <param name="nodeCodes">要检测的点位编码集合。</param>
        /// <param name="carCode">要匹配的小车编码。</param>
        /// <returns>所有点位均不存在小车编码匹配的小车时返回 true，否则返回 false。</returns>
        public bool AllNotOccupyNodeWithCarCode(string[] nodeCodes, string carCode)
        {
            // This is true when no car with carCode is on or heading to any listed node.
            return !AnyOccupyNodeWithCarCode(nodeCodes, carCode);
        }

        /// <summary>判断所有点位均不存在小车状态匹配的小车。</summary>
        /// <param name="nodeCodes">要检测的点位编码集合。</param>
        /// <param name="carState">要匹配的小车状态。</param>
        /// <returns>所有点位均不存在小车状态匹配的小车时返回 true，否则返回 false。</returns>
        public bool AllNotOccupyNodeWithCarState(string[] nodeCodes, string carState)
        {
            // This is true when no car at the nodes matches carState under MatchCarState.
            return !AnyOccupyNodeWithCarState(nodeCodes, carState);
        }

        /// <summary>判断所有点位均不存在小车编码或小车状态匹配的小车。</summary>
        /// <param name="nodeCodes">要检测的点位编码集合。</param>
        /// <param name="carCode">要匹配的小车编码。</param>
        /// <param name="carState">要匹配的小车状态。</param>
        /// <returns>所有点位均不存在小车编码或小车状态匹配的小车时返回 true，否则返回 false。</returns>
        public bool AllNotOccupyNodeWithCarCodeOrCarState(string[] nodeCodes, string carCode, string carState)
        {
            // This is true only when no car at the nodes has the code and none has the state.
            return !AnyOccupyNodeWithCarCodeOrCarState(nodeCodes, carCode, carState);
        }

        /// <summary>判断所有点位均不存在小车编码不匹配的小车。</summary>
        /// <param name="nodeCodes">要检测的点位编码集合。</param>
        /// <param name="carCode">要排除的小车编码。</param>
        /// <returns>所有点位均不存在小车编码不匹配的小车时返回 true，否则返回 false。</returns>
        public bool AllNotOccupyNodeWithoutCarCode(string[] nodeCodes, string carCode)
        {
            // This is true when every car at the nodes carries carCode, or when there is no car
            // there, meaning the nodes hold no other car.
            return !AnyOccupyNodeWithoutCarCode(nodeCodes, carCode);
        }

        /// <summary>判断所有点位均不存在小车状态不匹配的小车。</summary>
        /// <param name="nodeCodes">要检测的点位编码集合。</param>
        /// <param name="carState">要排除的小车状态。</param>
        /// <returns>所有点位均不存在小车状态不匹配的小车时返回 true，否则返回 false。</returns>
        public bool AllNotOccupyNodeWithoutCarState(string[] nodeCodes, string carState)
        {
            // This is true when every car at the nodes matches carState, or when there is none.
            return !AnyOccupyNodeWithoutCarState(nodeCodes, carState);
        }

        /// <summary>判断所有点位均不存在小车编码和小车状态均不匹配的小车。</summary>
        /// <param name="nodeCodes">要检测的点位编码集合。</param>
        /// <param name="carCode">要排除的小车编码。</param>
        /// <param name="carState">要排除的小车状态。</param>
        /// <returns>所有点位均不存在小车编码和小车状态均不匹配的小车时返回 true，否则返回 false。</returns>
        public bool AllNotOccupyNodeWithoutCarCodeAndCarState(string[] nodeCodes, string carCode, string carState)
        {
            // This is true when every car at the nodes either has carCode or matches carState.
            return !AnyOccupyNodeWithoutCarCodeAndCarState(nodeCodes, carCode, carState);
        }



        /// <summary>判断任一节点是否存在指定条件的小车。</summary>
        /// <param name="nodeCodes">要检测的点位编码集合。</param>
        /// <param name="predicate">可选小车条件；未传入时表示有小车即可匹配。</param>
        /// <returns>任一点位存在条件满足的小车时返回 true，否则返回 false。</returns>
        public bool AnyCarAtNodes(string[] nodeCodes, Func<Car, bool>? predicate = null)
        {
            // The null check runs before the set is built or the lock is taken.
            ArgumentNullException.ThrowIfNull(nodeCodes);
            // The set is built once before the lock, so each car's test is a set lookup rather
            // than a scan of the array.
            var nodeCodeSet = CreateNodeCodeSet(nodeCodes);
            // An empty set returns false without entering ReadLock, and the All* wrappers then
            // return true.
            if (nodeCodeSet.Count == 0) return false;

            return ReadLock(() =>
            {
                // EnabledCars is read once inside the lock and indexed by position, so only cars
                // in that list are tested.
                var cars = Snapshot.EnabledCars;
                for (var i = 0; i < cars.Count; i++)
                {
                    var car = cars[i];
                    // A car is considered when either its current node or its next node matches
                    // the set, so a car heading into a listed node counts the same as one standing
                    // on it.
                    if (!IsNodeCodeMatch(car.CurrNode, nodeCodeSet) && !IsNodeCodeMatch(car.NextNode, nodeCodeSet)) continue;
                    // With no predicate, any placed car matches. Otherwise a car that fails the
                    // predicate is skipped and the scan continues. For example, with car1 at A
                    // failing and car2 heading to A passing, the result is true at car2.
                    if (predicate is null || predicate(car)) return true;
                }
                // This is reached only after every enabled car was either off the listed nodes or
                // rejected by the predicate.
                return false;
            });
        }


        /// <summary>查找并返回指定小车可用且可占用的候选流程任务实例。</summary>
        /// <param name="car">用于筛选流程任务实例的承接小车。</param>
        /// <param name="evaluator">可选流程任务实例评分函数，返回 0 或负数时拒绝候选，值越大越优先。</param>
        /// <param name="result">成功时返回流程任务实例。</param>
        /// <returns>成功找到可用流程任务实例时返回 true，否则返回 false。</returns>
        public bool TryGetStandbyTaskInstance(Car car, Func<Standby, double> evaluator, out TaskInstance result)
        {
            // Selection is done by FlowTasks. The evaluator has the same Standby type as in
            // TryGetStandby, so one scoring function can serve both.
            return FlowTasks.TryGetStandbyTaskInstance(car, evaluator, out result);
        }

        /// <summary>查找并返回指定小车可用且可占用的候选任务充电指定流程任务实例。</summary>
        /// <param name="car">用于筛选流程任务实例的承接小车。</param>
        /// <param name="evaluator">可选流程任务实例评分函数，返回 0 或负数时拒绝候选，值越大越优先。</param>
        /// <param name="result">成功时返回流程任务实例。</param>
        /// <returns>成功找到可用流程任务实例时返回 true，否则返回 false。</returns>
        public bool TryGetChargeTaskInstance(Car car, Func<Charge, double> evaluator, out TaskInstance result)
        {
            // The Charge evaluator has the same type as in TryGetCharge, and the choice of task
            // instance is made in FlowTasks.
            return FlowTasks.TryGetChargeTaskInstance(car, evaluator, out result);
        }
    }
}
