/*
 * Recovers a car's current task route after a restart. The target node of the task's current
 * process comes from its Node, or else from its Edge's end node. If the car already stands on that
 * node, the route is cleared and the task resume is completed. Otherwise the route is either
 * rebuilt or checked against the target node. On success the current edge and occupancy are
 * refreshed; on failure the route is converged to the current position in a "Resyncing" state.
 * RecoveryExecutionContext carries the CarService, Car and shared occupancy state through these
 * steps, and the topology checks compare ids with a fallback to the linked objects.
 */
using WELBEZO.Boot;
using WELBEZO.Boot.Services.Cars;
using WELBEZO.Core;
using WELBEZO.Core.Extensions;
using WELBEZO.Core.Helpers;
using WELBEZO.Core.Models;
using WELBEZO.Core.Services;
using WELBEZO.Data;
using WELBEZO.Data.Dtos.Base;
using WELBEZO.Data.Dtos.Data;
using WELBEZO.Data.Dtos.Flow;
using WELBEZO.Data.Dtos.Instant;
using WELBEZO.Data.Models.Base;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Flow;
using WELBEZO.Data.Models.Instant;
using WELBEZO.Data.Services;
using WELBEZO.Data.Services.Runtime.Interfaces;
using Common.Mapping;
using Common.Service;
using Microsoft.Extensions.Logging;
using System;
using System.Buffers;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Sockets;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.Loader;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Threading;
using System.Threading.Channels;

namespace WELBEZO.Boot.Services
{
    /// <summary>
    /// BootService
    /// </summary>
    public partial class BootService : CoreService, IAsyncDisposable, IBootService, ICoreService
    {
        /// <summary>
        /// 解析当前子任务的恢复目标站点；目标站点缺失时收敛残留路线并返回空。
        /// </summary>
        private Node ResolveRecoveryTargetNodeForProcess(RecoveryExecutionContext context,
                TaskInstance taskInstance,
                TaskInstanceProcess taskInstanceProcess)
        {
            // The fallback to the edge's end node happens inside ResolveRecoveryTargetNode, so a
            // null here means the process has neither a Node nor an Edge.
            Node targetNode = ResolveRecoveryTargetNode(taskInstanceProcess);
            if (targetNode is null)
            {
                // With no target there is nothing to recover toward, so the leftover route is
                // converged with a Warning log and the caller receives null as its signal to stop.
                ConvergeRecoveredRoute(context,
                    "Resyncing",
                    LogLevel.Warning,
                    "车辆[{CarCode}] 任务实例[{TaskCode}] 子任务[{ProcessCode}] 缺少目标站点，已清理残留路线。",
                    context.Car.Code,
                    taskInstance.Code,
                    taskInstanceProcess.Code);
                return null;
            }

            return targetNode;
        }

        /// <summary>
        /// 解析恢复子任务的目标站点；站点字段缺失时按边的终点恢复。
        /// </summary>
        private static Node ResolveRecoveryTargetNode(TaskInstanceProcess taskInstanceProcess)
        {
            Node targetNode = taskInstanceProcess.Node;
            if (targetNode is null)
            {
                Edge targetEdge = taskInstanceProcess.Edge;
                if (targetEdge is null)
                {
                    return null;
                }

                targetNode = targetEdge.EndNode;
            }

            return targetNode;
        }

        /// <summary>
        /// 当前位置已经等于恢复子任务目标站点时，清空当前路线并完成任务恢复；
        /// 运行中的避让任务若存在被自动中断的等待任务，则重新执行车辆流程。
        /// </summary>
        private bool TryCompleteRecoveryAtCurrentTargetNode(RecoveryExecutionContext context,
                TaskInstance taskInstance,
                TaskInstanceProcess taskInstanceProcess,
                Node targetNode)
        {
            // Returns false when the car is not on the target node, so the caller can go on to
            // route recovery instead.
            if (context.Car.CurrNode != targetNode)
            {
                return false;
            }

            // The node is kept in a local before ResetRecoveredCurrentRoute runs, so the log
            // reports the position that matched the target.
            Node recoveredCurrNode = context.Car.CurrNode;
            ResetRecoveredCurrentRoute(context);
            Logger.LogInformation(
                "车辆[{CarCode}] 重启恢复完成：当前位置[{CurrNode}] 已对齐当前子任务终点[{TargetNode}]。",
                context.Car.Code,
                recoveredCurrNode.Code,
                targetNode.Code);
            CompleteRecoveredTaskResume(context,
                taskInstance);
            // This applies only when a running Avoid task is on a running process. Another task on
            // the same car that is auto-interrupted and in an interrupt-holding state triggers one
            // CarFlowService.Execute. For example, if tasks [avoid, A, B] and both A and B
            // qualify, the flow runs once for A and the loop breaks.
            if (string.Equals(taskInstance.Type, "Avoid", StringComparison.Ordinal) &&
                string.Equals(taskInstance.State, "Running", StringComparison.Ordinal) &&
                string.Equals(taskInstanceProcess.State, "Running", StringComparison.Ordinal))
            {
                for (int i = 0; i < context.Car.TaskInstances.Count; i++)
                {
                    TaskInstance waitingTaskInstance = context.Car.TaskInstances[i];
                    if (!ReferenceEquals(waitingTaskInstance, taskInstance) &&
                        waitingTaskInstance.IsAutoInterrupted() &&
                        waitingTaskInstance.IsInterruptHoldingState())
                    {
                        context.CarService.CarFlowService.Execute(context.Car);
                        break;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// 按当前任务状态重建或校验到目标站点的路线；
        /// 成功时收敛当前边并刷新占用，否则按当前位置收敛路线。
        /// </summary>
        private bool TryRecoverTaskRoute(RecoveryExecutionContext context,
                TaskInstanceProcess taskInstanceProcess,
                Node targetNode)
        {
            // With no current position no route can be checked, so this returns false without
            // converging anything.
            Node currNode = context.Car.CurrNode;
            if (currNode is null)
            {
                return false;
            }

            // Snapshots of the route signature and the end node id, taken before any rebuild.
            // ResolveRecoveredRouteStateText compares them afterwards to log whether the route was
            // aligned or rebuilt.
            ulong beforeRouteSignature = context.Car.EnsureRouteSignature();
            string beforeEndNodeId = context.Car.EndNodeId;
            TaskInstance currTaskInstance = context.Car.CurrTaskInstance;
            // A blocked child flow or a task in Distributed or Resumed state gets an explicit
            // rebuild to the process target. Every other state goes through SetTaskInstanceProcess
            // and a topology check.
            if (currTaskInstance is not null &&
                (currTaskInstance.IsChildFlowBlocked() ||
                 string.Equals(currTaskInstance.State, "Distributed", StringComparison.Ordinal) ||
                 string.Equals(currTaskInstance.State, "Resumed", StringComparison.Ordinal)))
            {
                if (!TryRebuildRouteToTaskProcessTarget(context.Car, taskInstanceProcess))
                {
                    ConvergeRecoveredRouteToCurrentPosition(context, targetNode.Code);
                    return false;
                }
            }
            else
            {
                // Records whether the process was Distributed before the first
                // SetTaskInstanceProcess call. If that call moves it to Running and it is still
                // the car's current process, a second call runs. Example: Distributed, then first
                // call gives Running, then the second call applies.
                bool shouldRefreshRunningProcess = string.Equals(taskInstanceProcess.State,
                    "Distributed",
                    StringComparison.Ordinal);
                SetTaskInstanceProcess(context.Car);
                if (shouldRefreshRunningProcess &&
                    string.Equals(taskInstanceProcess.State, "Running", StringComparison.Ordinal) &&
                    context.Car.CurrTaskInstanceProcess == taskInstanceProcess)
                {
                    SetTaskInstanceProcess(context.Car);
                }

                // This branch does not rebuild the route, so it must be validated; an inconsistent
                // route is converged to the current position.
                if (!IsRecoveryRouteTopologyConsistent(context.Car, targetNode))
                {
                    ConvergeRecoveredRouteToCurrentPosition(context, targetNode.Code);
                    return false;
                }
            }

            // This is checked after both branches, because the rebuild or SetTaskInstanceProcess
            // may have left the process in Faulting or Faulted. Such a process does not keep its
            // route.
            if (taskInstanceProcess.State is "Faulting" or "Faulted")
            {
                ConvergeRecoveredRouteToCurrentPosition(context, targetNode.Code);
                return false;
            }

            // Reached only with a valid route. The current edge is reset before occupancy is
            // refreshed, using the shared Occupy state from the context.
            ResetRecoveredCurrentEdge(context.Car);
            RefreshCarOccupy(context.Car,
                context.Occupy);
            Logger.LogInformation(
                "车辆[{CarCode}] 重启恢复完成：当前位置[{CurrNode}] 目标站点[{TargetNode}] 路线{RouteState}。",
                context.Car.Code,
                currNode.Code,
                targetNode.Code,
                ResolveRecoveredRouteStateText(context.Car, beforeRouteSignature, beforeEndNodeId));
            return true;
        }

        /// <summary>
        /// 无法重建到目标站点的路线时，按当前位置收敛路线并置为重同步状态，等待后续恢复重试。
        /// </summary>
        private void ConvergeRecoveredRouteToCurrentPosition(RecoveryExecutionContext context,
                string targetNodeCode)
        {
            // The log level depends on TryReportRecoveryWait: Warning when it returns true, Debug
            // otherwise. The route is converged either way.
            ConvergeRecoveredRoute(context,
                "Resyncing",
                context.CarService.TryReportRecoveryWait() ? LogLevel.Warning : LogLevel.Debug,
                "车辆[{CarCode}] 重启恢复时未能重建到目标站点[{TargetNode}]的路线，已按当前位置收敛路线并等待自动重试。",
                context.Car.Code,
                targetNodeCode);
        }

        /// <summary>
        /// 当前动作、子任务或任务实例任一处于 Faulting 时返回 true。
        /// </summary>
        private static bool HasFaultingRecoveryState(Car car)
        {
            // Null-conditional access makes a missing action, process or task instance compare
            // unequal to "Faulting", so it counts as not faulting.
            return string.Equals(car.CurrTaskInstanceAction?.State, "Faulting", StringComparison.Ordinal) ||
                   string.Equals(car.CurrTaskInstanceProcess?.State, "Faulting", StringComparison.Ordinal) ||
                   string.Equals(car.CurrTaskInstance?.State, "Faulting", StringComparison.Ordinal);
        }

        /// <summary>
        /// 路线签名与路尾均未变化时显示“已对齐”，否则显示“已重建”。
        /// </summary>
        private static string ResolveRecoveredRouteStateText(Car car,
                ulong beforeRouteSignature,
                string beforeEndNodeId)
        {
            // Both values must be unchanged to report aligned. For example, an equal signature
            // with a different EndNodeId reports rebuilt.
            return beforeRouteSignature == car.EnsureRouteSignature() &&
                   string.Equals(beforeEndNodeId, car.EndNodeId, StringComparison.Ordinal)
                ? "已对齐"
                : "已重建";
        }

        /// <summary>
        /// 只有恢复任务已经可靠保存过恢复检查点，且当前路尾仍属于本子任务目标时才允许保留路线。
        /// </summary>
        private static bool CanPreserveRecoveredRouteNoLock(Car car)
        {
            // All of these conditions must hold to preserve the route: a current node, a task with
            // a reliable recovery checkpoint, a resolvable target, the car not yet at the target,
            // the route ending at the target, and a consistent topology.
            if (car.CurrNode is null)
            {
                return false;
            }

            TaskInstance taskInstance = car.CurrTaskInstance;
            if (taskInstance is null ||
                !taskInstance.HasReliableRecoveryCheckpoint(car, out _))
            {
                return false;
            }

            // Falls back to ResolveRecoveryProcess(true) when the car has no current process
            // recorded.
            TaskInstanceProcess taskInstanceProcess = car.CurrTaskInstanceProcess ?? taskInstance.ResolveRecoveryProcess(true);
            Node targetNode = taskInstanceProcess is null
                ? null
                : ResolveRecoveryTargetNode(taskInstanceProcess);
            // A car already on the target has no route to keep, and a route whose EndNode is a
            // different node belongs to some other target.
            if (targetNode is null ||
                car.CurrNode == targetNode ||
                car.EndNode != targetNode)
            {
                return false;
            }

            return IsRecoveryRouteTopologyConsistent(car, targetNode);
        }

        /// <summary>
        /// 校验车辆路线的节点与边首尾相接、路尾为目标站点，且路线中包含当前位置。
        /// </summary>
        private static bool IsRecoveryRouteTopologyConsistent(Car car, Node targetNode)
        {
            // A chain of n nodes needs n-1 edges; for example, 3 nodes and 2 edges. The last
            // node's id, or its Node's id when the id is blank, must equal the target's Id.
            if (car.CarNodes.Count == 0 ||
                car.CarEdges.Count == 0 ||
                car.CarNodes.Count != car.CarEdges.Count + 1 ||
                !HasSameRuntimeId(car.CarNodes[^1].NodeId,
                    car.CarNodes[^1].Node?.Id,
                    targetNode.Id))
            {
                return false;
            }

            // The current position must appear somewhere in the route, matched by CurrNodeId or
            // CurrNode's Id.
            if (FindCarNodeIndex(car.CarNodes,
                    car.CurrNodeId,
                    car.CurrNode) < 0)
            {
                return false;
            }

            // Edge i must start at node i and end at node i+1. A missing Edge object fails the
            // whole check.
            for (int edgeIndex = 0; edgeIndex < car.CarEdges.Count; edgeIndex++)
            {
                Edge edge = car.CarEdges[edgeIndex].Edge;
                if (edge is null ||
                    !HasSameRuntimeId(car.CarNodes[edgeIndex].NodeId, car.CarNodes[edgeIndex].Node?.Id, edge.StartNodeId) ||
                    !HasSameRuntimeId(car.CarNodes[edgeIndex + 1].NodeId, car.CarNodes[edgeIndex + 1].Node?.Id, edge.EndNodeId))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// 在路线节点列表中定位当前位置，未找到时返回 -1。
        /// </summary>
        private static int FindCarNodeIndex(IReadOnlyList<CarNode> nodes,
                string nodeId,
                Node node)
        {
            // The expected id prefers nodeId over node.Id. If both are blank, no match is possible
            // and -1 is returned.
            string expectedNodeId = ResolveRuntimeId(nodeId, node?.Id);
            if (string.IsNullOrWhiteSpace(expectedNodeId))
            {
                return -1;
            }

            for (int i = 0; i < nodes.Count; i++)
            {
                // The first matching entry wins, so a node repeated in the route returns its
                // earliest index.
                if (HasSameRuntimeId(nodes[i].NodeId, nodes[i].Node?.Id, expectedNodeId))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// 优先使用显式 ID 字段，缺失时回退到关联对象的 ID 进行比较。
        /// </summary>
        private static bool HasSameRuntimeId(string id, string fallbackId, string expectedId)
        {
            // Uses an ordinal comparison. If both id and fallbackId are null, the resolved id is
            // null, which equals only a null expectedId.
            return string.Equals(ResolveRuntimeId(id, fallbackId), expectedId, StringComparison.Ordinal);
        }

        private static string ResolveRuntimeId(string id, string fallbackId)
        {
            // A null, empty or whitespace-only id counts as missing, and fallbackId is returned as
            // is.
            return string.IsNullOrWhiteSpace(id) ? fallbackId : id;
        }

        protected override void OnRuntimeStateCommitted()
        {
            // Each committed runtime state triggers a runtime capture request.
            RequestRuntimeCapture();
        }

        /// <summary>
        /// 车辆运行态同步状态。
        /// </summary>
        private readonly record struct CarRuntimeSyncState(string Id, bool IsEnable, string Type)
        {
            /// <summary>
            /// A null Id marks a car with no runtime record; IsEnable and Type carry no meaning
            /// then.
            /// </summary>
            internal bool Exists => Id is not null;
        }

        /// <summary>
        /// 字典项查找表：按编码与按值索引。
        /// </summary>
        private sealed record DictLookup(Dictionary<(string, string), RuntimeDictItem> ByCode,
                Dictionary<(string, int), RuntimeDictItem> ByValue);

        /// <summary>
        /// 单车互斥门。
        /// </summary>
        private sealed class CarGate
        {
            internal int Users;
            /// <summary>
            /// Initial and maximum count of 1 let only one holder in at a time.
            /// </summary>
            internal readonly SemaphoreSlim Semaphore = new SemaphoreSlim(1, 1);
        }

        /// <summary>
        /// 重启恢复执行上下文。
        /// </summary>
        private readonly record struct RecoveryExecutionContext(CarService CarService,
                Car Car,
                TaskInstanceHelper.OccupyState Occupy);

        /// <summary>
        /// 恢复状态更新结果。
        /// </summary>
        private readonly record struct RecoveryStateUpdate(bool Changed, bool RefreshDispatchableIndex);
    }
}
