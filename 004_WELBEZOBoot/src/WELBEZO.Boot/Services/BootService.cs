/*
 * BootService turns task-instance, process, action and parameter commands into asynchronous calls.
 * It also starts and stops car services, looks car services up by code or serial number, keeps a
 * dictionary-item lookup and raises lifecycle events for its child services. Each command method
 * hands the shared ExecuteDtoCommandAsync, ExecuteKeyCommandAsync, ExecuteCommandAsyncCore or
 * ExecuteBatchCommandAsyncCore helper four things: its own name, the payload, the synchronous
 * operation and a resolver that derives an actor key. Car-service lookups check the indexed active
 * services under _carServiceSyncRoot first, then fall back to the data snapshot and a cache of
 * inactive services.
 */
using Common.Frame.Dtos.Frame;
using Common.Service.Models;
using WELBEZO.Boot.Services.Archives;
using WELBEZO.Boot.Services.Cars;
using WELBEZO.Boot.Services.Data;
using WELBEZO.Boot.Services.Flows;
using WELBEZO.Boot.Services.Traffics;
using WELBEZO.Boot.Services.Updates;
using WELBEZO.Core.Services;
using WELBEZO.Core.Services.Data;
using WELBEZO.Data.Dtos.Flow;
using WELBEZO.Data.Models.Data;
using System.Runtime.CompilerServices;

namespace WELBEZO.Boot.Services
{
    public partial class BootService : CoreService, IBootService
    {

        #region 任务实例相关

        /// <summary>
        /// Passes the synchronous TaskInstanceAddOrUpdate and the per-item
        /// ResolveTaskInstanceActorKey to the shared DTO helper; the returned count is whatever
        /// that helper produces.
        /// </summary>
        public Task<int> TaskInstanceAddOrUpdateAsync(TaskInstanceDto dto, CancellationToken cancellationToken = default)
        {
            return ExecuteDtoCommandAsync(
                nameof(TaskInstanceAddOrUpdateAsync),
                dto,
                TaskInstanceAddOrUpdate,
                ResolveTaskInstanceActorKey,
                cancellationToken);
        }

        /// <summary>
        /// The list overload cannot use the per-item resolver directly, so GetActorKey derives one
        /// key for the whole list from the resolver it is given.
        /// </summary>
        public Task<int> TaskInstanceAddOrUpdateAsync(List<TaskInstanceDto> dtos, CancellationToken cancellationToken = default)
        {
            return ExecuteDtoCommandAsync(
                nameof(TaskInstanceAddOrUpdateAsync),
                dtos,
                TaskInstanceAddOrUpdate,
                items => GetActorKey(items, ResolveTaskInstanceActorKey),
                cancellationToken);
        }

        /// <summary>
        /// Delete by key: the same key value feeds both TaskInstanceDelete and
        /// ResolveTaskInstanceActorKey through ExecuteKeyCommandAsync.
        /// </summary>
        public Task<int> TaskInstanceDeleteAsync(string keyValue, CancellationToken cancellationToken = default)
        {
            return ExecuteKeyCommandAsync(
                nameof(TaskInstanceDeleteAsync),
                keyValue,
                TaskInstanceDelete,
                ResolveTaskInstanceActorKey,
                cancellationToken);
        }

        public Task<int> TaskInstanceDeleteAsync(List<string> keyValues, CancellationToken cancellationToken = default)
        {
            // ToList makes a new list, so the operation closure and the key resolution both work
            // on a copy that later changes to the caller's list cannot reach; a null argument
            // throws here, before any helper runs.
            keyValues = keyValues.ToList();
            // The batch helper gets the copied keys, a closure that deletes them all in one call,
            // and the per-key resolver, not a GetActorKey wrapper as the DTO list overloads use.
            return ExecuteBatchCommandAsyncCore(
                nameof(TaskInstanceDeleteAsync),
                keyValues,
                () => TaskInstanceDelete(keyValues),
                ResolveTaskInstanceActorKey,
                cancellationToken);
        }

        #endregion

        #region 任务实例过程相关

        /// <summary>
        /// Same pattern as the task-instance commands, with the process operation and
        /// ResolveTaskInstanceProcessActorKey.
        /// </summary>
        public Task<int> TaskInstanceProcessAddOrUpdateAsync(TaskInstanceProcessDto dto, CancellationToken cancellationToken = default)
        {
            return ExecuteDtoCommandAsync(
                nameof(TaskInstanceProcessAddOrUpdateAsync),
                dto,
                TaskInstanceProcessAddOrUpdate,
                ResolveTaskInstanceProcessActorKey,
                cancellationToken);
        }

        public Task<int> TaskInstanceProcessAddOrUpdateAsync(List<TaskInstanceProcessDto> dtos, CancellationToken cancellationToken = default)
        {
            // One actor key for the whole list, derived through GetActorKey, as in the
            // task-instance list overload.
            return ExecuteDtoCommandAsync(
                nameof(TaskInstanceProcessAddOrUpdateAsync),
                dtos,
                TaskInstanceProcessAddOrUpdate,
                items => GetActorKey(items, ResolveTaskInstanceProcessActorKey),
                cancellationToken);
        }

        public Task<int> SetTaskInstanceProcessStateAsync(string processId, string state, CancellationToken cancellationToken = default)
        {
            // No DTO or key helper fits a two-argument state change, so the operation and the key
            // resolution are both closures over processId, passed to ExecuteCommandAsyncCore.
            return ExecuteCommandAsyncCore(
                nameof(SetTaskInstanceProcessStateAsync),
                () => SetTaskInstanceProcessState(processId, state),
                () => ResolveTaskInstanceProcessActorKey(processId),
                cancellationToken);
        }

        public Task<int> TaskInstanceProcessDeleteAsync(string keyValue, CancellationToken cancellationToken = default)
        {
            return ExecuteKeyCommandAsync(
                nameof(TaskInstanceProcessDeleteAsync),
                keyValue,
                TaskInstanceProcessDelete,
                ResolveTaskInstanceProcessActorKey,
                cancellationToken);
        }

        public Task<int> TaskInstanceProcessDeleteAsync(List<string> keyValues, CancellationToken cancellationToken = default)
        {
            keyValues = keyValues.ToList();
            // Same copy-then-batch sequence as TaskInstanceDeleteAsync, applied to processes.
            return ExecuteBatchCommandAsyncCore(
                nameof(TaskInstanceProcessDeleteAsync),
                keyValues,
                () => TaskInstanceProcessDelete(keyValues),
                ResolveTaskInstanceProcessActorKey,
                cancellationToken);
        }

        #endregion

        #region 任务实例动作相关

        public Task<int> TaskInstanceActionAddOrUpdateAsync(TaskInstanceActionDto dto, CancellationToken cancellationToken = default)
        {
            // Action commands repeat the process pattern, with ResolveTaskInstanceActionActorKey
            // as the resolver.
            return ExecuteDtoCommandAsync(
                nameof(TaskInstanceActionAddOrUpdateAsync),
                dto,
                TaskInstanceActionAddOrUpdate,
                ResolveTaskInstanceActionActorKey,
                cancellationToken);
        }

        public Task<int> TaskInstanceActionAddOrUpdateAsync(List<TaskInstanceActionDto> dtos, CancellationToken cancellationToken = default)
        {
            return ExecuteDtoCommandAsync(
                nameof(TaskInstanceActionAddOrUpdateAsync),
                dtos,
                TaskInstanceActionAddOrUpdate,
                items => GetActorKey(items, ResolveTaskInstanceActionActorKey),
                cancellationToken);
        }

        public Task<int> SetTaskInstanceActionStateAsync(string actionId, string state, CancellationToken cancellationToken = default)
        {
            // The state change and its actor key are both closures over actionId, as for
            // processes.
            return ExecuteCommandAsyncCore(
                nameof(SetTaskInstanceActionStateAsync),
                () => SetTaskInstanceActionState(actionId, state),
                () => ResolveTaskInstanceActionActorKey(actionId),
                cancellationToken);
        }

        public Task<int> TaskInstanceActionDeleteAsync(string keyValue, CancellationToken cancellationToken = default)
        {
            return ExecuteKeyCommandAsync(
                nameof(TaskInstanceActionDeleteAsync),
                keyValue,
                TaskInstanceActionDelete,
                ResolveTaskInstanceActionActorKey,
                cancellationToken);
        }

        public Task<int> TaskInstanceActionDeleteAsync(List<string> keyValues, CancellationToken cancellationToken = default)
        {
            keyValues = keyValues.ToList();
            // The key list was copied just above, so the batch delete and key resolution see the
            // same set of action ids.
            return ExecuteBatchCommandAsyncCore(
                nameof(TaskInstanceActionDeleteAsync),
                keyValues,
                () => TaskInstanceActionDelete(keyValues),
                ResolveTaskInstanceActionActorKey,
                cancellationToken);
        }

        #endregion

        #region 任务实例参数相关

        public Task<int> SetTaskInstanceParameterValueAsync(string parameterId, string value, CancellationToken cancellationToken = default)
        {
            // Unlike the other parameter commands, the actor key here comes from
            // FindTaskInstanceParameterOwnerCarId rather than
            // ResolveTaskInstanceParameterActorKey.
            return ExecuteCommandAsyncCore(
                nameof(SetTaskInstanceParameterValueAsync),
                () => SetTaskInstanceParameterValue(parameterId, value),
                () => FindTaskInstanceParameterOwnerCarId(parameterId),
                cancellationToken);
        }

        public Task<int> TaskInstanceParameterAddOrUpdateAsync(TaskInstanceParameterDto dto, CancellationToken cancellationToken = default)
        {
            // Parameter add/update uses ResolveTaskInstanceParameterActorKey, per item or through
            // GetActorKey for lists.
            return ExecuteDtoCommandAsync(
                nameof(TaskInstanceParameterAddOrUpdateAsync),
                dto,
                TaskInstanceParameterAddOrUpdate,
                ResolveTaskInstanceParameterActorKey,
                cancellationToken);
        }

        public Task<int> TaskInstanceParameterAddOrUpdateAsync(List<TaskInstanceParameterDto> dtos, CancellationToken cancellationToken = default)
        {
            return ExecuteDtoCommandAsync(
                nameof(TaskInstanceParameterAddOrUpdateAsync),
                dtos,
                TaskInstanceParameterAddOrUpdate,
                items => GetActorKey(items, ResolveTaskInstanceParameterActorKey),
                cancellationToken);
        }

        public Task<int> TaskInstanceParameterDeleteAsync(string keyValue, CancellationToken cancellationToken = default)
        {
            return ExecuteKeyCommandAsync(
                nameof(TaskInstanceParameterDeleteAsync),
                keyValue,
                TaskInstanceParameterDelete,
                ResolveTaskInstanceParameterActorKey,
                cancellationToken);
        }

        public Task<int> TaskInstanceParameterDeleteAsync(List<string> keyValues, CancellationToken cancellationToken = default)
        {
            keyValues = keyValues.ToList();
            // The copied parameter ids go to one batch delete call.
            return ExecuteBatchCommandAsyncCore(
                nameof(TaskInstanceParameterDeleteAsync),
                keyValues,
                () => TaskInstanceParameterDelete(keyValues),
                ResolveTaskInstanceParameterActorKey,
                cancellationToken);
        }

        #endregion

        #region 车辆服务相关

        /// <summary>
        /// Waits for initialization before the serialized start; the single id is wrapped in a
        /// one-element collection so both overloads share StartCarServicesSerializedAsync.
        /// </summary>
        public async Task<int> CarServiceStartAsync(string carId, CancellationToken cancellationToken = default)
        {
            await WaitForInitializationAsync(cancellationToken).ConfigureAwait(false);
            return await StartCarServicesSerializedAsync([carId], cancellationToken).ConfigureAwait(false);
        }

        public async Task<int> CarServiceStartAsync(IReadOnlyList<string> carIds, CancellationToken cancellationToken = default)
        {
            await WaitForInitializationAsync(cancellationToken).ConfigureAwait(false);
            return await StartCarServicesSerializedAsync(carIds, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Forwards to the list overload, which awaits WaitForInitializationAsync again, so the
        /// wait runs twice on this path.
        /// </summary>
        public async Task<int> CarServiceStopAsync(string carId, CancellationToken cancellationToken = default)
        {
            await WaitForInitializationAsync(cancellationToken).ConfigureAwait(false);
            return await CarServiceStopAsync([carId], cancellationToken).ConfigureAwait(false);
        }

        public async Task<int> CarServiceStopAsync(IReadOnlyList<string> carIds, CancellationToken cancellationToken = default)
        {
            await WaitForInitializationAsync(cancellationToken).ConfigureAwait(false);
            // Response services are collected before the stop runs. Unknown ids, or services
            // without a response service, yield null and OfType drops them, so a list of three ids
            // with one unknown gives at most two entries.
            var responseServices = carIds.Select(FindCarService).Select(service => service?.ResponseService).OfType<CarResponseService>().ToList();
            var count = await StopCarServicesSerializedAsync(carIds, cancellationToken).ConfigureAwait(false);
            // 停止链路的车辆离线，同车辆超时；程序停止与重载换链不经此处 / these cars go offline, as on a vehicle timeout; the program's stop and a reload's relinking don't pass here
            foreach (var service in responseServices.Where(service => service.CarService.Car.IsOnline)) service.SetOffline(service.CarService.Car);
            // The count comes from the serialized stop alone; marking cars offline afterwards does
            // not change it.
            return count;
        }

        public CarService? FindCarServiceByCode(string carCode)
        {
            // Searches the code index, falling back to the snapshot's CarByCode.
            return FindConfiguredCarService(carCode, _carServiceByCode, byCode: true);
        }

        public CarService? FindCarServiceBySerialNumber(string serialNumber)
        {
            // Searches the serial-number index, falling back to the snapshot's CarBySerialNumber.
            return FindConfiguredCarService(serialNumber, _carServiceBySerialNumber, byCode: false);
        }

        /// <summary>
        /// Returns the active service for a key if one is indexed. Otherwise it finds the car in
        /// the current data snapshot and returns a cached inactive CarService for it, creating one
        /// on first request. byCode picks which snapshot dictionary matches the given active index.
        /// </summary>
        private CarService? FindConfiguredCarService(
            string? key,
            IReadOnlyDictionary<string, CarService> active,
            bool byCode)
        {
            // A null, empty or blank key returns null without taking any lock.
            if (string.IsNullOrWhiteSpace(key))
            {
                return null;
            }

            return ReadLock(() =>
            {
                // _carServiceSyncRoot guards only the active index; the snapshot and the inactive
                // cache below are read outside it, though still inside ReadLock.
                lock (_carServiceSyncRoot)
                {
                    if (active.TryGetValue(key, out CarService? service))
                    {
                        return service;
                    }
                }

                DataReadSnapshot snapshot = GetDataReadSnapshot();
                // The snapshot dictionary must match the active index passed in: code keys with
                // CarByCode, serial numbers with CarBySerialNumber.
                Car? car = (byCode ? snapshot.CarByCode : snapshot.CarBySerialNumber).GetValueOrDefault(key);
                if (car == null)
                {
                    return null;
                }

                if (_inactiveCarServices.TryGetValue(car, out CarService? inactive))
                {
                    return inactive;
                }

                // The third constructor argument is true only on this inactive path. GetValue
                // creates the service only when the car has none cached, so a second lookup of the
                // same car returns the first instance.
                return _inactiveCarServices.GetValue(car, item => new CarService(this, item, true));
            });
        }

        #endregion

        /// <summary>
        /// Write-only property. Each assignment builds a new pair of lookups from scratch and
        /// publishes it whole, replacing the previous set of items rather than merging with it.
        /// </summary>
        public IEnumerable<DictItemDto> DictItems
        {
            set
            {
                ArgumentNullException.ThrowIfNull(value);

                DictLookup lookup = new(
                    new Dictionary<(string DictCode, string Code), RuntimeDictItem>(),
                    new Dictionary<(string DictCode, int Value), RuntimeDictItem>());

                foreach (DictItemDto dictItem in value)
                {
                    // An item with a null Dict, or a blank dictionary code, cannot form a key, so
                    // it is skipped.
                    if (string.IsNullOrWhiteSpace(dictItem.Dict?.Code))
                    {
                        continue;
                    }

                    RuntimeDictItem runtimeDictItem = new(
                        dictItem.Dict.Code,
                        dictItem.Code,
                        dictItem.Value,
                        dictItem.Name,
                        dictItem.Param);
                    // Indexer assignment means a later duplicate wins. If dictionary "X" holds
                    // items with codes "a" and "b" that both have Value 1, ByCode keeps both, but
                    // ByValue keeps only "b".
                    lookup.ByCode[(runtimeDictItem.DictCode, runtimeDictItem.Code)] = runtimeDictItem;
                    lookup.ByValue[(runtimeDictItem.DictCode, runtimeDictItem.Value)] = runtimeDictItem;
                }

                // The lookup is filled completely before Volatile.Write publishes it, so readers
                // see either the old lookup or the finished new one, never a half-built one.
                Volatile.Write(ref _dictLookup, lookup);
            }
        }

        /// <summary>
        /// Returns null for a blank dictCode or code; otherwise one Volatile.Read of the published
        /// lookup serves the whole query.
        /// </summary>
        public RuntimeDictItem? FindDictItemByCode(string dictCode, string code)
        {
            if (string.IsNullOrWhiteSpace(dictCode) || string.IsNullOrWhiteSpace(code))
            {
                return null;
            }

            DictLookup lookup = Volatile.Read(in _dictLookup);
            return lookup.ByCode.GetValueOrDefault((dictCode, code));
        }

        /// <summary>
        /// Only dictCode is checked, since any int value, zero included, is a valid key.
        /// </summary>
        public RuntimeDictItem? FindDictItemByValue(string dictCode, int value)
        {
            if (string.IsNullOrWhiteSpace(dictCode))
            {
                return null;
            }

            DictLookup lookup = Volatile.Read(in _dictLookup);
            return lookup.ByValue.GetValueOrDefault((dictCode, value));
        }

        /// <summary>
        /// Moves the service's three index entries from the keys recorded last time to the car's
        /// current Id, Code and SerialNumber, then records those. It takes no lock itself. If a
        /// car's code changes from "C1" to "C2", the "C1" entry is replaced and "C2" points at the
        /// service.
        /// </summary>
        internal void IndexCarServiceNoLock(CarService service)
        {
            Car car = service.Car;
            // A car with no Id is not indexed at all, so it gets no code or serial-number entry
            // either.
            if (string.IsNullOrWhiteSpace(car.Id))
            {
                return;
            }

            // For a service not yet indexed, TryGetValue leaves previous at its default, so the
            // three previous keys are null.
            _carServiceKeys.TryGetValue(service, out (string Id, string Code, string SerialNumber) previous);
            ReplaceServiceLookupEntryNoLock(_carServiceById, service, previous.Id, car.Id);
            ReplaceServiceLookupEntryNoLock(_carServiceByCode, service, previous.Code, car.Code);
            ReplaceServiceLookupEntryNoLock(_carServiceBySerialNumber, service, previous.SerialNumber, car.SerialNumber);
            _carServiceKeys[service] = (car.Id, car.Code, car.SerialNumber);
        }

        /// <summary>
        /// Removes by the keys recorded at indexing time, not the car's current values. Entries are
        /// still found if the car's fields changed since then, and a service that was never indexed
        /// is ignored.
        /// </summary>
        internal void UnindexCarServiceNoLock(CarService service)
        {
            if (!_carServiceKeys.Remove(service, out (string Id, string Code, string SerialNumber) keys))
            {
                return;
            }

            RemoveServiceLookupEntryNoLock(_carServiceById, service, keys.Id);
            RemoveServiceLookupEntryNoLock(_carServiceByCode, service, keys.Code);
            RemoveServiceLookupEntryNoLock(_carServiceBySerialNumber, service, keys.SerialNumber);
        }

        /// <summary>
        /// Each On* method hands Raise the event's delegate, the service, the event name and a
        /// static invoker that calls the handler with that service; the static lambda captures no
        /// state.
        /// </summary>
        internal void OnBootServiceStarting(BootService bootService)
            => Raise(BootServiceStarting, bootService, nameof(BootServiceStarting), static (handler, value) => handler(value));
        internal void OnBootServiceStarted(BootService bootService)
            => Raise(BootServiceStarted, bootService, nameof(BootServiceStarted), static (handler, value) => handler(value));
        internal void OnBootServiceStopping(BootService bootService)
            => Raise(BootServiceStopping, bootService, nameof(BootServiceStopping), static (handler, value) => handler(value));
        internal void OnBootServiceStopped(BootService bootService)
            => Raise(BootServiceStopped, bootService, nameof(BootServiceStopped), static (handler, value) => handler(value));

        /// <summary>
        /// Archive service lifecycle events follow the same forwarding pattern: starting, started,
        /// elapsing, elapsed, stopping and stopped.
        /// </summary>
        internal void OnArchiveServiceStarting(ArchiveService archiveService)
            => Raise(ArchiveServiceStarting, archiveService, nameof(ArchiveServiceStarting), static (handler, value) => handler(value));
        internal void OnArchiveServiceStarted(ArchiveService archiveService)
            => Raise(ArchiveServiceStarted, archiveService, nameof(ArchiveServiceStarted), static (handler, value) => handler(value));
        internal void OnArchiveServiceElapsing(ArchiveService archiveService)
            => Raise(ArchiveServiceElapsing, archiveService, nameof(ArchiveServiceElapsing), static (handler, value) => handler(value));
        internal void OnArchiveServiceElapsed(ArchiveService archiveService)
            => Raise(ArchiveServiceElapsed, archiveService, nameof(ArchiveServiceElapsed), static (handler, value) => handler(value));
        internal void OnArchiveServiceStopping(ArchiveService archiveService)
            => Raise(ArchiveServiceStopping, archiveService, nameof(ArchiveServiceStopping), static (handler, value) => handler(value));
        internal void OnArchiveServiceStopped(ArchiveService archiveService)
            => Raise(ArchiveServiceStopped, archiveService, nameof(ArchiveServiceStopped), static (handler, value) => handler(value));

        /// <summary>
        /// Traffic service events, with the same six stages raised through Raise.
        /// </summary>
        internal void OnTrafficServiceStarting(TrafficService trafficService)
            => Raise(TrafficServiceStarting, trafficService, nameof(TrafficServiceStarting), static (handler, value) => handler(value));
        internal void OnTrafficServiceStarted(TrafficService trafficService)
            => Raise(TrafficServiceStarted, trafficService, nameof(TrafficServiceStarted), static (handler, value) => handler(value));
        internal void OnTrafficServiceElapsing(TrafficService trafficService)
            => Raise(TrafficServiceElapsing, trafficService, nameof(TrafficServiceElapsing), static (handler, value) => handler(value));
        internal void OnTrafficServiceElapsed(TrafficService trafficService)
            => Raise(TrafficServiceElapsed, trafficService, nameof(TrafficServiceElapsed), static (handler, value) => handler(value));
        internal void OnTrafficServiceStopping(TrafficService trafficService)
            => Raise(TrafficServiceStopping, trafficService, nameof(TrafficServiceStopping), static (handler, value) => handler(value));
        internal void OnTrafficServiceStopped(TrafficService trafficService)
            => Raise(TrafficServiceStopped, trafficService, nameof(TrafficServiceStopped), static (handler, value) => handler(value));

        /// <summary>
        /// Flow service events, with the same six stages raised through Raise.
        /// </summary>
        internal void OnFlowServiceStarting(FlowService flowService)
            => Raise(FlowServiceStarting, flowService, nameof(FlowServiceStarting), static (handler, value) => handler(value));
        internal void OnFlowServiceStarted(FlowService flowService)
            => Raise(FlowServiceStarted, flowService, nameof(FlowServiceStarted), static (handler, value) => handler(value));
        internal void OnFlowServiceElapsing(FlowService flowService)
            => Raise(FlowServiceElapsing, flowService, nameof(FlowServiceElapsing), static (handler, value) => handler(value));
        internal void OnFlowServiceElapsed(FlowService flowService)
            => Raise(FlowServiceElapsed, flowService, nameof(FlowServiceElapsed), static (handler, value) => handler(value));
        internal void OnFlowServiceStopping(FlowService flowService)
            => Raise(FlowServiceStopping, flowService, nameof(FlowServiceStopping), static (handler, value) => handler(value));
        internal void OnFlowServiceStopped(FlowService flowService)
            => Raise(FlowServiceStopped, flowService, nameof(FlowServiceStopped), static (handler, value) => handler(value));

        /// <summary>
        /// Update service starting event, forwarded the same way.
        /// </summary>
        internal void OnUpdateServiceStarting(UpdateService updateService)
            => Raise(UpdateServiceStarting, updateService, nameof(UpdateServiceStarting), static (handler, value) => handler(value));
    }
}
