/*
 * Keeps resource occupancy and car-following traffic in step with car state, and builds health and
 * consistency snapshots of the shared data. The two occupancy methods compare a resource-id-to-car
 * lookup with a new state. They change resources only through caller-supplied delegates that test,
 * set, normalize or clear occupancy, so the same code serves any resource type. SetTrafficNoLock
 * finishes old traffic, links each enabled car to the car it follows, and then merges duplicate
 * active links. The snapshot methods read through CoreService.ReadLock. The consistency checks
 * compare every entity list with its id index and, in the deep variant, walk cross references.
 */
using Common.Service.Models;
using WELBEZO.Core.Extensions;
using WELBEZO.Core.Helpers;
using WELBEZO.Data.Models.Base;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Flow;
using WELBEZO.Data.Models.Instant;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;

namespace WELBEZO.Core.Services.Data
{
    /// <summary>
    /// 数据管理服务类
    /// </summary>
    internal sealed partial class DataService
    {
        /// <summary>
        /// Diffs the current resource-to-car lookup against the next one in two passes. The first
        /// pass clears entries whose car left. The second pass sets entries that are new or whose
        /// car changed. Example: current {A: car1}, next {A: car2}. Pass one clears A if it still
        /// shows car1, and pass two sets A to car2, so the result is true. An unchanged entry only
        /// has normalizeOccupy called, possibly in both passes, and never makes the result true.
        /// Ids missing from resourcesById are skipped.
        /// </summary>
        private static bool SyncOccupyStateNoLock<TResource>(
            IReadOnlyDictionary<string, Car> currentLookup,
            IReadOnlyDictionary<string, Car> nextLookup,
            IReadOnlyDictionary<string, TResource> resourcesById,
            Func<TResource, Car, bool> isMatched,
            Action<TResource, Car, DateTime> setOccupy,
            Action<TResource, Car> normalizeOccupy,
            Action<TResource, DateTime> clearOccupy,
            DateTime now) where TResource : class
        {
            var changed = false;
            foreach (var (resourceId, currentCar) in currentLookup)
            {
                // The same car still holds this resource in the next state, so it is kept rather
                // than cleared.
                if (nextLookup.TryGetValue(resourceId, out var nextCar) && CarStateHelper.IsSameCar(nextCar, currentCar))
                {
                    if (resourcesById.TryGetValue(resourceId, out var nextResource) && isMatched(nextResource, nextCar))
                    {
                        normalizeOccupy(nextResource, nextCar);
                    }
                    continue;
                }

                // Clears only if the resource still shows the departing car, so a resource already
                // taken by another car is left alone.
                if (resourcesById.TryGetValue(resourceId, out var resource) && isMatched(resource, currentCar))
                {
                    clearOccupy(resource, now);
                    changed = true;
                }
            }

            foreach (var (resourceId, nextCar) in nextLookup)
            {
                if (!resourcesById.TryGetValue(resourceId, out var resource))
                {
                    continue;
                }

                // Falls through to setOccupy for a new entry, for a different car, or when the
                // same car is listed but the resource does not show it yet.
                if (currentLookup.TryGetValue(resourceId, out var currentCar)
                    && CarStateHelper.IsSameCar(currentCar, nextCar)
                    && isMatched(resource, nextCar))
                {
                    normalizeOccupy(resource, nextCar);
                    continue;
                }

                setOccupy(resource, nextCar, now);
                changed = true;
            }

            return changed;
        }

        /// <summary>
        /// Brings one car's entries in the mutable occupyLookup in line with activeIds. The first
        /// loop drops this car's entries that are no longer active. The second loop keeps, sets or
        /// flags each active id. Example: car B, lookup {N1: B, N2: A}, activeIds {N1, N2, N3}. N1
        /// is normalized, N2 is a conflict with A, and N3 is set and recorded for B. A successful
        /// conflict isolation sets isolated and stops the loop, leaving any remaining ids, in set
        /// order, untouched.
        /// </summary>
        private bool RefreshCarOccupyStateNoLock<TResource>(
            Dictionary<string, Car> occupyLookup,
            HashSet<string> activeIds,
            Car car,
            IReadOnlyDictionary<string, TResource> resourcesById,
            Func<TResource, Car, bool> isMatched,
            Action<TResource, Car, DateTime> setOccupy,
            Action<TResource, Car> normalizeOccupy,
            Action<TResource, DateTime> clearOccupy,
            DateTime now,
            ref bool isolated) where TResource : class
        {
            var changed = false;
            foreach (var (resourceId, occupiedCar) in occupyLookup)
            {
                // Only entries held by this car that are no longer active are released here.
                if (!CarStateHelper.IsSameCar(occupiedCar, car) || activeIds.Contains(resourceId))
                {
                    continue;
                }

                if (resourcesById.TryGetValue(resourceId, out var resource)
                    && isMatched(resource, car))
                {
                    // The lookup entry is removed even when the resource no longer matches, so the
                    // lookup stops naming this car for it.
                    clearOccupy(resource, now);
                }
                occupyLookup.Remove(resourceId);
                changed = true;
            }

            foreach (var resourceId in activeIds)
            {
                if (!resourcesById.TryGetValue(resourceId, out var resource))
                {
                    continue;
                }

                if (occupyLookup.TryGetValue(resourceId, out var occupiedCar)
                    && CarStateHelper.IsSameCar(occupiedCar, car)
                    && isMatched(resource, car))
                {
                    normalizeOccupy(resource, car);
                    // Stores the current car instance under the id so later comparisons use the
                    // latest object.
                    occupyLookup[resourceId] = car;
                    continue;
                }

                // Reached with a different car holding the resource. If the same car holds it but
                // the resource does not match, the code falls through to setOccupy below.
                if (occupyLookup.TryGetValue(resourceId, out occupiedCar) && !CarStateHelper.IsSameCar(occupiedCar, car))
                {
                    var owner = SharedCurrentOwner(resource, occupiedCar, car);
                    // When SharedCurrentOwner names the previous holder, only the incoming car is
                    // isolated. Otherwise both cars are passed.
                    var conflictCarIds = owner == occupiedCar.Id
                        ? [car.Id]
                        : new[] { occupiedCar.Id, car.Id };
                    if (IsolateOccupancyConflictsNoLock(conflictCarIds))
                    {
                        isolated = true;
                        changed = true;
                        break;
                    }
                    // Isolation did not happen, so the existing holder keeps the resource and this
                    // car is not recorded for it.
                    continue;
                }

                setOccupy(resource, car, now);
                occupyLookup[resourceId] = car;
                changed = true;
            }

            return changed;
        }

        internal void SetTraffic()
        {
            // The NoLock body's boolean result reports whether anything changed.
            ExecuteWriteAndTouchOnChange(SetTrafficNoLock);
        }

        internal bool SetTrafficNoLock()
        {
            return SetTrafficNoLock(GetEnabledCarsNoLock());
        }

        /// <summary>
        /// SetTrafficFinish runs first, even when no car is enabled, so its changes are still
        /// reported by the early return.
        /// </summary>
        internal bool SetTrafficNoLock(List<Car> enabledCars)
        {
            // One timestamp is shared by every finish, add, remove and merge in this pass.
            var now = Common.NETCore.Timing.Clock.Now;
            EnsureTrafficLookupInitializedNoLock();

            var changed = SetTrafficFinish(now);
            if (enabledCars.Count == 0)
            {
                return changed;
            }

            // 预建执行车道索引，避免跟车关系查找退化为重复遍历执行车道。
            var trafficOccupyLookup = BuildTrafficOccupyLookup(enabledCars);
            // Each enabled car either gets a traffic link to the car it follows or has its link
            // removed. The |= keeps the result true once any car changed.
            foreach (var car in enabledCars)
            {
                var targetCar = FindRouteTrafficTargetCar(car, trafficOccupyLookup);
                if (targetCar != null)
                {
                    changed |= AddCarTraffic(car, targetCar, now);
                }
                else
                {
                    changed |= RemoveCarTraffic(car, now);
                }
            }
            // Merging runs after all cars so it sees every link added in this pass.
            changed |= MergeDuplicateActiveTrafficsNoLock(now);
            return changed;
        }

        /// <summary>
        /// Scans CarTraffics in list order and keys each active, indexable traffic by its (from,
        /// to) car pair. The first traffic for a pair is kept, and each later one is merged into
        /// it. Example: three active A→B traffics means the second and third are merged into the
        /// first, and the result is true.
        /// </summary>
        private bool MergeDuplicateActiveTrafficsNoLock(DateTime now)
        {
            Dictionary<(string FromCarId, string ToCarId), CarTraffic>? activeTrafficByEdge = null;
            var changed = false;
            for (var index = 0; index < CarTraffics.Count; index++)
            {
                var traffic = CarTraffics[index];
                if (!IsActiveTrafficIndexable(traffic))
                {
                    continue;
                }

                // The dictionary is allocated only once an indexable traffic is found, so a list
                // without one costs no allocation.
                activeTrafficByEdge ??= [];
                var key = GetTrafficKey(traffic.FromCarId, traffic.ToCarId);
                if (activeTrafficByEdge.TryGetValue(key, out var existing))
                {
                    MergeDuplicateTrafficNoLock(existing, traffic, now);
                    changed = true;
                    continue;
                }

                activeTrafficByEdge[key] = traffic;
            }

            return changed;
        }

        internal OccupyTrafficHealthSnapshot GetOccupyTrafficHealthSnapshot()
        {
            // The static lambda receives the service as its argument, so nothing is captured.
            // entries and cleanedOwners accumulate across both the node and the edge capture
            // through ref.
            return CoreService.ReadLock<DataService, OccupyTrafficHealthSnapshot>(this, static data =>
            {
                var entries = 0;
                var cleanedOwners = 0;
                var nodeOccupies = data.CaptureOccupyHealth(data.Nodes, ref entries, ref cleanedOwners);
                var edgeOccupies = data.CaptureOccupyHealth(data.Edges, ref entries, ref cleanedOwners);
                // Cleared after both captures so nothing from this snapshot remains in it for the
                // next call.
                data._healthOwners.Clear();
                return new OccupyTrafficHealthSnapshot(
                    data.OccupyTrafficVersion,
                    data.HasPendingOccupyAndTrafficRefreshNoLock(),
                    data.DirtyOccupyTrafficCarIds.Count,
                    nodeOccupies,
                    edgeOccupies,
                    data.CountActiveTrafficHealth(),
                    entries,
                    cleanedOwners);
            });
        }

        internal TaskLifecycleHealthSnapshot GetTaskLifecycleHealthSnapshot()
        {
            // Works in two phases. Under the read lock it either returns the cached snapshot or
            // copies compact inputs into a pooled array. Counting then runs outside the lock, and
            // the result is cached only if the version has not moved. Example: with version 5 and
            // cached version 4, the inputs are copied and counted, and the cache is stored with
            // version 5. Later calls return it until the version changes.
            var (tasks, count, version, cached) = CoreService.ReadLock<DataService, (
                TaskHealthInput[]? Tasks,
                int Count,
                long Version,
                TaskLifecycleHealthSnapshot Snapshot)>(this, static data =>
            {
                if (data._taskHealthVersion == data._taskHealthCachedVersion)
                {
                    // A null task array signals a cache hit to the caller below.
                    return (null!, 0, data._taskHealthVersion, data._taskHealth);
                }

                // Rent may return a larger array, so count, not the array length, marks the filled
                // part.
                var tasks = ArrayPool<TaskHealthInput>.Shared.Rent(data.TaskInstances.Count);
                var count = 0;
                foreach (var task in data.TaskInstances)
                {
                    if (task != null)
                    {
                        // A task is flagged as Append when its Type is exactly "Append", and as
                        // interrupted when its InterruptMode is not blank. Null tasks are skipped.
                        tasks[count++] = new TaskHealthInput(
                            task.State,
                            task.Type == "Append",
                            task.GetEffectiveIsBreak(),
                            task.GetEffectiveIsPreempt(),
                            !string.IsNullOrWhiteSpace(task.InterruptMode));
                    }
                }

                return (tasks, count, data._taskHealthVersion, default(TaskLifecycleHealthSnapshot));
            });
            // Only the cache-hit path returns a null array.
            if (tasks == null)
            {
                return cached;
            }

            try
            {
                var snapshot = CountTaskHealth(tasks, count);
                CoreService.ReadLock<(DataService data, long version, TaskLifecycleHealthSnapshot snapshot), int>((this, version, snapshot), state =>
                {
                    // Stores the result only when no change bumped the version since the copy, so
                    // a snapshot of older data is not cached as current.
                    if (state.data._taskHealthVersion == state.version)
                    {
                        state.data._taskHealth = state.snapshot;
                        state.data._taskHealthCachedVersion = state.version;
                    }
                    return 0;
                });
                return snapshot;
            }
            finally
            {
                // Runs even if counting throws, and clears the entries so no task data stays in
                // the shared pool.
                ArrayPool<TaskHealthInput>.Shared.Return(tasks, clearArray: true);
            }
        }

        /// <summary>
        /// Every entry counts as active. The four flags are counted independently of state, and
        /// each state name adds to one bucket. Example: a Paused task with Break set gives active
        /// 1, paused 1 and break 1. A state string matching no case adds only to active and to its
        /// flags.
        /// </summary>
        private static TaskLifecycleHealthSnapshot CountTaskHealth(TaskHealthInput[] tasks, int count)
        {
            var active = 0;
            var released = 0;
            var running = 0;
            var paused = 0;
            var resuming = 0;
            var stopping = 0;
            var completed = 0;
            var canceled = 0;
            var faulted = 0;
            var append = 0;
            var @break = 0;
            var preempt = 0;
            var interrupted = 0;
            for (var index = 0; index < count; index++)
            {
                var task = tasks[index];
                active++;
                if (task.Append) append++;
                if (task.Break) @break++;
                if (task.Preempt) preempt++;
                if (task.Interrupted) interrupted++;
                switch (task.State)
                {
                    // States are compared as strings against the TaskState member names.
                    case nameof(TaskState.Released):
                        released++;
                        continue;
                    case nameof(TaskState.Distributed):
                    // Distributed, Running and Resumed all count as running.
                    case nameof(TaskState.Running):
                    case nameof(TaskState.Resumed):
                        running++;
                        continue;
                    case nameof(TaskState.Paused):
                        paused++;
                        continue;
                    case nameof(TaskState.Resuming):
                        resuming++;
                        continue;
                    case nameof(TaskState.Faulting):
                    // Faulting, Completing and Canceling all count as stopping.
                    case nameof(TaskState.Completing):
                    case nameof(TaskState.Canceling):
                        stopping++;
                        continue;
                    case nameof(TaskState.Completed):
                        completed++;
                        continue;
                    case nameof(TaskState.Canceled):
                        canceled++;
                        continue;
                    case nameof(TaskState.Faulted):
                        faulted++;
                        break;
                }
            }

            return new TaskLifecycleHealthSnapshot(
                active,
                released,
                running,
                paused,
                resuming,
                stopping,
                completed,
                canceled,
                faulted,
                append,
                @break,
                preempt,
                interrupted);
        }

        /// <summary>
        /// Checks each top-level list against its id index. checkedEntityCount totals the items of
        /// every list, and firstError keeps only the first message found. Example: one Node missing
        /// from NodeById and one extra Edge index entry give errorCount 2, with firstError
        /// describing the Node.
        /// </summary>
        internal DataConsistencySnapshot GetDataConsistencySnapshotNoLock()
        {
            var errorCount = 0;
            var checkedEntityCount = 0;
            var firstError = string.Empty;

            CheckLookup("Zone", Zones, ZoneById, item => item.Id, ref errorCount, ref checkedEntityCount, ref firstError);
            CheckLookup("Node", Nodes, NodeById, item => item.Id, ref errorCount, ref checkedEntityCount, ref firstError);
            CheckLookup("Edge", Edges, EdgeById, item => item.Id, ref errorCount, ref checkedEntityCount, ref firstError);
            CheckLookup("Car", Cars, CarById, item => item.Id, ref errorCount, ref checkedEntityCount, ref firstError);
            CheckLookup("Standby", Standbys, StandbyById, item => item.Id, ref errorCount, ref checkedEntityCount, ref firstError);
            CheckLookup("Charge", Charges, ChargeById, item => item.Id, ref errorCount, ref checkedEntityCount, ref firstError);
            CheckLookup("Avoid", Avoids, AvoidById, item => item.Id, ref errorCount, ref checkedEntityCount, ref firstError);
            CheckLookup("TaskTemplate", TaskTemplates, TaskTemplateById, item => item.Id, ref errorCount, ref checkedEntityCount, ref firstError);
            CheckLookup("CarInstantAction", CarInstantActions, CarInstantActionById, item => item.Id, ref errorCount, ref checkedEntityCount, ref firstError);
            CheckLookup("TaskInstance", TaskInstances, TaskInstanceById, item => item.Id, ref errorCount, ref checkedEntityCount, ref firstError);
            CheckLookup("CarTraffic", CarTraffics, CarTrafficById, item => item.Id, ref errorCount, ref checkedEntityCount, ref firstError);
            return new DataConsistencySnapshot(errorCount == 0, errorCount, checkedEntityCount, firstError);
        }

        internal DataConsistencySnapshot GetDeepDataConsistencySnapshotNoLock()
        {
            // Starts from the shallow result and adds Maps and cross references. Check and
            // ReferenceConsistent receive only errorCount, so FirstError can still describe only a
            // lookup mismatch.
            var shallow = GetDataConsistencySnapshotNoLock();
            var errorCount = shallow.ErrorCount;
            var checkedEntityCount = shallow.CheckedEntityCount;
            var firstError = shallow.FirstError;
            CheckLookup("Map", Maps, MapById, item => item.Id, ref errorCount, ref checkedEntityCount, ref firstError);

            // These sets collect every child id reached by the walk. Add returning false marks an
            // id seen twice, and the totals are compared with the flat indexes afterwards.
            var taskProcessIndex = new HashSet<string>(StringComparer.Ordinal);
            var taskActionIndex = new HashSet<string>(StringComparer.Ordinal);
            var taskParameterIndex = new HashSet<string>(StringComparer.Ordinal);
            var carActionParameterIndex = new HashSet<string>(StringComparer.Ordinal);
            foreach (var node in Nodes)
            {
                ReferenceConsistent(node.NodePosition?.MapId, node.Map, MapById, $"Node[{node.Id}].Map", false, ref errorCount);
                var nodePosition = node.NodePosition;
                if (nodePosition != null)
                {
                    // A position must point back to its node by both id and instance.
                    Check(nodePosition.NodeId == node.Id && ReferenceEquals(nodePosition.Node, node), $"Node[{node.Id}].NodePosition", ref errorCount);
                }

                foreach (var zone in node.Zones)
                {
                    // A node-zone link must exist in both directions, and the zone must be the
                    // instance held in ZoneById.
                    Check(ZoneById.TryGetValue(zone.Id, out var indexedZone) && ReferenceEquals(zone, indexedZone) && zone.Nodes.Any(item => ReferenceEquals(item, node)), $"Node[{node.Id}].Zones[{zone.Id}]", ref errorCount);
                }

                // The occupying car is checked only while the node is marked occupied.
                if (node.IsOccupy)
                {
                    ReferenceConsistent(node.OccupyCarId, node.OccupyCar, CarById, $"Node[{node.Id}].OccupyCar", true, ref errorCount);
                }
            }

            foreach (var zone in Zones)
            {
                foreach (var node in zone.Nodes)
                {
                    Check(NodeById.TryGetValue(node.Id, out var indexedNode) && ReferenceEquals(node, indexedNode) && node.Zones.Any(item => ReferenceEquals(item, zone)), $"Zone[{zone.Id}].Nodes[{node.Id}]", ref errorCount);
                }
            }

            foreach (var edge in Edges)
            {
                ReferenceConsistent(edge.StartNodeId, edge.StartNode, NodeById, $"Edge[{edge.Id}].StartNode", true, ref errorCount);
                ReferenceConsistent(edge.EndNodeId, edge.EndNode, NodeById, $"Edge[{edge.Id}].EndNode", true, ref errorCount);
                if (edge.IsOccupy)
                {
                    ReferenceConsistent(edge.OccupyCarId, edge.OccupyCar, CarById, $"Edge[{edge.Id}].OccupyCar", true, ref errorCount);
                }
            }

            foreach (var task in TaskInstances)
            {
                ReferenceConsistent(task.CarId, task.Car, CarById, $"TaskInstance[{task.Id}].Car", false, ref errorCount);
                ReferenceConsistent(task.TaskTemplateId, task.TaskTemplate, TaskTemplateById, $"TaskInstance[{task.Id}].TaskTemplate", false, ref errorCount);
                // A blank AppendId requires Append to be null. Otherwise Append must be the
                // instance that ResolveTaskInstanceReferenceNoLock returns for it.
                Check(string.IsNullOrWhiteSpace(task.AppendId) ? task.Append == null : task.Append != null && ReferenceEquals(task.Append, ResolveTaskInstanceReferenceNoLock(task.AppendId, task.Append)), $"TaskInstance[{task.Id}].Append", ref errorCount);
                foreach (var node in task.TaskInstanceNodes)
                {
                    Check(node.TaskInstanceId == task.Id && ReferenceEquals(node.TaskInstance, task), $"TaskInstanceNode[{node.Id}].TaskInstance", ref errorCount);
                    ReferenceConsistent(node.NodeId, node.Node, NodeById, $"TaskInstanceNode[{node.Id}].Node", false, ref errorCount);
                }

                foreach (var edge in task.TaskInstanceEdges)
                {
                    Check(edge.TaskInstanceId == task.Id && ReferenceEquals(edge.TaskInstance, task), $"TaskInstanceEdge[{edge.Id}].TaskInstance", ref errorCount);
                    ReferenceConsistent(edge.EdgeId, edge.Edge, EdgeById, $"TaskInstanceEdge[{edge.Id}].Edge", false, ref errorCount);
                }

                foreach (var process in task.TaskInstanceProcesses)
                {
                    // The flat index entry must point back to both the owning task and this
                    // process instance.
                    Check(!string.IsNullOrWhiteSpace(process.Id) && taskProcessIndex.Add(process.Id) && TaskInstanceProcessById.TryGetValue(process.Id, out var indexedProcess) && ReferenceEquals(indexedProcess.TaskInstance, task) && ReferenceEquals(indexedProcess.Process, process), $"TaskInstanceProcess[{process.Id}].Index", ref errorCount);
                    Check(process.TaskInstanceId == task.Id && ReferenceEquals(process.TaskInstance, task), $"TaskInstanceProcess[{process.Id}].TaskInstance", ref errorCount);
                    ReferenceConsistent(process.NodeId, process.Node, NodeById, $"TaskInstanceProcess[{process.Id}].Node", false, ref errorCount);
                    ReferenceConsistent(process.EdgeId, process.Edge, EdgeById, $"TaskInstanceProcess[{process.Id}].Edge", false, ref errorCount);
                    foreach (var action in process.TaskInstanceActions)
                    {
                        // An action's index entry must name its task, its process and the action
                        // itself.
                        Check(!string.IsNullOrWhiteSpace(action.Id) && taskActionIndex.Add(action.Id) && TaskInstanceActionById.TryGetValue(action.Id, out var indexedAction) && ReferenceEquals(indexedAction.TaskInstance, task) && ReferenceEquals(indexedAction.Process, process) && ReferenceEquals(indexedAction.Action, action), $"TaskInstanceAction[{action.Id}].Index", ref errorCount);
                        Check(action.TaskInstanceProcessId == process.Id && ReferenceEquals(action.TaskInstanceProcess, process), $"TaskInstanceAction[{action.Id}].TaskInstanceProcess", ref errorCount);
                        foreach (var parameter in action.TaskInstanceParameters)
                        {
                            Check(!string.IsNullOrWhiteSpace(parameter.Id) && taskParameterIndex.Add(parameter.Id) && TaskInstanceParameterById.TryGetValue(parameter.Id, out var indexedParameter) && ReferenceEquals(indexedParameter.TaskInstance, task) && ReferenceEquals(indexedParameter.Action, action) && ReferenceEquals(indexedParameter.Parameter, parameter), $"TaskInstanceParameter[{parameter.Id}].Index", ref errorCount);
                            Check(parameter.ActionId == action.Id && ReferenceEquals(parameter.TaskInstanceAction, action), $"TaskInstanceParameter[{parameter.Id}].TaskInstanceAction", ref errorCount);
                        }
                    }
                }
            }

            foreach (var action in CarInstantActions)
            {
                ReferenceConsistent(action.CarId, action.Car, CarById, $"CarInstantAction[{action.Id}].Car", false, ref errorCount);
                foreach (var parameter in action.CarInstantParameters)
                {
                    Check(!string.IsNullOrWhiteSpace(parameter.Id) && carActionParameterIndex.Add(parameter.Id) && CarInstantParameterById.TryGetValue(parameter.Id, out var indexedParameter) && ReferenceEquals(indexedParameter.Action, action) && ReferenceEquals(indexedParameter.Parameter, parameter), $"CarInstantParameter[{parameter.Id}].Index", ref errorCount);
                    Check(parameter.ActionId == action.Id && ReferenceEquals(parameter.CarInstantAction, action), $"CarInstantParameter[{parameter.Id}].CarInstantAction", ref errorCount);
                }
            }

            // The walk already required every id to be unique and present in its index. Equal
            // counts then mean each index holds no entry the walk did not reach.
            Check(taskProcessIndex.Count == TaskInstanceProcessById.Count, "TaskInstanceProcess.Index.Count", ref errorCount);
            Check(taskActionIndex.Count == TaskInstanceActionById.Count, "TaskInstanceAction.Index.Count", ref errorCount);
            Check(taskParameterIndex.Count == TaskInstanceParameterById.Count, "TaskInstanceParameter.Index.Count", ref errorCount);
            Check(carActionParameterIndex.Count == CarInstantParameterById.Count, "CarInstantParameter.Index.Count", ref errorCount);

            // Each car's current process must belong to its current task, and its current action
            // to its current process, so the chain is checked link by link.
            foreach (var car in Cars)
            {
                ReferenceConsistent(car.CurrNodeId, car.CurrNode, NodeById, $"Car[{car.Id}].CurrNode", false, ref errorCount);
                ReferenceConsistent(car.CurrEdgeId, car.CurrEdge, EdgeById, $"Car[{car.Id}].CurrEdge", false, ref errorCount);
                var currentTask = car.CurrTaskInstance;
                if (currentTask != null)
                {
                    Check(TaskInstanceById.TryGetValue(currentTask.Id, out var indexed) && ReferenceEquals(indexed, currentTask) && currentTask.CarId == car.Id && ReferenceEquals(currentTask.Car, car), $"Car[{car.Id}].CurrTaskInstance", ref errorCount);
                }

                var currentProcess = car.CurrTaskInstanceProcess;
                if (currentProcess != null)
                {
                    Check(TaskInstanceProcessById.TryGetValue(currentProcess.Id, out var indexed) && ReferenceEquals(indexed.Process, currentProcess) && ReferenceEquals(indexed.TaskInstance, car.CurrTaskInstance), $"Car[{car.Id}].CurrTaskInstanceProcess", ref errorCount);
                }

                var currentAction = car.CurrTaskInstanceAction;
                if (currentAction != null)
                {
                    Check(TaskInstanceActionById.TryGetValue(currentAction.Id, out var indexed) && ReferenceEquals(indexed.Action, currentAction) && ReferenceEquals(indexed.Process, car.CurrTaskInstanceProcess), $"Car[{car.Id}].CurrTaskInstanceAction", ref errorCount);
                }

                var currentCarAction = car.CurrCarInstantAction;
                if (currentCarAction != null)
                {
                    Check(CarInstantActionById.TryGetValue(currentCarAction.Id, out var indexed) && ReferenceEquals(indexed, currentCarAction) && currentCarAction.CarId == car.Id && ReferenceEquals(currentCarAction.Car, car), $"Car[{car.Id}].CurrCarInstantAction", ref errorCount);
                }
            }

            return new DataConsistencySnapshot(errorCount == 0, errorCount, checkedEntityCount, firstError);
        }

        /// <summary>
        /// Counts every item and flags an item whose id is blank, missing from the lookup, or
        /// mapped to a different instance. A separate error is added when sizes differ, which
        /// catches index entries with no list item. Example: 3 items all found but 4 index entries
        /// gives one error. Two items sharing an id fail the instance check for one of them.
        /// </summary>
        private static void CheckLookup<T>(
                    string name,
                    IReadOnlyList<T> items,
                    IReadOnlyDictionary<string, T> lookup,
                    Func<T, string> idSelector,
                    ref int errorCount,
                    ref int checkedEntityCount,
                    ref string firstError) where T : class
        {
            for (var index = 0; index < items.Count; index++)
            {
                checkedEntityCount++;
                var item = items[index];
                var id = idSelector(item);
                if (string.IsNullOrWhiteSpace(id) || !lookup.TryGetValue(id, out var indexedItem) || !ReferenceEquals(item, indexedItem))
                {
                    errorCount++;
                    if (string.IsNullOrEmpty(firstError))
                    {
                        // A null id is shown as "<empty>". A whitespace id is shown as it is.
                        firstError = $"{name}索引缺失或引用不一致：{id ?? "<empty>"}";
                    }
                }
            }

            if (lookup.Count != items.Count)
            {
                errorCount++;
                if (string.IsNullOrEmpty(firstError))
                {
                    firstError = $"{name}列表与索引数量不一致：列表[{items.Count}] 索引[{lookup.Count}]";
                }
            }
        }

        /// <summary>
        /// Counts traffics not yet marked finished, in list order without allocation.
        /// </summary>
        private int CountActiveTrafficHealth()
        {
            var count = 0;
            for (var index = 0; index < CarTraffics.Count; index++)
            {
                if (!CarTraffics[index].IsFinish)
                {
                    count++;
                }
            }

            return count;
        }
    }
}
