/*
 * Keeps the in-memory task and map data connected and works out which car holds which map node and
 * path edge. Task instances and templates get their parent links, templates, cars and map elements
 * resolved from stored ids or codes, and a task instance's update time is raised to the newest
 * time found in its tree. Active tasks whose unfinished processes point at a node or edge that no
 * longer resolves are marked faulted. Occupancy is rebuilt from each enabled car's current node,
 * current edge and "Curr" route entries into new lookup tables; these are then synced onto the
 * nodes and edges and kept for the next pass. Cars that clash over a resource get their routes
 * collapsed and are rebuilt until no clash is left or the round limit is reached.
 */
using WELBEZO.Core.Extensions;
using WELBEZO.Core.Helpers;
using WELBEZO.Data.Models.Base;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Flow;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace WELBEZO.Core.Services.Data
{
    /// <summary>
    /// 表示内存态数据服务。
    /// </summary>
    internal sealed partial class DataService
    {
        /// <summary>
        /// 为内存中的任务实例自动补全运行态关联对象，包括模板、目标地图、车辆以及流程和动作之间的父子关系。
        /// 当外部导入或解析得到的任务实例没有构建完整导航图时，此步骤能保障内存中的数据树是连通的。
        /// </summary>
        /// <param name="taskInstance">需要处理关联逻辑的任务实例对象。</param>
        /// <param name="inheritTemplate">指示是否需要基于模板编号继承模板快照数据。</param>
        internal void AttachTaskInstanceRuntimeReferencesNoLock(TaskInstance taskInstance, bool inheritTemplate = true)
        {
            // The key may be a template id or a code, because the lookup tries the id index first
            // and then the code index; when nothing resolves, the template reference is cleared
            // but TaskTemplateId is left as it was.
            if (TryResolveTaskTemplateReferenceNoLock(taskInstance.TaskTemplateId, out TaskTemplate taskTemplate) && taskTemplate != null)
            {
                // Inheriting fills only the instance fields that are still null from the template
                // and also rewrites TaskTemplateId to the template's id; without inheriting, just
                // the reference is set.
                if (inheritTemplate)
                {
                    ApplyTaskTemplateSnapshotNoLock(taskInstance, taskTemplate);
                }
                else
                {
                    taskInstance.TaskTemplate = taskTemplate;
                }
            }
            else
            {
                taskInstance.TaskTemplate = null;
            }

            // The existing Append object is kept only when the index has no entry and that
            // object's own id equals AppendId.
            taskInstance.Append = ResolveTaskInstanceReferenceNoLock(taskInstance.AppendId, taskInstance.Append);
            taskInstance.Car = ResolveCarReferenceNoLock(taskInstance.CarId);
            // CarId may have held a car code or serial number; once a car resolves, it is
            // rewritten to the car's real id, otherwise the stored value is kept.
            taskInstance.CarId = taskInstance.Car?.Id ?? taskInstance.CarId;
            taskInstance.Nodes = NormalizeRouteRefs(taskInstance.Nodes, key => ResolveNodeReference(key, null));
            taskInstance.Edges = NormalizeRouteRefs(taskInstance.Edges, key => ResolveEdgeReference(key, null));

            // Only the back references and the Node object are fixed here; unlike the processes
            // below, NodeId is not rewritten.
            foreach (TaskInstanceNode taskInstanceNode in taskInstance.TaskInstanceNodes)
            {
                taskInstanceNode.TaskInstance = taskInstance;
                taskInstanceNode.TaskInstanceId = taskInstance.Id;
                taskInstanceNode.Node = ResolveNodeReference(taskInstanceNode.NodeId, taskInstanceNode.Node);
            }

            foreach (TaskInstanceEdge taskInstanceEdge in taskInstance.TaskInstanceEdges)
            {
                taskInstanceEdge.TaskInstance = taskInstance;
                taskInstanceEdge.TaskInstanceId = taskInstance.Id;
                taskInstanceEdge.Edge = ResolveEdgeReference(taskInstanceEdge.EdgeId, taskInstanceEdge.Edge);
            }

            foreach (TaskInstanceProcess taskInstanceProcess in taskInstance.TaskInstanceProcesses)
            {
                taskInstanceProcess.TaskInstance = taskInstance;
                taskInstanceProcess.TaskInstanceId = taskInstance.Id;
                // UpdateAt becomes the newest time in the tree, taken from processes, actions and
                // parameters, but not from route nodes or edges; for example, instance 10:00 with
                // a process at 10:05 and a parameter at 10:07 ends at 10:07.
                if (taskInstanceProcess.UpdateAt > taskInstance.UpdateAt)
                {
                    taskInstance.UpdateAt = taskInstanceProcess.UpdateAt;
                }
                taskInstanceProcess.Node = ResolveNodeReference(taskInstanceProcess.NodeId, taskInstanceProcess.Node);
                // An id that does not resolve becomes null here, so a process whose node and edge
                // both vanished has no target and is later caught by TryGetInvalidTaskTarget.
                taskInstanceProcess.NodeId = taskInstanceProcess.Node?.Id;
                taskInstanceProcess.Edge = ResolveEdgeReference(taskInstanceProcess.EdgeId, taskInstanceProcess.Edge);
                taskInstanceProcess.EdgeId = taskInstanceProcess.Edge?.Id;

                foreach (TaskInstanceAction taskInstanceAction in taskInstanceProcess.TaskInstanceActions)
                {
                    taskInstanceAction.TaskInstanceProcess = taskInstanceProcess;
                    taskInstanceAction.TaskInstanceProcessId = taskInstanceProcess.Id;
                    if (taskInstanceAction.UpdateAt > taskInstance.UpdateAt)
                    {
                        taskInstance.UpdateAt = taskInstanceAction.UpdateAt;
                    }

                    foreach (TaskInstanceParameter taskInstanceParameter in taskInstanceAction.TaskInstanceParameters)
                    {
                        taskInstanceParameter.TaskInstanceAction = taskInstanceAction;
                        taskInstanceParameter.ActionId = taskInstanceAction.Id;
                        // Keys are trimmed and a null key becomes an empty string, so keys that
                        // differ only by surrounding spaces compare equal.
                        taskInstanceParameter.Key = taskInstanceParameter.Key?.Trim() ?? string.Empty;
                        if (taskInstanceParameter.UpdateAt > taskInstance.UpdateAt)
                        {
                            taskInstance.UpdateAt = taskInstanceParameter.UpdateAt;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 检查活动任务实例的目标地图元素和流程状态，对于不可执行的任务执行故障标记。
        /// </summary>
        private void FaultInvalidActiveTaskTargetsNoLock()
        {
            // The list is created only when the first fault is found, so a pass with no faults
            // allocates nothing and skips the index sync.
            List<TaskInstance> faultedTaskInstances = null;
            DateTime now = Common.NETCore.Timing.Clock.Now;
            for (int taskInstanceIndex = 0; taskInstanceIndex < TaskInstances.Count; taskInstanceIndex++)
            {
                TaskInstance taskInstance = TaskInstances[taskInstanceIndex];
                // Only tasks in an active state are checked, and only the first unfinished process
                // without a target is reported for each task.
                if (!taskInstance.State.IsTaskInstanceActivateState()
                    || !TryGetInvalidTaskTarget(taskInstance, out TaskInstanceProcess invalidProcess, out string remark))
                {
                    continue;
                }

                taskInstance.Remark = remark;
                invalidProcess.Remark = remark;
                // One timestamp taken before the loop is used for every task faulted in this pass.
                taskInstance.FinalizeFaultedTree(now, remark);
                (faultedTaskInstances ??= []).Add(taskInstance);
                CoreService.Logger.LogWarning("任务实例已故障：任务[{TaskCode}] 标识[{TaskId}] 原因[{Reason}]。", taskInstance.Code, taskInstance.Id, remark);
            }

            if (faultedTaskInstances == null)
            {
                return;
            }

            // Indexes are resynced only for the faulted tasks, and the runtime change is flagged
            // once for the whole batch.
            SyncTaskInstanceIndexesNoLock(faultedTaskInstances);
            MarkTaskRuntimeStateChangedInWriteScopeNoLock();
        }

        /// <summary>
        /// 检查任务流程引用的目标地图节点或路径边是否已经不再存在。
        /// </summary>
        /// <param name="taskInstance">待检查的任务实例。</param>
        /// <param name="process">检查到无效目标时返回对应的任务流程。</param>
        /// <param name="remark">检查到无效目标时返回失败原因。</param>
        private static bool TryGetInvalidTaskTarget(
            TaskInstance taskInstance,
            out TaskInstanceProcess process,
            out string remark)
        {
            List<TaskInstanceProcess> processes = taskInstance.TaskInstanceProcesses;
            // Processes are checked in list order, and processes already in a stop state are
            // skipped even when their target is gone.
            for (int i = 0; i < processes.Count; i++)
            {
                process = processes[i];
                if (!process.State.IsTaskInstanceProcessStopState()
                    && !HasValidTaskProcessTarget(process))
                {
                    remark = $"地图变更导致任务目标不存在：任务流程[{process.Code}] 标识[{process.Id}]。";
                    return true;
                }
            }

            process = null;
            remark = string.Empty;
            return false;
        }


        /// <summary>
        /// 任务流程必须以节点或路径边作为目标。
        /// 路径边流程仍依赖起点和终点，任一端点缺失时该流程不可执行。
        /// </summary>
        /// <param name="process">待检查的任务流程。</param>
        private static bool HasValidTaskProcessTarget(TaskInstanceProcess process)
        {
            // A resolved node is enough, even when the process also references an edge.
            if (process.Node != null)
            {
                return true;
            }

            Edge edge = process.Edge;
            // Both endpoint objects must be set; an edge whose end node was removed gives false,
            // and so does a null edge.
            return edge is { StartNode: not null, EndNode: not null };
        }

        /// <summary>
        /// 按车辆编号、编码或序列号解析运行车辆。
        /// </summary>
        /// <param name="carId">待解析的车辆编号。</param>
        internal Car ResolveCarReferenceNoLock(string carId)
        {
            // The checks run in order: id, then code, then serial number, and the first hit wins;
            // because && binds tighter than ||, null is returned for a blank key or when all three
            // lookups miss.
            if (string.IsNullOrWhiteSpace(carId)
                || !CarById.TryGetValue(carId, out Car car) && !CarByCode.TryGetValue(carId, out car) && !CarBySerialNumber.TryGetValue(carId, out car))
            {
                return null;
            }

            return car;
        }

        /// <summary>
        /// 按任务实例编号解析运行任务实例，索引中不存在时回退到编号一致的候选对象。
        /// </summary>
        /// <param name="taskInstanceId">待解析的任务实例编号。</param>
        /// <param name="fallback">用于单个实体独立反序列化时的自身引用候选。</param>
        internal TaskInstance ResolveTaskInstanceReferenceNoLock(string taskInstanceId, TaskInstance fallback = null)
        {
            if (string.IsNullOrWhiteSpace(taskInstanceId))
            {
                return null;
            }

            // The index wins over the fallback, even when the fallback has the same id.
            if (TaskInstanceById.TryGetValue(taskInstanceId, out TaskInstance taskInstance))
            {
                return taskInstance;
            }

            // The comparison is ordinal, and a null fallback gives a null Id, so it never matches
            // a non-blank id.
            return string.Equals(fallback?.Id, taskInstanceId, StringComparison.Ordinal)
                ? fallback
                : null;
        }

        /// <summary>
        /// 为任务模板下的所有流程和动作建立反向引用绑定。
        /// </summary>
        private void AttachTaskTemplateReferencesNoLock()
        {
            // For each template process, parent links are set and Node and Edge are resolved;
            // their ids are then rewritten to the resolved object's id or to null.
            foreach (TaskTemplate taskTemplate in TaskTemplates)
            {
                foreach (TaskTemplateProcess taskTemplateProcess in taskTemplate.TaskTemplateProcesses)
                {
                    taskTemplateProcess.TaskTemplate = taskTemplate;
                    taskTemplateProcess.TaskTemplateId = taskTemplate.Id;
                    taskTemplateProcess.Node = ResolveNodeReference(taskTemplateProcess.NodeId, taskTemplateProcess.Node);
                    taskTemplateProcess.NodeId = taskTemplateProcess.Node?.Id;
                    taskTemplateProcess.Edge = ResolveEdgeReference(taskTemplateProcess.EdgeId, taskTemplateProcess.Edge);
                    taskTemplateProcess.EdgeId = taskTemplateProcess.Edge?.Id;

                    foreach (TaskTemplateAction taskTemplateAction in taskTemplateProcess.TaskTemplateActions)
                    {
                        taskTemplateAction.TaskTemplateProcess = taskTemplateProcess;
                        taskTemplateAction.TaskTemplateProcessId = taskTemplateProcess.Id;

                        foreach (TaskTemplateParameter taskTemplateParameter in taskTemplateAction.TaskTemplateParameters)
                        {
                            taskTemplateParameter.TaskTemplateAction = taskTemplateAction;
                            taskTemplateParameter.ActionId = taskTemplateAction.Id;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// 按编号或编码解析运行任务模板。
        /// </summary>
        /// <param name="taskTemplateKey">待解析的模板编号或模板编码。</param>
        /// <param name="taskTemplate">返回已解析的模板对象。</param>
        internal bool TryResolveTaskTemplateReferenceNoLock(string taskTemplateKey, out TaskTemplate taskTemplate)
        {
            taskTemplate = null;
            // The id index is tried before the code index, so a key found in both returns the
            // template stored under that id.
            return !string.IsNullOrWhiteSpace(taskTemplateKey)
                && (TaskTemplateById.TryGetValue(taskTemplateKey, out taskTemplate)
                    || TaskTemplateByCode.TryGetValue(taskTemplateKey, out taskTemplate));
        }

        /// <summary>
        /// 解析模板编号与模板编码，两者同时提供时必须指向同一个模板。
        /// </summary>
        /// <param name="taskTemplateId">任务模板编号。</param>
        /// <param name="taskTemplateCode">任务模板编码。</param>
        /// <param name="taskTemplate">返回解析到的任务模板。</param>
        /// <param name="reason">返回解析失败原因。</param>
        internal bool TryResolveTaskTemplateReferenceNoLock(
            string taskTemplateId,
            string taskTemplateCode,
            out TaskTemplate taskTemplate,
            out string reason)
        {
            taskTemplate = null;
            reason = null;

            // The id goes through the single-key overload, so a value in the id slot may also
            // match a template code.
            if (!string.IsNullOrWhiteSpace(taskTemplateId) && !TryResolveTaskTemplateReferenceNoLock(taskTemplateId, out taskTemplate))
            {
                reason = "任务模板不存在。";
                return false;
            }

            // When no code is given, the result comes from the id alone; if the id is also blank,
            // the method returns true with a null template.
            if (string.IsNullOrWhiteSpace(taskTemplateCode))
            {
                return true;
            }

            // A code is looked up only in the code index.
            if (!TaskTemplateByCode.TryGetValue(taskTemplateCode, out TaskTemplate templateByCode))
            {
                reason = "任务模板编码不存在。";
                return false;
            }

            // Both keys must point to the same object; for example, id "A" resolving to one
            // template and code "B" to another gives the mismatch reason.
            if (taskTemplate != null && !ReferenceEquals(taskTemplate, templateByCode))
            {
                reason = "任务模板标识与编码不匹配。";
                return false;
            }

            // When only a code is given, its template is returned.
            taskTemplate = templateByCode;
            return true;
        }

        /// <summary>
        /// 使用模板内容补全任务实例缺失的默认字段。
        /// </summary>
        /// <param name="taskInstance">待补全的任务实例。</param>
        /// <param name="taskTemplate">可选的任务模板。</param>
        internal bool ApplyTaskTemplateSnapshotNoLock(
            TaskInstance taskInstance,
            TaskTemplate taskTemplate = null)
        {
            // The template comes from the argument first, then from the current reference, and
            // then from a lookup of TaskTemplateId by id or code.
            taskTemplate ??= taskInstance.TaskTemplate;
            if (taskTemplate == null && !TryResolveTaskTemplateReferenceNoLock(taskInstance.TaskTemplateId, out taskTemplate))
            {
                taskInstance.TaskTemplate = null;
                return false;
            }

            // The check is made before TaskTemplateCode is filled below; IsLoop is copied from the
            // template only when the instance had no code of its own. A whitespace-only code is
            // not null, so the ??= below keeps it, but IsLoop is still copied.
            bool hasExplicitLoopSetting = !string.IsNullOrWhiteSpace(taskInstance.TaskTemplateCode);
            taskInstance.TaskTemplate = taskTemplate;
            taskInstance.TaskTemplateId = taskTemplate.Id;
            // Each ??= copies a template value only into a field that is still null, so values
            // already set on the instance are kept.
            taskInstance.TaskTemplateCode ??= taskTemplate.Code;
            taskInstance.CarTypeId ??= taskTemplate.CarTypeId;
            taskInstance.Priority ??= taskTemplate.Priority;
            taskInstance.IsBreak ??= taskTemplate.IsBreak;
            taskInstance.IsPreempt ??= taskTemplate.IsPreempt;
            if (!hasExplicitLoopSetting)
            {
                taskInstance.IsLoop = taskTemplate.IsLoop;
            }

            return true;
        }
        /// <summary>
        /// 刷新全局路径的节点和边的占用状态。
        /// </summary>
        internal void SetOccupy()
        {
            // The pass is handed to ExecuteWriteAndTouchOnChange as a delegate; its bool result
            // reports whether any node or edge changed.
            ExecuteWriteAndTouchOnChange(SetOccupyNoLock);
        }

        /// <summary>
        /// 在写入锁内刷新全局路径的节点和边的占用状态。
        /// </summary>
        internal bool SetOccupyNoLock()
        {
            return SetOccupyNoLock(GetEnabledCarsNoLock());
        }

        /// <summary>
        /// 按全部启用车辆重建占用状态与交通状态，并完成本轮刷新收尾。
        /// </summary>
        internal bool RebuildOccupyAndTrafficNoLock()
        {
            // The enabled-car list is built once and used by both the occupancy pass and the
            // traffic pass.
            List<Car> enabledCars = GetEnabledCarsNoLock();
            bool changed = SetOccupyNoLock(enabledCars);
            changed |= SetTrafficNoLock(enabledCars);
            // A pending Mutation refresh flag counts as a change even when neither pass altered
            // anything.
            changed |= HasOccupyTrafficRefreshStateNoLock(OccupyTrafficRefreshState.Mutation);
            return FinalizeOccupyAndTrafficRefreshNoLock(changed);
        }

        /// <summary>
        /// 先完成交通状态收尾，再只重建指定车辆的占用与交通状态。
        /// </summary>
        /// <param name="car">需要重建占用和交通快照的车辆。</param>
        internal bool RefreshCarRouteOccupyAndTrafficNoLock(Car car)
        {
            DateTime now = Common.NETCore.Timing.Clock.Now;
            // Traffic is finished first, and then only this car is rebuilt; both steps share the
            // same timestamp.
            bool changed = SetTrafficFinish(now);
            changed |= RefreshCarRouteOccupyAndTrafficCoreNoLock(car, now);
            return changed;
        }

        /// <summary>
        /// 按指定车辆列表重建全局路径节点与边的占用状态，以轻量占用引用表维护当前快照。
        /// </summary>
        /// <param name="enabledCars">用于重建占用状态的启用车辆列表。</param>
        internal bool SetOccupyNoLock(List<Car> enabledCars)
        {
            // Waiters are trimmed before any candidate is collected.
            CoreService.OccupyService.OccupyControlService.TrimWaitersNoLock();
            // Creating the lookup tables for the first time counts as a change.
            bool changed = EnsureOccupyLookupInitializedNoLock();
            DateTime now = Common.NETCore.Timing.Clock.Now;
            // New dictionaries are made on every call because they become the stored snapshot at
            // the end; the old tables stay available as the previous state while syncing.
            Dictionary<string, Car> preferredNodeLookup = new(enabledCars.Count, StringComparer.Ordinal);
            Dictionary<string, Car> preferredEdgeLookup = new(enabledCars.Count, StringComparer.Ordinal);
            HashSet<string> conflictCarIds = new(StringComparer.Ordinal);
            int isolationRound = 0;

            // Each round collects candidates again from scratch, because isolation collapses
            // routes and so changes what each car claims.
            while (true)
            {
                preferredNodeLookup.Clear();
                preferredEdgeLookup.Clear();
                conflictCarIds.Clear();
                AddOccupyCandidates(
                    enabledCars,
                    preferredNodeLookup,
                    preferredEdgeLookup,
                    conflictCarIds,
                    NodeById,
                    EdgeById);
                if (!IsolateOccupancyConflictsNoLock(conflictCarIds))
                {
                    break;
                }

                // Any isolation counts as a change, even if the final candidate set matches the
                // old one.
                changed = true;
                // The number of rounds is capped at the number of enabled cars; after the cap,
                // candidates are collected one last time and any clash left is not isolated again.
                // With zero cars, this happens in the first round that isolates.
                if (isolationRound >= enabledCars.Count)
                {
                    preferredNodeLookup.Clear();
                    preferredEdgeLookup.Clear();
                    conflictCarIds.Clear();
                    AddOccupyCandidates(
                        enabledCars,
                        preferredNodeLookup,
                        preferredEdgeLookup,
                        conflictCarIds,
                        NodeById,
                        EdgeById);
                    break;
                }

                isolationRound++;
            }

            // The previous lookup is compared with the new one, so resources dropped since the
            // last pass are cleared, and new or changed ones are set or normalized.
            changed |= SyncOccupyStateNoLock(
                OccupyNodeLookup,
                preferredNodeLookup,
                NodeById,
                (node, car) => CarStateHelper.IsOccupiedBy(node, car),
                SetNodeOccupy,
                NormalizeNodeOccupy,
                ClearNodeOccupy,
                now);
            changed |= SyncOccupyStateNoLock(
                OccupyEdgeLookup,
                preferredEdgeLookup,
                EdgeById,
                (edge, car) => CarStateHelper.IsOccupiedBy(edge, car),
                SetEdgeOccupy,
                NormalizeEdgeOccupy,
                ClearEdgeOccupy,
                now);
            // The tables built here become the previous state for the next call.
            OccupyNodeLookup = preferredNodeLookup;
            OccupyEdgeLookup = preferredEdgeLookup;
            return changed;
        }

        /// <summary>
        /// 将车辆的当前节点、当前边及路线中的当前占用资源收集为占用候选。
        /// </summary>
        /// <param name="cars">待遍历的车辆集合。</param>
        /// <param name="nodeLookup">按节点编号保存目标车辆的查找表。</param>
        /// <param name="edgeLookup">按边编号保存目标车辆的查找表。</param>
        /// <param name="conflictCarIds">保存同一节点或边被两辆及以上车辆占用的车辆编号。</param>
        /// <param name="nodesById">全局节点索引。</param>
        /// <param name="edgesById">全局边索引。</param>
        private static void AddOccupyCandidates(
            IEnumerable<Car> cars,
            Dictionary<string, Car> nodeLookup,
            Dictionary<string, Car> edgeLookup,
            HashSet<string> conflictCarIds,
            IReadOnlyDictionary<string, Node> nodesById,
            IReadOnlyDictionary<string, Edge> edgesById)
        {
            foreach (Car car in cars)
            {
                AddOccupyCandidate(
                    nodeLookup,
                    ResolveResourceId(car.CurrNodeId, car.CurrNode?.Id),
                    nodesById,
                    car,
                    conflictCarIds);
                foreach (CarNode carNode in car.CarNodes)
                {
                    // Only "Curr" route entries claim nodes; other entry types are ignored.
                    if (carNode.Type != "Curr")
                    {
                        continue;
                    }

                    AddOccupyCandidate(
                        nodeLookup,
                        ResolveResourceId(carNode.NodeId, carNode.Node?.Id),
                        nodesById,
                        car,
                        conflictCarIds);
                }

                // The current edge goes through GetCurrentOccupyEdgeId, so a car waiting at an
                // edge's start point may claim no current edge.
                AddOccupyCandidate(
                    edgeLookup,
                    GetCurrentOccupyEdgeId(car),
                    edgesById,
                    car,
                    conflictCarIds);
                foreach (CarEdge carEdge in car.CarEdges)
                {
                    if (carEdge.Type != "Curr")
                    {
                        continue;
                    }

                    AddOccupyCandidate(
                        edgeLookup,
                        ResolveResourceId(carEdge.EdgeId, carEdge.Edge?.Id),
                        edgesById,
                        car,
                        conflictCarIds);
                }
            }
        }

        /// <summary>
        /// 优先使用资源保存的编号，缺失时回退到关联对象编号。
        /// </summary>
        /// <param name="id">资源上保存的编号。</param>
        /// <param name="fallbackId">关联对象携带的编号。</param>
        private static string ResolveResourceId(string id, string fallbackId)
        {
            // A whitespace-only stored id also falls back to the object's id.
            return string.IsNullOrWhiteSpace(id) ? fallbackId : id;
        }

        /// <summary>
        /// 解析车辆当前应维护到占用快照中的路径边编号。
        /// </summary>
        private static string GetCurrentOccupyEdgeId(Car car)
        {
            string currEdgeId = ResolveResourceId(car.CurrEdgeId, car.CurrEdge?.Id);
            Edge currEdge = car.CurrEdge;
            // This applies only when the car's current node is the edge's start node and the car
            // lies within 0.01 of it in both X and Y; for example, a car at (10.000, 5.000) with
            // the start node at (10.005, 5.000) qualifies, and in any other case the current edge
            // id is returned.
            if (!(currEdge is { StartNode: { NodePosition: { } startPosition } startNode }
                && car.CurrNodeId == startNode.Id
                && Math.Abs(car.X - startPosition.X) < 0.01
                && Math.Abs(car.Y - startPosition.Y) < 0.01))
            {
                return currEdgeId;
            }

            // The car's route entries for this edge decide the result: any entry that is not
            // "Next" returns the edge at once.
            bool hasFollowingEdge = false;
            foreach (CarEdge carEdge in car.CarEdges)
            {
                if (ResolveResourceId(carEdge.EdgeId, carEdge.Edge?.Id) != currEdgeId)
                {
                    continue;
                }

                if (carEdge.Type != "Next")
                {
                    return currEdgeId;
                }

                hasFollowingEdge = true;
            }

            // Null is returned only when the edge appears in the route and every entry for it is
            // "Next", meaning the car has not entered it yet; an edge not in the route is still
            // claimed.
            return hasFollowingEdge ? null : currEdgeId;
        }

        /// <summary>
        /// 资源首次出现时记录车辆；不同车辆共享同一资源时按当前占用方决定归属，其余车辆转入冲突集合。
        /// </summary>
        private static void AddOccupyCandidate<TResource>(
            Dictionary<string, Car> lookup,
            string resourceId,
            IReadOnlyDictionary<string, TResource> resourcesById,
            Car car,
            HashSet<string> conflictCarIds)
            where TResource : class
        {
            // Blank ids and ids missing from the global index are dropped, so resources that no
            // longer exist are never claimed.
            if (string.IsNullOrWhiteSpace(resourceId)
                || !resourcesById.TryGetValue(resourceId, out TResource resource))
            {
                return;
            }

            // The same car claiming a resource twice (for example, as its current node and as a
            // "Curr" route node) is not a clash.
            if (lookup.TryGetValue(resourceId, out Car existingCar))
            {
                if (!CarStateHelper.IsSameCar(existingCar, car))
                {
                    // The recorded owner decides only when both cars currently sit on that
                    // occupied resource; the owner keeps it and only the other car is marked as
                    // conflicting.
                    string currentOwnerId = SharedCurrentOwner(resource, existingCar, car);
                    if (currentOwnerId == existingCar.Id || currentOwnerId == car.Id)
                    {
                        if (currentOwnerId == car.Id)
                        {
                            lookup[resourceId] = car;
                            conflictCarIds.Add(existingCar.Id);
                        }
                        else
                        {
                            conflictCarIds.Add(car.Id);
                        }

                        return;
                    }

                    // With no deciding owner, the first car keeps the lookup entry and both cars
                    // are marked as conflicting; for example, two cars both claiming a free node
                    // n1 as a "Curr" route node leaves n1 with the first car, with both cars
                    // marked.
                    conflictCarIds.Add(existingCar.Id);
                    conflictCarIds.Add(car.Id);
                }

                return;
            }

            lookup[resourceId] = car;
        }

        /// <summary>
        /// 两车当前均位于同一已占用节点或边时，返回资源记录的占用车辆编号；否则返回空。
        /// </summary>
        private static string SharedCurrentOwner(object resource, Car first, Car second)
        {
            // Both cars must report this node as their current node, and the node must already be
            // marked occupied.
            if (resource is Node node
                && node.IsOccupy
                && first.CurrNodeId == node.Id
                && second.CurrNodeId == node.Id)
            {
                // The stored owner id is preferred, and the owner object's id is used when the
                // stored id is null.
                return node.OccupyCarId ?? node.OccupyCar?.Id;
            }

            // For edges, each car's current edge is worked out by GetCurrentOccupyEdgeId, so a car
            // still waiting at the start point does not count.
            if (resource is Edge edge
                && edge.IsOccupy
                && GetCurrentOccupyEdgeId(first) == edge.Id
                && GetCurrentOccupyEdgeId(second) == edge.Id)
            {
                return edge.OccupyCarId ?? edge.OccupyCar?.Id;
            }

            return null;
        }

        /// <summary>
        /// 将存在可恢复路线且未处于恢复流程的冲突车辆收拢到当前位置并标记为重新同步，返回是否有车辆被隔离。
        /// </summary>
        private bool IsolateOccupancyConflictsNoLock(IEnumerable<string> conflictCarIds)
        {
            bool isolated = false;
            foreach (string conflictCarId in conflictCarIds)
            {
                // Ids with no car in the index, disabled cars and cars with nothing beyond their
                // current node are skipped; collapsing those would not free anything.
                if (!CarById.TryGetValue(conflictCarId, out Car car)
                    || !car.IsEnable
                    || !HasRecoverableOccupyConflictRoute(car))
                {
                    continue;
                }

                // Cars already recovering or waiting for a replan keep their routes, so their
                // clash may remain in this pass.
                if (car.RecoveryState is "Recovering" or "ReplanPending")
                {
                    continue;
                }

                // The route is collapsed to the car's current position, and the car is flagged
                // dirty for update capture and for occupancy and traffic.
                car.RecoveryState = "Resyncing";
                car.CollapseRouteToCurrent();
                MarkCarUpdateCaptureDirtyNoLock(car.Id, true);
                MarkCarOccupyAndTrafficDirtyNoLock(car.Id);
                isolated = true;
            }

            // The dispatchable index is touched once, only when at least one car was isolated.
            if (isolated)
            {
                TouchDispatchableCarIndexNoLock();
            }

            return isolated;
        }

        /// <summary>
        /// 判断车辆是否持有超出当前节点的路线。
        /// </summary>
        private static bool HasRecoverableOccupyConflictRoute(Car car)
        {
            // False only when there is no current edge, no route edges, and at most one route
            // node, which is a "Curr" entry for the current node with the same object and id; an
            // empty node list with no edges also gives false.
            return car.CurrEdge != null
                || car.CarEdges.Count > 0
                || car.CarNodes.Count > 1
                || (car.CarNodes.Count == 1
                    && (car.CarNodes[0].Node != car.CurrNode
                    || car.CarNodes[0].NodeId != car.CurrNodeId
                    || car.CarNodes[0].Type != "Curr"));
        }

        /// <summary>
        /// 仅刷新指定车辆曾经持有或当前应持有的节点与边。
        /// </summary>
        /// <param name="car">当前运行时车辆。</param>
        /// <param name="now">写锁内统一拍摄时间。</param>
        private bool RefreshCarRouteOccupyNoLock(Car car, DateTime now)
        {
            // A disabled car only releases what it holds.
            if (!car.IsEnable)
            {
                return RemoveCarOccupyNoLock(car, now);
            }

            bool changed = EnsureOccupyLookupInitializedNoLock();
            int conflictRetryCount = 0;
            while (true)
            {
                // The id sets are collected again on each pass, from the car's state at that time.
                bool conflictDetected = false;
                HashSet<string> nodeIds = CollectCarOccupyNodeIds(car);
                HashSet<string> edgeIds = CollectCarOccupyEdgeIds(car);
                changed |= RefreshCarOccupyStateNoLock(
                    OccupyNodeLookup,
                    nodeIds,
                    car,
                    NodeById,
                    static (node, occupyCar) => CarStateHelper.IsOccupiedBy(node, occupyCar),
                    SetNodeOccupy,
                    NormalizeNodeOccupy,
                    ClearNodeOccupy,
                    now,
                    ref conflictDetected);
                // Edges are refreshed only when the node step found no conflict, so a conflict on
                // a node leaves edges untouched in that pass.
                if (!conflictDetected)
                {
                    changed |= RefreshCarOccupyStateNoLock(
                        OccupyEdgeLookup,
                        edgeIds,
                        car,
                        EdgeById,
                        static (edge, occupyCar) => CarStateHelper.IsOccupiedBy(edge, occupyCar),
                        SetEdgeOccupy,
                        NormalizeEdgeOccupy,
                        ClearEdgeOccupy,
                        now,
                        ref conflictDetected);
                }

                // At most one retry is made; a conflict that persists on the second pass returns
                // with changed set to true.
                if (!conflictDetected || conflictRetryCount >= 1)
                {
                    return changed;
                }

                changed = true;
                conflictRetryCount++;
            }
        }

        /// <summary>
        /// 收集当前车辆可能曾经或当前持有的节点编号，包含车辆当前节点。
        /// </summary>
        private static HashSet<string> CollectCarOccupyNodeIds(Car car)
        {
            // Stored ids are used as they are, without the object-id fallback that
            // AddOccupyCandidates uses.
            return CollectCarOccupyIds(
                car.CurrNodeId,
                car.CarNodes,
                carNode => carNode.Type == "Curr" ? carNode.NodeId : null);
        }

        /// <summary>
        /// 收集当前车辆可能曾经或当前持有的路径边编号，当前占用边单独纳入。
        /// </summary>
        private static HashSet<string> CollectCarOccupyEdgeIds(Car car)
        {
            return CollectCarOccupyIds(
                GetCurrentOccupyEdgeId(car),
                car.CarEdges,
                carEdge => carEdge.Type == "Curr" ? carEdge.EdgeId : null);
        }

        /// <summary>
        /// 合并当前资源与路线中的当前占用资源编号，供车辆级刷新按需读取目标资源。
        /// </summary>
        private static HashSet<string> CollectCarOccupyIds<TItem>(
            string currentId,
            IReadOnlyList<TItem> routeItems,
            Func<TItem, string> idSelector)
        {
            // The set is ordinal, so an id claimed both as the current resource and in the route
            // is counted once; blank ids are skipped.
            HashSet<string> ids = new(StringComparer.Ordinal);
            if (!string.IsNullOrWhiteSpace(currentId))
            {
                ids.Add(currentId);
            }

            for (int i = 0; i < routeItems.Count; i++)
            {
                string id = idSelector(routeItems[i]);
                if (!string.IsNullOrWhiteSpace(id))
                {
                    ids.Add(id);
                }
            }

            return ids;
        }

        /// <summary>
        /// 标记节点被指定车辆占用，并记录进入时间。
        /// </summary>
        private static void SetNodeOccupy(Node node, Car car, DateTime now)
        {
            // Setting a resource stamps a new enter time and clears the leave time; a car that
            // keeps a resource goes through the normalize step instead, so its original enter time
            // is kept.
            node.IsOccupy = true;
            node.OccupyCar = car;
            node.OccupyCarId = car.Id;
            node.CarEnterTime = now;
            node.CarLeaveTime = null;
        }

        /// <summary>
        /// 只规整节点的占用车辆引用，不改变进入或离开时间。
        /// </summary>
        /// <param name="node">需要保持占用身份的节点。</param>
        /// <param name="car">当前运行的占用车辆。</param>
        private static void NormalizeNodeOccupy(Node node, Car car)
        {
            // Used when the car already holds the node, so only the car reference and id are
            // refreshed.
            node.OccupyCar = car;
            node.OccupyCarId = car.Id;
        }

        /// <summary>
        /// 解除节点的占用标记，并记录离开时间。
        /// </summary>
        private static void ClearNodeOccupy(Node node, DateTime now)
        {
            // The enter time is left as it was, so after a clear the node still records when the
            // last car entered and when it left.
            node.IsOccupy = false;
            node.OccupyCar = null;
            node.OccupyCarId = null;
            node.CarLeaveTime = now;
        }

        /// <summary>
        /// 标记边被指定车辆占用，并记录进入时间。
        /// </summary>
        private static void SetEdgeOccupy(Edge edge, Car car, DateTime now)
        {
            // As with nodes, the enter time is set only when the edge is newly claimed.
            edge.IsOccupy = true;
            edge.OccupyCar = car;
            edge.OccupyCarId = car.Id;
            edge.CarEnterTime = now;
            edge.CarLeaveTime = null;
        }

        /// <summary>
        /// 只规整路径边的占用车辆引用，不改变进入或离开时间。
        /// </summary>
        /// <param name="edge">需要保持占用身份的路径边。</param>
        /// <param name="car">当前运行的占用车辆。</param>
        private static void NormalizeEdgeOccupy(Edge edge, Car car)
        {
            edge.OccupyCar = car;
            edge.OccupyCarId = car.Id;
        }

        /// <summary>
        /// 解除路径边的占用标记，并记录离开时间。
        /// </summary>
        private static void ClearEdgeOccupy(Edge edge, DateTime now)
        {
            // The enter time is kept and only the leave time is stamped.
            edge.IsOccupy = false;
            edge.OccupyCar = null;
            edge.OccupyCarId = null;
            edge.CarLeaveTime = now;
        }
    }
}
