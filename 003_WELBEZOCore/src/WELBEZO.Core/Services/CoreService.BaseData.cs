/*
 * Looks up base, flow and instant records by key or id, and edits runtime parameter values, always
 * behind the core read or write lock. Base-data lookups go through FindByKey, which tries the
 * snapshot's id dictionary before scanning its list by code. Task and instant records come from
 * DataService indexes, and its NoLock helpers are called inside ReadLock or WriteLock. Parameter
 * setters change the value in place and then mark the owning task or instant action as changed.
 * Owner lookups walk from a child record up to the task or action that carries CarId.
 */
using WELBEZO.Core.Services.Data;

namespace WELBEZO.Core.Services
{
    public partial class CoreService
    {
        /// <summary>
        /// Cars hand FindByKey three selectors, for id, code and serial number, instead of a list
        /// and a code getter.
        /// </summary>
        public WELBEZO.Data.Models.Data.Car? FindCarByKey(string key) => FindByKey(key,
            s => s.CarById,
            s => s.CarByCode,
            s => s.CarBySerialNumber);
        public WELBEZO.Data.Models.Base.Node? FindNodeByKey(string key) => FindByKey(key,
            s => s.NodeById,
            s => s.NodeByCode);
        public WELBEZO.Data.Models.Flow.TaskTemplate? FindTaskTemplateByKey(string key) => FindByKey(key,
            s => s.TaskTemplateById,
            s => s.TaskTemplateByCode);
        /// <summary>
        /// Maps, zones, standbys, charges and avoids fall back to scanning the snapshot list and
        /// comparing the Code getter with ordinal string equality, so a code lookup costs time
        /// linear in the list length.
        /// </summary>
        public WELBEZO.Data.Models.Base.Map? FindMapByKey(string key) => FindByKey(key,
            s => s.MapById,
            s => s.Maps,
            static m => m.Code);
        public WELBEZO.Data.Models.Base.Zone? FindZoneByKey(string key) => FindByKey(key,
            s => s.ZoneById,
            s => s.Zones,
            static z => z.Code);
        public WELBEZO.Data.Models.Data.Standby? FindStandbyByKey(string key) => FindByKey(key,
            s => s.StandbyById,
            s => s.Standbys,
            static s => s.Code);
        public WELBEZO.Data.Models.Data.Charge? FindChargeByKey(string key) => FindByKey(key,
            s => s.ChargeById,
            s => s.Charges,
            static c => c.Code);
        public WELBEZO.Data.Models.Data.Avoid? FindAvoidByKey(string key) => FindByKey(key,
            s => s.AvoidById,
            s => s.Avoids,
            static a => a.Code);
        public WELBEZO.Data.Models.Flow.TaskInstance? FindTaskInstanceByKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return null;
            // An id hit in the live DataService index wins; otherwise the snapshot's task list is
            // scanned for a matching Code, so a key that is one task's id and another's code
            // returns the id match.
            return ReadLock(() => DataService.TaskInstanceById.GetValueOrDefault(key)
                ?? Snapshot.TaskInstances.FirstOrDefault(t => t.Code == key));
        }
        /// <summary>
        /// Blank or whitespace ids return null without taking the lock, and only the id index is
        /// consulted, with no code fallback.
        /// </summary>
        public WELBEZO.Data.Models.Instant.CarInstantAction? FindCarInstantActionById(string id) =>
            string.IsNullOrWhiteSpace(id)
                ? null
                : ReadLock(() => DataService.CarInstantActionById.GetValueOrDefault(id));
        /// <summary>
        /// DataService and the id travel as a tuple state so the static lambda captures nothing;
        /// the parent-record out values are discarded and null is returned when the id is unknown.
        /// </summary>
        public WELBEZO.Data.Models.Instant.CarInstantParameter? FindCarInstantParameterById(string id) =>
            string.IsNullOrWhiteSpace(id)
                ? null
                : ReadLock((DataService, id),
                    static state => state.DataService.TryGetCarInstantParameterNoLock(state.id, out _, out var parameter)
                        ? parameter
                        : null);
        public WELBEZO.Data.Models.Flow.TaskInstanceProcess? FindTaskInstanceProcessById(string id) =>
            string.IsNullOrWhiteSpace(id)
                ? null
                : ReadLock((DataService, id),
                    static state => state.DataService.TryGetTaskInstanceProcessNoLock(state.id, out _, out var process)
                        ? process
                        : null);
        public WELBEZO.Data.Models.Flow.TaskInstanceAction? FindTaskInstanceActionById(string id) =>
            string.IsNullOrWhiteSpace(id)
                ? null
                : ReadLock((DataService, id),
                    static state => state.DataService.TryGetTaskInstanceActionNoLock(state.id, out _, out _, out var action)
                        ? action
                        : null);
        public WELBEZO.Data.Models.Flow.TaskInstanceParameter? FindTaskInstanceParameterById(string id) =>
            string.IsNullOrWhiteSpace(id)
                ? null
                : ReadLock((DataService, id),
                    static state => state.DataService.TryGetTaskInstanceParameterNoLock(state.id, out _, out _, out var parameter)
                        ? parameter
                        : null);
        /// <summary>
        /// These setters forward to Access and return its count, taking no lock here, unlike the
        /// parameter setters below, which check and write under WriteLock.
        /// </summary>
        protected int SetCarInstantActionState(string actionId, string state)
            => Access.SetCarInstantActionState(actionId, state);
        protected int SetTaskInstanceState(string taskId, string state)
            => Access.SetTaskInstanceState(taskId, state);
        protected int SetTaskInstancePriority(string taskId, double? priority)
            => Access.SetTaskInstancePriority(taskId, priority);
        protected int SetTaskInstanceBreak(string taskId, bool value)
            => Access.SetTaskInstanceBreak(taskId, value);
        protected int SetTaskInstancePreempt(string taskId, bool value)
            => Access.SetTaskInstancePreempt(taskId, value);
        protected int SetTaskInstanceProcessState(string processId, string state)
            => Access.SetTaskInstanceProcessState(processId, state);
        protected int SetTaskInstanceActionState(string actionId, string state)
            => Access.SetTaskInstanceActionState(actionId, state);
        /// <summary>
        /// Returns 1 only when the value actually changes and the owning task is still indexed; a
        /// blank id, an unknown or null parameter, or an unchanged value returns 0 and touches
        /// nothing. Example: setting "5" on a parameter already holding "5" returns 0, while
        /// changing null to "5" writes and marks the task.
        /// </summary>
        protected int SetTaskInstanceParameterValue(string parameterId, string? value)
        {
            return WriteLock(() =>
            {
                if (string.IsNullOrWhiteSpace(parameterId)
                    || !DataService.TryGetTaskInstanceParameterNoLock(parameterId, out var task, out _, out var parameter)
                    || parameter is null
                    || parameter.Value == value)
                {
                    return 0;
                }
                parameter.Value = value;
                // The mark call runs while this write lock is still held, and its false result
                // turns the return into 0 even though the value was already written.
                return MarkTaskInstanceRuntimeStateChanged(task.Id) ? 1 : 0;
            });
        }
        /// <summary>
        /// Same rule as the task version, but the owner is the parent instant action: 1 means the
        /// value changed and MarkCarInstantActionRuntimeStateChanged returned true for that action.
        /// </summary>
        protected int SetCarInstantParameterValue(string parameterId, string? value)
        {
            return WriteLock(() =>
            {
                if (string.IsNullOrWhiteSpace(parameterId)
                    || !DataService.TryGetCarInstantParameterNoLock(parameterId, out var action, out var parameter)
                    || parameter is null
                    || parameter.Value == value)
                {
                    return 0;
                }
                parameter.Value = value;
                return MarkCarInstantActionRuntimeStateChanged(action.Id) ? 1 : 0;
            });
        }
        /// <summary>
        /// 按主键索引查找；索引未命中时才回退到快照线性扫描。
        /// </summary>
        private T? FindByKey<T>(
            string key,
            Func<DataReadSnapshot, IReadOnlyDictionary<string, T>> byId,
            Func<DataReadSnapshot, IReadOnlyList<T>> items,
            Func<T, string> code) where T : class
        {
            if (string.IsNullOrWhiteSpace(key)) return null;
            return ReadLock(() =>
            {
                // Snapshot is read once so the id lookup and the fallback scan use the same
                // snapshot object. Example: key "Z2" that is not an id misses byId, then matches
                // the first item whose code getter returns "Z2"; no match gives null.
                var snapshot = Snapshot;
                return byId(snapshot).GetValueOrDefault(key)
                    ?? items(snapshot).FirstOrDefault(item => code(item) == key);
            });
        }

        /// <summary>返回即时动作及其参数实际归属的小车 Id。</summary>
        public string? FindCarInstantActionOwnerCarId(string actionId) =>
            string.IsNullOrWhiteSpace(actionId)
                ? null
                : ReadLock(() => DataService.CarInstantActionById.TryGetValue(actionId, out var action)
                    ? action.CarId
                    : null);

        /// <summary>返回即时参数实际归属的小车 Id；继续下钻到它所属的父即时动作。</summary>
        public string? FindCarInstantParameterOwnerCarId(string parameterId) =>
            string.IsNullOrWhiteSpace(parameterId)
                ? null
                : ReadLock(() => DataService.TryGetCarInstantParameterNoLock(parameterId, out var action, out _)
                    ? action?.CarId
                    : null);

        /// <summary>返回任务实例实际归属的小车 Id。</summary>
        public string? FindTaskInstanceOwnerCarId(string taskInstanceId) =>
            string.IsNullOrWhiteSpace(taskInstanceId)
                ? null
                : ReadLock(() => DataService.TaskInstanceById.TryGetValue(taskInstanceId, out var task)
                    ? task.CarId
                    : null);

        /// <summary>返回流程实例实际归属的小车 Id；通过父任务实例判断。</summary>
        public string? FindTaskInstanceProcessOwnerCarId(string processId) =>
            string.IsNullOrWhiteSpace(processId)
                ? null
                : ReadLock(() => DataService.TryGetTaskInstanceProcessNoLock(processId, out var task, out _)
                    ? task?.CarId
                    : null);

        /// <summary>返回沿 Action -> Process -> Task 归属链得到的小车 Id。</summary>
        public string? FindTaskInstanceActionOwnerCarId(string actionId) =>
            string.IsNullOrWhiteSpace(actionId)
                ? null
                : ReadLock(() => DataService.TryGetTaskInstanceActionNoLock(actionId, out var task, out _, out _)
                    ? task?.CarId
                    : null);

        /// <summary>返回参数实例实际归属的小车 Id；逐层追溯 Task -> Action。</summary>
        public string? FindTaskInstanceParameterOwnerCarId(string parameterId) =>
            string.IsNullOrWhiteSpace(parameterId)
                ? null
                : ReadLock(() => DataService.TryGetTaskInstanceParameterNoLock(parameterId, out var task, out _, out _)
                    ? task?.CarId
                    : null);

    }
}
