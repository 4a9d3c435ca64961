/*
 * Rebuilds one consistent in-memory object graph after the data set is replaced, all under one
 * write lock. Lists are cleared of null entries and task children are put in sort order. Shared
 * instances are then swapped in from the id lookups, and every child gets back-links to its
 * parent. Links whose target cannot be resolved are dropped or have their id cleared. Cars,
 * instant actions, traffic entries and tasks are then bound to the graph. Last, the read snapshots
 * and capture state are marked dirty, so that readers rebuild from the new graph.
 */
using WELBEZO.Core.Helpers;
using WELBEZO.Data.Models.Base;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Flow;
using WELBEZO.Data.Models.Instant;
using Common.NETCore;
using Common.NETCore.Timing;
using Common.Service.Models;
using WELBEZO.Data.Models;
using System;
using System.Collections.Generic;
using System.Linq;

namespace WELBEZO.Core.Services.Data
{
    internal sealed partial class DataService
    {
        /// <summary>
        /// The steps run in dependency order. Nulls are trimmed first, so the loops below never
        /// dereference a null item. EnsureEntityLookupNoLock runs before any ById lookup is read.
        /// Zones, nodes and edges are bound before charges, standbys, avoids and cars resolve node
        /// references against them. Snapshots are invalidated only after every reference is final.
        /// </summary>
        internal void SetData()
            => CoreService.WriteLock(() =>
            {
                NormalizeRuntimeDataNoLock();
                EnsureEntityLookupNoLock();
                foreach (var map in Maps)
                {
                    foreach (var extend in map.MapExtends)
                    {
                        extend.Map = map;
                        extend.MapId = map.Id;
                    }
                }
                foreach (var zone in Zones)
                {
                    // Replaces each zone's node entries with the instances held in NodeById,
                    // matched by Id, so that a zone and the node list share one object per node.
                    ReplaceById(zone.Nodes, NodeById, node => node.Id);
                    // A zone-node link whose NodeId has no node in the lookup is removed. A
                    // surviving link gets its zone, its zone id and the resolved node written
                    // back.
                    zone.ZoneNodes.RemoveAll(link =>
                    {
                        if (!NodeById.TryGetValue(link.NodeId, out var node)) return true;
                        link.Zone = zone;
                        link.ZoneId = zone.Id;
                        link.Node = node;
                        return false;
                    });
                    foreach (var extend in zone.ZoneExtends)
                    {
                        extend.Zone = zone;
                        extend.ZoneId = zone.Id;
                    }
                }
                foreach (var node in Nodes)
                {
                    ReplaceById(node.Zones, ZoneById, zone => zone.Id);
                    // This mirrors the zone pass from the node side: a link whose ZoneId is not in
                    // ZoneById is removed.
                    node.ZoneNodes.RemoveAll(link =>
                    {
                        if (!ZoneById.TryGetValue(link.ZoneId, out var zone)) return true;
                        link.Node = node;
                        link.NodeId = node.Id;
                        link.Zone = zone;
                        return false;
                    });
                    // 点导航位等 one-to-one 计算对象需要父节点回指。
                    if (node.NodePosition is { } position)
                    {
                        position.Node = node;
                        position.NodeId = node.Id;
                    }
                    foreach (var action in node.NodeActions)
                    {
                        action.Node = node;
                        action.NodeId = node.Id;
                        foreach (var parameter in action.NodeActionParameters)
                        {
                            parameter.NodeAction = action;
                            parameter.ActionId = action.Id;
                        }
                    }
                    foreach (var extend in node.NodeExtends)
                    {
                        extend.Node = node;
                        extend.NodeId = node.Id;
                    }
                    ReplaceById(node.EdgeStartNodes, EdgeById, edge => edge.Id);
                    ReplaceById(node.EdgeEndNodes, EdgeById, edge => edge.Id);
                    ReplaceById(node.Charges, ChargeById, charge => charge.Id);
                    ReplaceById(node.Standbys, StandbyById, standby => standby.Id);
                    ReplaceById(node.Avoids, AvoidById, avoid => avoid.Id);
                }
                foreach (var edge in Edges)
                {
                    // When an endpoint cannot be resolved, its id becomes an empty string here.
                    // The charge, standby, avoid and car passes below set the id to null instead.
                    edge.StartNode = ResolveNodeReference(edge.StartNodeId, edge.StartNode);
                    edge.StartNodeId = edge.StartNode?.Id ?? string.Empty;
                    edge.EndNode = ResolveNodeReference(edge.EndNodeId, edge.EndNode);
                    edge.EndNodeId = edge.EndNode?.Id ?? string.Empty;
                    // 轨迹及其控制点回指所属边。
                    if (edge.Trajectory is { } trajectory)
                    {
                        trajectory.Edge = edge;
                        trajectory.EdgeId = edge.Id;
                        foreach (var controlPoint in trajectory.ControlPoints)
                        {
                            controlPoint.Trajectory = trajectory;
                            controlPoint.TrajectoryId = trajectory.Id;
                        }
                    }
                    foreach (var action in edge.EdgeActions)
                    {
                        action.Edge = edge;
                        action.EdgeId = edge.Id;
                        foreach (var parameter in action.EdgeActionParameters)
                        {
                            parameter.EdgeAction = action;
                            parameter.ActionId = action.Id;
                        }
                    }
                    foreach (var extend in edge.EdgeExtends)
                    {
                        extend.Edge = edge;
                        extend.EdgeId = edge.Id;
                    }
                }
                // This runs after both the zone pass and the edge pass, so it receives the rebound
                // zone and edge instances.
                CarStateHelper.BindAreas(null, Zones, Edges);
                foreach (var charge in Charges)
                {
                    charge.Node = ResolveNodeReference(charge.NodeId, charge.Node);
                    charge.NodeId = charge.Node?.Id;
                }
                foreach (var standby in Standbys)
                {
                    standby.Node = ResolveNodeReference(standby.NodeId, standby.Node);
                    standby.NodeId = standby.Node?.Id;
                }
                foreach (var avoid in Avoids)
                {
                    avoid.Node = ResolveNodeReference(avoid.NodeId, avoid.Node);
                    avoid.NodeId = avoid.Node?.Id;
                }
                // Cars are bound before AttachRuntimeReferencesNoLock, so the actions and traffic
                // entries it resolves point at normalized cars.
                foreach (var car in Cars)
                    SetCarNoLock(car);
                // Holds only the traffic entries whose car links changed or that were finished;
                // the loop at the end uses this list.
                var carTraffics = AttachRuntimeReferencesNoLock();
                FaultInvalidActiveTaskTargetsNoLock();
                InvalidateStaticReadSnapshotNoLock();
                InvalidateRuntimeReadSnapshotNoLock(RuntimeReadSnapshotDirtyFlags.All);
                RebuildRuntimeStateNoLock();
                // A disabled car loses its capture state, which is then marked dirty again. Its
                // next capture therefore starts from scratch and does not diff against data from
                // before the replacement.
                foreach (var car in Cars)
                {
                    if (!car.IsEnable)
                    {
                        RemoveCarUpdateCaptureStateNoLock(car.Id, true);
                        MarkCarUpdateCaptureDirtyNoLock(car.Id);
                    }
                }
                foreach (var carTraffic in carTraffics)
                {
                    // 整体数据替换会重建运行对象，旧运行对象的缩小帧状态不能随引用丢失。
                    TrafficCaptureById.Remove(carTraffic.Id);
                    MarkCarTrafficUpdateCaptureDirtyNoLock(carTraffic.Id);
                }
            });

        /// <summary>
        /// Top-level lists are trimmed before their children are visited. The child loops index
        /// into those lists and read members of each item, so a null entry would throw there.
        /// </summary>
        private void NormalizeRuntimeDataNoLock()
        {
            TrimNullItems(Zones);
            TrimNullItems(Nodes);
            TrimNullItems(Edges);
            TrimNullItems(Cars);
            TrimNullItems(Standbys);
            TrimNullItems(Charges);
            TrimNullItems(Avoids);
            TrimNullItems(TaskTemplates);
            TrimNullItems(CarInstantActions);
            TrimNullItems(TaskInstances);
            TrimNullItems(CarTraffics);
            // Index loops walk the lists that were just trimmed, so every element is non-null.
            for (var i = 0; i < TaskTemplates.Count; i++)
                NormalizeTaskTemplateChildrenNoLock(TaskTemplates[i]);
            for (var i = 0; i < CarInstantActions.Count; i++)
                TrimNullItems(CarInstantActions[i].CarInstantParameters);
            for (var i = 0; i < TaskInstances.Count; i++)
                NormalizeTaskInstanceChildrenNoLock(TaskInstances[i]);
        }

        /// <summary>
        /// Processes are trimmed before they are sorted, because SortChildren compares elements and
        /// cannot handle nulls. Actions are handled the same way inside each process. Parameters
        /// are only trimmed, never sorted.
        /// </summary>
        private static void NormalizeTaskTemplateChildrenNoLock(TaskTemplate taskTemplate)
        {
            TrimNullItems(taskTemplate.TaskTemplateProcesses);
            SortChildren(taskTemplate.TaskTemplateProcesses);
            for (var i = 0; i < taskTemplate.TaskTemplateProcesses.Count; i++)
            {
                var process = taskTemplate.TaskTemplateProcesses[i];
                TrimNullItems(process.TaskTemplateActions);
                SortChildren(process.TaskTemplateActions);
                for (var actionIndex = 0; actionIndex < process.TaskTemplateActions.Count; actionIndex++)
                    TrimNullItems(process.TaskTemplateActions[actionIndex].TaskTemplateParameters);
            }
        }

        /// <summary>
        /// Null removal runs through every level before sorting starts. This differs from the
        /// template path, which sorts each level right after trimming it.
        /// </summary>
        private static void NormalizeTaskInstanceChildrenNoLock(TaskInstance taskInstance)
        {
            TrimNullItems(taskInstance.TaskInstanceProcesses);
            for (var i = 0; i < taskInstance.TaskInstanceProcesses.Count; i++)
            {
                var process = taskInstance.TaskInstanceProcesses[i];
                TrimNullItems(process.TaskInstanceActions);
                for (var actionIndex = 0; actionIndex < process.TaskInstanceActions.Count; actionIndex++)
                    TrimNullItems(process.TaskInstanceActions[actionIndex].TaskInstanceParameters);
            }
            SortTaskInstanceChildrenNoLock(taskInstance);
        }

        /// <summary>
        /// 加载、替换快照或刷新任务聚合后保持流程保存顺序和动作执行顺序稳定。
        /// 已经有序的集合直接跳过排序。
        /// </summary>
        internal static void SortTaskInstanceChildrenNoLock(TaskInstance task)
        {
            // Only processes and their actions are sorted; parameters keep their loaded order.
            SortChildren(task.TaskInstanceProcesses);
            foreach (var process in task.TaskInstanceProcesses)
                SortChildren(process.TaskInstanceActions);
        }

        /// <summary>
        /// Checks adjacent pairs with CompareBySortNumber and sorts the whole list at the first
        /// pair that is out of order, then returns. Example: sort numbers [1, 3, 2] pass at index 1
        /// (1 vs 3) and fail at index 2 (3 vs 2), which triggers one full sort. Lists with zero or
        /// one item are never sorted.
        /// </summary>
        internal static void SortChildren<T>(List<T> items) where T : SyncModel
        {
            for (var index = 1; index < items.Count; index++)
            {
                if (CompareBySortNumber(items[index - 1], items[index]) > 0)
                {
                    items.Sort(CompareBySortNumber);
                    return;
                }
            }
        }

        /// <summary>统一删除运行态列表和嵌套集合中的空引用，避免单条脏数据中断初始化或同步。</summary>
        private static void TrimNullItems<T>(List<T> items) where T : class
            => items.RemoveAll(item => item == null!);

        /// <summary>
        /// Only sets flags; the snapshot is rebuilt wherever these flags are read. Both flags are
        /// set here and are never cleared in this code.
        /// </summary>
        private void InvalidateStaticReadSnapshotNoLock()
        {
            _monitorDirty = true;
            IsStaticReadSnapshotDirty = true;
        }

        /// <summary>
        /// When the static snapshot is still clean, it is replaced by a copy made with a record
        /// "with" expression. The values stay the same, but the instance reference is new. When the
        /// snapshot is already dirty, the copy is skipped.
        /// </summary>
        internal void TouchResourceStateNoLock()
        {
            _monitorDirty = true;
            if (!IsStaticReadSnapshotDirty)
                CachedStaticReadSnapshot = CachedStaticReadSnapshot with { };
        }

        private void InvalidateRuntimeReadSnapshotNoLock(RuntimeReadSnapshotDirtyFlags flags)
        {
            // The monitor flag is only ever raised here, never cleared. It is raised when flags
            // contains a car-related bit: Cars, EnabledCars or CarRecords.
            _monitorDirty |= (flags & (RuntimeReadSnapshotDirtyFlags.Cars | RuntimeReadSnapshotDirtyFlags.EnabledCars | RuntimeReadSnapshotDirtyFlags.CarRecords)) != 0;
            // Dirty bits build up across calls. Passing a subset adds bits and never removes bits
            // set earlier.
            RuntimeReadSnapshotDirtyState |= flags;
            // Example: flags holding only TaskInstances leaves _monitorDirty unchanged but
            // increments _taskHealthVersion by one.
            if ((flags & RuntimeReadSnapshotDirtyFlags.TaskInstances) != 0)
                _taskHealthVersion++;
        }

        /// <summary>
        /// Binds one car to the current graph. Null links are trimmed before any link is resolved.
        /// A disabled car is taken off the map before its node references are resolved. Unresolved
        /// node and edge references end up with a null id. The route signature and the route
        /// reference index are refreshed only after every reference is final.
        /// </summary>
        internal void SetCarNoLock(Car car)
        {
            _monitorDirty = true;
            TrimCarLinks(car);
            InvalidateCarExecutionNoLock(car.Id);
            MarkCarUpdateCaptureDirtyNoLock(car.Id);
            // RemoveCarFromMapNoLock clears PrevNode and CurrNode together with their ids. The
            // resolution below then starts from those cleared values.
            if (!car.IsEnable)
                RemoveCarFromMapNoLock(car);
            car.CarType = ResolveCarType(car.CarTypeId, car.CarType);
            foreach (var extend in car.CarExtends)
            {
                extend.Car = car;
                extend.CarId = car.Id;
            }
            if (car.CarType is { } carType)
            {
                foreach (var action in carType.CarActions)
                {
                    action.CarType = carType;
                    action.CarTypeId = carType.Id;
                }
            }
            car.PrevNode = ResolveNodeReference(car.PrevNodeId, car.PrevNode);
            car.PrevNodeId = car.PrevNode?.Id;
            car.CurrNode = ResolveNodeReference(car.CurrNodeId, car.CurrNode);
            car.CurrNodeId = car.CurrNode?.Id;
            car.NextNode = ResolveNodeReference(car.NextNodeId, car.NextNode);
            car.NextNodeId = car.NextNode?.Id;
            car.StartNode = ResolveNodeReference(car.StartNodeId, car.StartNode);
            car.StartNodeId = car.StartNode?.Id;
            car.EndNode = ResolveNodeReference(car.EndNodeId, car.EndNode);
            car.EndNodeId = car.EndNode?.Id;
            // Edges go through ResolveRouteEdge, not plain edge resolution. An edge that exists
            // but lacks a usable start or end node is therefore treated as missing, and its id is
            // cleared.
            car.PrevEdge = ResolveRouteEdge(car.PrevEdgeId, car.PrevEdge);
            car.PrevEdgeId = car.PrevEdge?.Id;
            car.CurrEdge = ResolveRouteEdge(car.CurrEdgeId, car.CurrEdge);
            car.CurrEdgeId = car.CurrEdge?.Id;
            car.NextEdge = ResolveRouteEdge(car.NextEdgeId, car.NextEdge);
            car.NextEdgeId = car.NextEdge?.Id;
            car.StartEdge = ResolveRouteEdge(car.StartEdgeId, car.StartEdge);
            car.StartEdgeId = car.StartEdge?.Id;
            car.EndEdge = ResolveRouteEdge(car.EndEdgeId, car.EndEdge);
            car.EndEdgeId = car.EndEdge?.Id;
            // Runs after CurrNode is resolved, because the route validation inside it compares the
            // car's CurrNode with its route nodes.
            NormalizeCarTargetsNoLock(car);
            car.RefreshRouteSignature();
            SyncCarRouteReferenceIndexNoLock(car);
        }

        internal void RemoveCarFromMapNoLock(Car car)
        {
            // Uses the current and next node and edge ids before they are cleared below. Reversing
            // these two steps would pass nulls and leave the other cars that reference this route
            // unmarked.
            MarkCarsReferencingRouteDirtyNoLock(car.CurrNodeId, car.NextNodeId, car.CurrEdgeId, car.NextEdgeId);
            car.PrevNode = car.CurrNode = null;
            car.PrevNodeId = car.CurrNodeId = null;
            car.CollapseRouteToCurrent();
            car.X = car.Y = car.Theta = car.Speed = 0;
            car.IsOnline = false;
            car.CarOrder = car.CarState = car.WaitReason = null;
            // The car is left offline at zero position and speed, and its order, state and wait
            // reason are cleared.
            car.RecoveryState = "Recovering";
            MarkCarUpdateCaptureDirtyNoLock(car.Id);
        }

        private void NormalizeCarTargetsNoLock(Car car)
        {
            NormalizeCarChargeLinksNoLock(car);
            NormalizeCarStandbyLinksNoLock(car);
            NormalizeCarAvoidLinksNoLock(car);
            NormalizeCarRouteNoLock(car);
        }

        private static void TrimCarLinks(Car car)
        {
            TrimNullItems(car.CarCharges);
            TrimNullItems(car.CarStandbys);
            TrimNullItems(car.CarAvoids);
            TrimNullItems(car.CarNodes);
            TrimNullItems(car.CarEdges);
        }

        /// <summary>
        /// Each car-charge link is either removed, when its charge cannot be resolved, or rewritten
        /// with the car, the charge and both ids. The standby and avoid passes below follow the
        /// same rule.
        /// </summary>
        private void NormalizeCarChargeLinksNoLock(Car car)
            => car.CarCharges.RemoveAll(carCharge =>
            {
                var charge = ResolveChargeReference(carCharge.ChargeId, carCharge.Charge);
                if (charge == null) return true;
                carCharge.Car = car;
                carCharge.CarId = car.Id;
                carCharge.Charge = charge;
                carCharge.ChargeId = charge.Id;
                return false;
            });

        private void NormalizeCarStandbyLinksNoLock(Car car)
            => car.CarStandbys.RemoveAll(carStandby =>
            {
                var standby = ResolveStandbyReference(carStandby.StandbyId, carStandby.Standby);
                if (standby == null) return true;
                carStandby.Car = car;
                carStandby.CarId = car.Id;
                carStandby.Standby = standby;
                carStandby.StandbyId = standby.Id;
                return false;
            });

        private void NormalizeCarAvoidLinksNoLock(Car car)
            => car.CarAvoids.RemoveAll(carAvoid =>
            {
                var avoid = ResolveAvoidReference(carAvoid.AvoidId, carAvoid.Avoid);
                if (avoid == null) return true;
                carAvoid.Car = car;
                carAvoid.CarId = car.Id;
                carAvoid.Avoid = avoid;
                carAvoid.AvoidId = avoid.Id;
                return false;
            });

        private void NormalizeCarRouteNoLock(Car car)
        {
            // Whether the car had route links is taken before pruning. A car that started with no
            // links is never collapsed. A car that had links is collapsed if pruning leaves a
            // shape that is not a valid path.
            var hadRouteLinks = car.CarNodes.Count != 0 || car.CarEdges.Count != 0;
            NormalizeCarNodesNoLock(car);
            NormalizeCarEdgesNoLock(car);
            if (hadRouteLinks && !IsValidCarRoute(car))
                car.CollapseRouteToCurrent();
        }

        private void NormalizeCarNodesNoLock(Car car)
            => car.CarNodes.RemoveAll(carNode =>
            {
                var node = ResolveNodeReference(carNode.NodeId, carNode.Node);
                if (node == null) return true;
                carNode.Car = car;
                carNode.CarId = car.Id;
                carNode.Node = node;
                carNode.NodeId = node.Id;
                return false;
            });

        private void NormalizeCarEdgesNoLock(Car car)
            => car.CarEdges.RemoveAll(carEdge =>
            {
                var edge = ResolveRouteEdge(carEdge.EdgeId, carEdge.Edge);
                if (edge == null) return true;
                carEdge.Car = car;
                carEdge.CarId = car.Id;
                carEdge.Edge = edge;
                carEdge.EdgeId = edge.Id;
                return false;
            });

        private static bool IsValidCarRoute(Car car)
        {
            if (car.CarNodes.Count == 0) return car.CarEdges.Count == 0;
            // A route with nodes but no edges is valid only when it holds a single node and that
            // node is the car's CurrNode. Example: nodes [A, B] after an edge was pruned fail this
            // check, so the route collapses.
            if (car.CarEdges.Count == 0) return car.CarNodes.Count == 1 && (BaseModel?)car.CurrNode == (BaseModel?)car.CarNodes[0].Node;
            // A valid path has exactly one more node than it has edges. Edge i must start at node
            // i and end at node i+1. Example: nodes [A, B, C] with edges A→B and B→C pass; with
            // edges A→B and C→B, the check fails at i = 1.
            if (car.CarNodes.Count != car.CarEdges.Count + 1) return false;
            for (var i = 0; i < car.CarEdges.Count; i++)
            {
                // The null-forgiving operator is backed by NormalizeCarEdgesNoLock, which removed
                // every link whose edge failed resolution.
                var edge = car.CarEdges[i].Edge!;
                if (!IsValidRouteEdge(edge) || (BaseModel?)car.CarNodes[i].Node != (BaseModel?)edge.StartNode || (BaseModel?)car.CarNodes[i + 1].Node != (BaseModel?)edge.EndNode)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// An edge is usable only when both end nodes are set and both node ids are non-blank. A
        /// blank id is null, empty or whitespace.
        /// </summary>
        private static bool IsValidRouteEdge(Edge? edge)
            => edge is not null && edge.StartNode is not null && edge.EndNode is not null &&
               !string.IsNullOrWhiteSpace(edge.StartNode.Id) && !string.IsNullOrWhiteSpace(edge.EndNode.Id);

        private Edge? ResolveRouteEdge(string? id, Edge? fallback)
        {
            var edge = ResolveEdgeReference(id, fallback);
            return IsValidRouteEdge(edge) ? edge : null;
        }

        /// <summary>
        /// Binds instant actions first, then traffic entries, then task templates, then task
        /// instances. Returns the traffic entries that SetData must reset in capture state.
        /// </summary>
        private List<CarTraffic> AttachRuntimeReferencesNoLock()
        {
            foreach (var action in CarInstantActions)
            {
                action.Car = ResolveCarReferenceNoLock(action.CarId);
                // When the car cannot be resolved, the action keeps its original CarId rather than
                // having it cleared. Other references in this class are cleared in that case.
                action.CarId = action.Car?.Id ?? action.CarId;
                foreach (var parameter in action.CarInstantParameters)
                {
                    parameter.CarInstantAction = action;
                    parameter.ActionId = action.Id;
                    // A null parameter key becomes an empty string. Other keys have surrounding
                    // whitespace removed.
                    parameter.Key = parameter.Key?.Trim() ?? string.Empty;
                    // Raises the action's UpdateAt to the latest UpdateAt among its parameters,
                    // and never lowers it. Example: an action at 10:00 with a parameter at 10:05
                    // ends at 10:05.
                    if (parameter.UpdateAt > action.UpdateAt) action.UpdateAt = parameter.UpdateAt;
                }
            }
            var carTraffics = AttachCarTrafficReferencesNoLock();
            AttachTaskTemplateReferencesNoLock();
            foreach (var task in TaskInstances)
                AttachTaskInstanceRuntimeReferencesNoLock(task);
            return carTraffics;
        }

        private List<CarTraffic> AttachCarTrafficReferencesNoLock()
        {
            List<CarTraffic>? normalizedTrafficEntries = null;
            // The clock is read once, so every traffic entry finished in this pass gets the same
            // timestamp.
            var carTrafficNow = Clock.Now;
            for (var i = 0; i < CarTraffics.Count; i++)
            {
                var carTraffic = CarTraffics[i];
                var fromCar = ResolveCarReferenceNoLock(carTraffic.FromCarId);
                var toCar = ResolveCarReferenceNoLock(carTraffic.ToCarId);
                // The car links, ids and codes are not overwritten on this path. The entry is
                // reported only when TryFinishTraffic returns true.
                if (fromCar == null || toCar == null)
                {
                    // 交通关联的车辆被删除后按自然结束处理，并保留原车编号展示。
                    if (TryFinishTraffic(carTraffic, carTrafficNow))
                    {
                        normalizedTrafficEntries ??= [];
                        normalizedTrafficEntries.Add(carTraffic);
                    }
                    continue;
                }
                // The change check compares the stored ids and codes with the resolved cars before
                // they are overwritten. An entry whose values already match is rebound but not
                // reported.
                var changed = carTraffic.FromCarId != fromCar.Id || carTraffic.ToCarId != toCar.Id ||
                    carTraffic.FromCarCode != fromCar.Code || carTraffic.ToCarCode != toCar.Code;
                carTraffic.FromCar = fromCar;
                carTraffic.FromCarId = fromCar.Id;
                carTraffic.ToCar = toCar;
                carTraffic.ToCarId = toCar.Id;
                carTraffic.FromCarCode = fromCar.Code;
                carTraffic.ToCarCode = toCar.Code;
                if (changed)
                {
                    // The result list is created only when the first entry needs reporting.
                    normalizedTrafficEntries ??= [];
                    normalizedTrafficEntries.Add(carTraffic);
                }
            }
            // When nothing changed, a new empty list is returned, so callers can always iterate
            // the result without a null check.
            return normalizedTrafficEntries ?? [];
        }
    }
}
