/*
 * Answers the routing questions the dispatcher asks and also places a car along its current edge.
 * The routing questions are routes between nodes (direct, avoiding, two-segment and
 * multi-segment), the best car for a node, and the best standby, charge or avoid target for a car.
 * Each query first calls a CoreService override hook. A null answer falls through to default
 * resolution; a value means the hook's result is accepted only after it is revalidated against the
 * current static snapshot. Default routes map nodes to their snapshot instances, check CanPlan and
 * delegate to RoutePlanService. Car and target selection score each candidate as evaluator cost
 * plus path length, pruning candidates by a budget. The winner is rechecked inside
 * CoreService.ReadLock against the topology snapshot captured at the start, so a snapshot swap
 * during the search rejects the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common.Service.Models;
using WELBEZO.Core.Helpers;
using WELBEZO.Core.Extensions;
using WELBEZO.Core.Services.Data;
using WELBEZO.Data.Models.Base;
using WELBEZO.Data.Models.Data;
using Microsoft.Extensions.Logging;

namespace WELBEZO.Core.Services.Routes
{
    /// <summary>
    /// 路径检索服务
    /// </summary>
    internal sealed class RouteService
    {
        #region 属性

        /// <summary>
        /// Data access, locking, override hooks, task-constraint state and logging all go through
        /// this shared service.
        /// </summary>
        internal CoreService CoreService { get; }

        /// <summary>
        /// Supplies the default planners TryGetPlanRoute and TryGetAvoidPlanRoute that
        /// TryResolveRouteCore falls back to.
        /// </summary>
        internal RoutePlanService RoutePlanService { get; }

        #endregion 属性

        #region 构造函数

        internal RouteService(CoreService coreService)
        {
            CoreService = coreService;
            // Created after CoreService is assigned because it receives this instance as a
            // back-reference.
            RoutePlanService = new RoutePlanService(this);
        }

        #endregion 构造函数

        #region 内部方法

        internal RoutePlanHealthSnapshot GetRoutePlanHealthSnapshot()
        {
            return RoutePlanService.GetHealthSnapshot();
        }

        /// <summary>
        /// 单一路径检索
        /// <para>一次性检索，过程中路径拓扑关系发生变动，则无法检索成功</para>
        /// </summary>
        /// <param name="car">车辆信息</param>
        /// <param name="startNode">起点节点</param>
        /// <param name="endNode">终点节点</param>
        /// <param name="result">检索结果</param>
        /// <returns>检索结果（底层错误是继续抛出给外层 ThroughtJob 通用异常捕获）</returns>
        internal bool TryGetRoute(Car car, Node startNode, Node endNode, out Queue<Edge> result)
        {
            // OnTryGetRouteExecute may take over the query; otherwise TryResolveRouteCore plans
            // with TryGetPlanRoute. This method is also the segment planner for TryGetRoute2,
            // TryGetRoute3, TryGetCar, TryGetStandby and TryGetCharge, so those reach this hook
            // once per segment or candidate.
            return TryResolveRoute(car, startNode, endNode,
                CoreService.OnTryGetRouteExecute, RoutePlanService.TryGetPlanRoute, out result);
        }

        /// <summary>
        /// 单一避让路径检索
        /// <para>一次性检索，过程中路径拓扑关系发生变动，则无法检索成功</para>
        /// </summary>
        /// <param name="car">车辆信息</param>
        /// <param name="startNode">起点节点</param>
        /// <param name="endNode">终点节点</param>
        /// <param name="result">检索结果</param>
        /// <returns>检索结果（底层错误是继续抛出给外层 ThroughtJob 通用异常捕获）</returns>
        internal bool TryGetAvoidRoute(Car car, Node startNode, Node endNode, out Queue<Edge> result)
        {
            // Same flow as TryGetRoute with the avoid hook and planner. It serves as the segment
            // planner for TryGetAvoidRoute2, TryGetAvoidRoute3 and TryGetAvoid.
            return TryResolveRoute(car, startNode, endNode,
                CoreService.OnTryGetAvoidRouteExecute, RoutePlanService.TryGetAvoidPlanRoute, out result);
        }

        /// <summary>
        /// 两段路径检索
        /// <para>一次性检索，过程中路径拓扑关系发生变动，则无法检索成功</para>
        /// <para>两段路径独立算最优，不是端到端最优解</para>
        /// </summary>
        /// <param name="car">车辆信息</param>
        /// <param name="startNode">起点节点</param>
        /// <param name="middleNode">中间节点</param>
        /// <param name="endNode">终点节点</param>
        /// <param name="result">检索结果</param>
        /// <returns>检索结果（底层错误是继续抛出给外层 ThroughtJob 通用异常捕获）</returns>
        internal bool TryGetRoute2(Car car, Node startNode, Node middleNode, Node endNode, out Queue<Edge> result)
        {
            // Passes TryGetRoute, not the raw planner, so each of the two segments can still be
            // overridden by the single-route hook when the two-segment hook returns null.
            return TryResolveRoute2(car, startNode, middleNode, endNode,
                CoreService.OnTryGetRoute2Execute, TryGetRoute, out result);
        }

        /// <summary>
        /// 两段避让路径检索
        /// <para>一次性检索，过程中路径拓扑关系发生变动，则无法检索成功</para>
        /// </summary>
        /// <param name="car">车辆信息</param>
        /// <param name="startNode">起点节点</param>
        /// <param name="middleNode">中间节点</param>
        /// <param name="endNode">终点节点</param>
        /// <param name="result">检索结果</param>
        /// <returns>检索结果（底层错误是继续抛出给外层 ThroughtJob 通用异常捕获）</returns>
        internal bool TryGetAvoidRoute2(Car car, Node startNode, Node middleNode, Node endNode, out Queue<Edge> result)
        {
            return TryResolveRoute2(car, startNode, middleNode, endNode,
                CoreService.OnTryGetAvoidRoute2Execute, TryGetAvoidRoute, out result);
        }

        /// <summary>
        /// Shares TryResolveRouteSequence's flow but uses the two-node hook signature. In both
        /// branches middleNode and endNode act as ordered waypoints, so any accepted route must
        /// pass through the middle node before ending at the end node.
        /// </summary>
        private bool TryResolveRoute2(Car car, Node startNode, Node middleNode, Node endNode,
            TryGetRoute2OverrideHandler overrideHandler, TryGetRouteHandler routeHandler, out Queue<Edge> result)
        {
            result = null;

            if (car == null || startNode == null || middleNode == null || endNode == null)
            {
                return false;
            }

            // The hook may fill result through ref; it is read only when the hook returns a value.
            var overrideResult = overrideHandler(car, startNode, middleNode, endNode, ref result);
            if (!overrideResult.HasValue)
            {
                // Fallback treats the call as a two-stop sequence: start to middle, then the
                // middle's snapshot instance to end.
                return TryResolveRouteSequenceCore(car, startNode, new[] { middleNode, endNode }, routeHandler, out result);
            }

            // A hook's route is still rejected if it skips the middle node, ends elsewhere, or
            // uses edges no longer present in the snapshot.
            return TryAcceptOverrideRoute(startNode, endNode, overrideResult.Value, ref result,
                new[] { middleNode, endNode });
        }

        /// <summary>
        /// 三段路径检索
        /// <para>一次性检索，过程中路径拓扑关系发生变动，则无法检索成功</para>
        /// </summary>
        /// <param name="car">车辆信息</param>
        /// <param name="startNode">起点节点</param>
        /// <param name="endNodes">终点节点组</param>
        /// <param name="result">检索结果</param>
        /// <returns>检索结果（底层错误是继续抛出给外层 ThroughtJob 通用异常捕获）</returns>
        internal bool TryGetRoute3(Car car, Node startNode, Node[] endNodes, out Queue<Edge> result)
        {
            // endNodes may hold any positive number of stops visited in order; the last one is the
            // destination and every one is checked as a waypoint.
            return TryResolveRouteSequence(car, startNode, endNodes,
                CoreService.OnTryGetRoute3Execute, TryGetRoute, out result);
        }

        /// <summary>
        /// 三段避让路径检索
        /// <para>一次性检索，过程中路径拓扑关系发生变动，则无法检索成功</para>
        /// </summary>
        /// <param name="car">车辆信息</param>
        /// <param name="startNode">起点节点</param>
        /// <param name="endNodes">终点节点组</param>
        /// <param name="result">检索结果</param>
        /// <returns>检索结果（底层错误是继续抛出给外层 ThroughtJob 通用异常捕获）</returns>
        internal bool TryGetAvoidRoute3(Car car, Node startNode, Node[] endNodes, out Queue<Edge> result)
        {
            return TryResolveRouteSequence(car, startNode, endNodes,
                CoreService.OnTryGetAvoidRoute3Execute, TryGetAvoidRoute, out result);
        }

        /// <summary>
        /// 目标车辆检查
        /// <para>根据检索原则选择出最符合条件的车辆</para>
        /// </summary>
        /// <param name="node">节点模型</param>
        /// <param name="evaluator">自定义检索原则</param>
        /// <param name="result">检索结果</param>
        /// <returns>成功找到车辆返回 true，否则返回 false</returns>
        internal bool TryGetCar(Node node, Func<Car, double> evaluator, out Car result)
        {
            // A null carTypeId disables the type filter, because CanSelectCar accepts any type
            // when carTypeId is null or whitespace.
            return TryGetCar(node, evaluator, null, out result, out _);
        }

        internal bool TryGetCar(Node node, Func<Car, double> evaluator, out Car result, out bool hasCandidate)
        {
            return TryGetCar(node, evaluator, null, out result, out hasCandidate);
        }

        /// <summary>
        /// hasCandidate reports whether any dispatchable car existed at all. It can be true while
        /// the method returns false, for example when every candidate fails routing or budget
        /// checks.
        /// </summary>
        internal bool TryGetCar(Node node, Func<Car, double> evaluator, string carTypeId,
            out Car result, out bool hasCandidate)
        {
            result = null;
            hasCandidate = false;

            if (node == null || evaluator == null)
            {
                return false;
            }

            // The hook may propose a car through ref. A hook's value bypasses the scan entirely,
            // and a false value or an unusable car yields false with no fallback.
            var overrideResult = CoreService.OnTryGetCarExecute(node, evaluator, ref result);
            if (overrideResult.HasValue)
            {
                var selected = result;
                // The proposed car is re-read by Id from CarById so the caller receives the data
                // service's instance, not whatever object the hook supplied.
                var candidate = selected != null
                    ? CoreService.ReadLock(() => CoreService.DataService.CarById.GetValueOrDefault(selected.Id))
                    : null;
                // Acceptance requires the hook's true, a known car, the car still selectable at
                // its current node, and the requested node still in NodeById and plannable. The
                // node check uses the snapshot instance found by Id, not the argument.
                result = overrideResult.Value && candidate != null &&
                         CoreService.ReadLock(() =>
                             candidate.CurrNode is { } currNode && CanSelectCar(candidate, currNode, carTypeId) &&
                             CoreService.DataService.NodeById.TryGetValue(node.Id, out var snapshotNode) &&
                             CarStateHelper.CanPlan(snapshotNode))
                    ? candidate
                    : null;
                // On the override path hasCandidate mirrors acceptance, unlike the scan path where
                // it counts raw candidates.
                hasCandidate = result != null;
                return hasCandidate;
            }

            // A target node that cannot be planned makes every candidate pointless, so the scan is
            // skipped.
            if (!CarStateHelper.CanPlan(node))
            {
                return false;
            }

            // Both lists come from one ReadLock call so they describe the same data state; the
            // second list is the one queried with the node's Id.
            var (availableCars, touchingCars) = CoreService.ReadLock(() =>
                (CoreService.DataService.GetDispatchableCarsNoLock(carTypeId),
                    CoreService.DataService.GetDispatchableCarsNoLock(node.Id, carTypeId)));
            // Set before any filtering, so it reflects list contents rather than selectable cars.
            hasCandidate = touchingCars.Count > 0 || availableCars.Count > 0;
            Car bestCar = null;
            Node bestNode = null;
            Queue<Edge> bestEdges = null;
            var bestPathCost = 0d;
            // Captured once; IsCurrentRouteNoLock later rejects any result if the data service has
            // swapped in a different static snapshot since this point.
            var topology = CoreService.ReadLock(CoreService.DataService, static data => data.GetReadSnapshotNoLock().Static);
            // Starting at double.MaxValue gives the first candidate a budget that is effectively
            // unlimited.
            var minCost = double.MaxValue;

            //遍历与target节点接触的车辆
            for (var i = 0; i < touchingCars.Count; i++)
            {
                var candidate = touchingCars[i];
                var candidateNode = candidate.CurrNode;
                // Only cars whose current node is exactly the target node count here; they need no
                // route, so their cost is the evaluator value alone.
                if (candidateNode == null || candidateNode != node)
                {
                    continue;
                }

                // Fails when the car is not selectable, the evaluator throws, returns a negative
                // or NaN value, or does not beat minCost.
                if (!TryEvaluateCandidateCar(candidate, candidateNode, carTypeId, evaluator, minCost,
                        out var cost, out _))
                {
                    continue;
                }

                bestCar = candidate;
                bestNode = candidateNode;
                minCost = cost;
                // Later candidates need a positive budget, so a cost of 0 cannot be beaten and the
                // car is returned at once without the final recheck.
                if (minCost <= 0)
                {
                    result = bestCar;
                    return true;
                }
            }

            for (var i = 0; i < availableCars.Count; i++)
            {
                var candidate = availableCars[i];
                if (candidate == null)
                {
                    continue;
                }

                var candidateNode = candidate.CurrNode;
                // Cars already on the node were handled by the first loop; this loop covers cars
                // that must drive there.
                if (candidateNode == null || candidateNode == node)
                {
                    continue;
                }

                // Checks run from cheapest to most expensive: evaluator, route planning, then path
                // summing against budget minCost - baseCost. CanSelectCar is repeated last because
                // the car may have changed while planning. Example: minCost 50, baseCost 20 gives
                // budget 30; edges of 10, 15 and 12 reach 37 and the car is skipped, while edges
                // of 10 and 15 total 25, so cost 45 becomes the new minimum.
                if (!TryEvaluateCandidateCar(candidate, candidateNode, carTypeId, evaluator, minCost, out var baseCost,
                        out _) ||
                    !TryGetCandidateRoute(candidate, candidateNode, node, TryGetRoute, out Queue<Edge> edges) ||
                    edges == null ||
                    !TryGetCandidatePathCost(candidate, edges, minCost - baseCost, out var pathCost) ||
                    !CanSelectCar(candidate, candidateNode, carTypeId))
                {
                    continue;
                }

                var cost = baseCost + pathCost;
                // Strict comparison keeps the earlier candidate on an exact tie.
                if (cost < minCost)
                {
                    bestCar = candidate;
                    bestNode = candidateNode;
                    bestEdges = edges;
                    bestPathCost = pathCost;
                    minCost = cost;
                }
            }

            // Final revalidation happens inside one ReadLock call. The car must still be
            // selectable at the node it was scored on. Its route must still chain through the
            // captured snapshot with exactly the recorded length. A car found in the first loop
            // has null edges and expected cost 0, which passes because its node is the target.
            result = CoreService.ReadLock(() =>
            {
                if (bestCar == null || bestNode == null || !CanSelectCar(bestCar, bestNode, carTypeId) ||
                    !IsCurrentRouteNoLock(topology, bestNode, node, bestEdges, bestPathCost))
                {
                    return null;
                }

                return bestCar;
            });
            return result != null;
        }

        /// <summary>
        /// 车辆待命车检查
        /// <para>根据检索原则选择出最符合条件的待命点</para>
        /// </summary>
        /// <param name="car">车辆模型</param>
        /// <param name="evaluator">自定义检索原则</param>
        /// <param name="standbyResult">检索结果</param>
        /// <param name="edgesResult">路径组</param>
        /// <returns>成功找到车辆返回 true，否则返回 false</returns>
        internal bool TryGetStandby(Car car, Func<Standby, double> evaluator, out Standby standbyResult,
            out Queue<Edge> edgesResult)
        {
            // Standby targets come from the car's CarStandbys links and are reached by normal
            // routing; avoid is false, so avoid-node reservations are not checked.
            return TryGetTarget(car, static a => a.CarStandbys, static link => link.Standby,
                static target => target.Node, evaluator, CoreService.OnTryGetStandbyExecute,
                TryGetRoute, false, out standbyResult, out edgesResult);
        }

        /// <summary>
        /// 车辆待充电桩检查
        /// <para>根据检索原则选择出最符合条件的待充电桩</para>
        /// </summary>
        /// <param name="car">车辆模型</param>
        /// <param name="evaluator">自定义检索原则</param>
        /// <param name="chargeResult">检索结果</param>
        /// <param name="edgesResult">路径组</param>
        /// <returns>成功找到车辆返回 true，否则返回 false</returns>
        internal bool TryGetCharge(Car car, Func<Charge, double> evaluator, out Charge chargeResult,
            out Queue<Edge> edgesResult)
        {
            // Same flow as TryGetStandby but over CarCharges links.
            return TryGetTarget(car, static a => a.CarCharges, static link => link.Charge,
                static target => target.Node, evaluator, CoreService.OnTryGetChargeExecute,
                TryGetRoute, false, out chargeResult, out edgesResult);
        }

        /// <summary>
        /// 车辆待避让点检查
        /// <para>根据检索原则选择出最符合条件的待避让点</para>
        /// </summary>
        /// <param name="car">车辆模型</param>
        /// <param name="evaluator">自定义检索原则</param>
        /// <param name="avoidResult">检索结果</param>
        /// <param name="edgesResult">路径组</param>
        /// <returns>成功找到车辆返回 true，否则返回 false</returns>
        internal bool TryGetAvoid(Car car, Func<Avoid, double> evaluator, out Avoid avoidResult,
            out Queue<Edge> edgesResult)
        {
            // Uses avoid routing, and avoid = true adds the check that the node is not reserved as
            // an avoid node for another car.
            return TryGetTarget(car, static a => a.CarAvoids, static link => link.Avoid, static target =>
                    target.Node, evaluator, CoreService.OnTryGetAvoidExecute,
                TryGetAvoidRoute, true, out avoidResult, out edgesResult);
        }

        /// <summary>
        /// 更新车辆姿态
        /// <para>根据车辆在当前路段上的实际位移距离计算车辆坐标与角度</para>
        /// </summary>
        /// <param name="car">车辆信息</param>
        /// <param name="distance">实际位移距离</param>
        /// <param name="result">目标车辆</param>
        internal bool TryUpdateCarPosture(Car car, double distance, out Car result)
        {
            // result is the car in every case, including failure; on a false return the car's X, Y
            // and Theta are left unchanged.
            result = car;
            // The edge needs both end positions and a finite positive length, and distance must be
            // finite, before a ratio can be formed.
            if (car.CurrEdge is not { } currEdge ||
                currEdge.StartNode?.NodePosition is not { } startNodePosition ||
                currEdge.EndNode?.NodePosition is not { } endNodePosition ||
                !double.IsFinite(distance) ||
                !double.IsFinite(currEdge.Length) ||
                currEdge.Length <= 0)
            {
                return false;
            }

            // Position is expressed as a 0–1 fraction of the edge: distance 2.5 on a length-10
            // edge gives 0.25. Distance 15 clamps to 1 (the end node) and negative distance clamps
            // to 0.
            var ratio = Math.Clamp(distance / currEdge.Length, 0d, 1d);
            var carStartX = startNodePosition.X;
            var carStartY = startNodePosition.Y;
            var carEndX = endNodePosition.X;
            var carEndY = endNodePosition.Y;

            var controlPoints = currEdge.Trajectory?.ControlPoints;
            double x;
            double y;
            double angle;
            // Edge.Type selects the curve model; an unrecognised type returns false and leaves the
            // pose unchanged.
            switch (currEdge.Type)
            {
                // A straight edge has one heading along its whole length, so the angle ignores
                // ratio.
                case "EdgeBeeline":
                    (x, y) = Common.NETCore.Helpers.MathHelper.GetBeelinePoint(carStartX, carStartY, carEndX,
                        carEndY, ratio);
                    angle = Common.NETCore.Helpers.MathHelper.GetBeelineAngle(carStartX, carStartY, carEndX,
                        carEndY);
                    break;
                case "EdgeArc":
                    // The arc helper takes the first control point together with the two end
                    // positions.
                    if (controlPoints is not { Count: >= 1 })
                    {
                        return false;
                    }

                    var (cx, cy, radius, startRadian, endRadian, clockwise) =
                        Common.NETCore.Helpers.MathHelper.GetArcParam(carStartX, carStartY, carEndX, carEndY,
                            controlPoints[0].X, controlPoints[0].Y);
                    // A non-finite or non-positive radius makes the arc point meaningless, so the
                    // pose is not updated.
                    if (!double.IsFinite(radius) || radius <= 0)
                    {
                        return false;
                    }
                    (x, y) = Common.NETCore.Helpers.MathHelper.GetArcPoint(cx, cy, radius, startRadian,
                        endRadian,
                        clockwise, ratio);
                    angle = Common.NETCore.Helpers.MathHelper.GetArcAngle(startRadian, endRadian, clockwise,
                        ratio);
                    break;
                case "EdgeQuadratic":
                    // A quadratic curve needs exactly one control point; extra points are ignored.
                    if (controlPoints is not { Count: >= 1 })
                    {
                        return false;
                    }

                    (x, y) = Common.NETCore.Helpers.MathHelper.GetQuadraticPoint(carStartX, carStartY,
                        controlPoints[0].X, controlPoints[0].Y, carEndX, carEndY, ratio);
                    angle = Common.NETCore.Helpers.MathHelper.GetQuadraticAngle(carStartX, carStartY,
                        controlPoints[0].X, controlPoints[0].Y, carEndX, carEndY, ratio);
                    break;
                case "EdgeBezier":
                    // The cubic Bezier path uses the first two control points in order.
                    if (controlPoints is not { Count: >= 2 })
                    {
                        return false;
                    }

                    (x, y) = Common.NETCore.Helpers.MathHelper.GetBezierPoint(carStartX, carStartY,
                        controlPoints[0].X, controlPoints[0].Y, controlPoints[1].X, controlPoints[1].Y,
                        carEndX, carEndY, ratio);
                    angle = Common.NETCore.Helpers.MathHelper.GetBezierAngle(carStartX, carStartY,
                        controlPoints[0].X, controlPoints[0].Y, controlPoints[1].X, controlPoints[1].Y,
                        carEndX, carEndY, ratio);
                    break;
                default:
                    return false;
            }

            // The helpers return radians; Theta is stored in degrees.
            angle = Common.NETCore.Helpers.MathHelper.RadianToDegree(angle);
            // Writes happen only after all three values are finite, so the car never receives a
            // partial pose.
            if (!double.IsFinite(x) || !double.IsFinite(y) || !double.IsFinite(angle))
            {
                return false;
            }

            car.X = x;
            car.Y = y;
            car.Theta = angle;

            return true;
        }

        #endregion 内部方法

        #region 私有方法

        /// <summary>
        /// Maps the given nodes to the instances held in the current snapshot by Id. If either Id
        /// is missing, the originals are returned with false and callers abort.
        /// </summary>
        private bool TryGetNodes(Node startNode, Node endNode, out Node resolvedStartNode, out Node resolvedEndNode)
        {
            Node currentStartNode = null;
            Node currentEndNode = null;
            var found = CoreService.ReadLock(() =>
            {
                var data = CoreService.DataService.GetReadSnapshotNoLock();
                return data.NodeById.TryGetValue(startNode.Id, out currentStartNode) && currentStartNode != null &&
                    data.NodeById.TryGetValue(endNode.Id, out currentEndNode) && currentEndNode != null;
            });
            resolvedStartNode = found ? currentStartNode : startNode;
            resolvedEndNode = found ? currentEndNode : endNode;
            return found;
        }

        /// <summary>
        /// resolvedEndNode exposes the snapshot instance of the end node so a multi-segment caller
        /// can start the next segment from it.
        /// </summary>
        private bool TryResolveRouteCore(Car car, Node startNode, Node endNode,
            TryGetRouteHandler routeHandler, out Queue<Edge> result, out Node resolvedEndNode)
        {
            result = null;
            resolvedEndNode = endNode;

            if (car == null || startNode == null || endNode == null)
            {
                return false;
            }

            // From here on startNode and endNode refer to snapshot instances, not the caller's
            // objects.
            if (!TryGetNodes(startNode, endNode, out startNode, out endNode))
            {
                return false;
            }

            resolvedEndNode = endNode;

            if (!CarStateHelper.CanPlan(startNode) || !CarStateHelper.CanPlan(endNode))
            {
                return false;
            }

            // Start and end are the same snapshot node, so the route is an empty queue and the
            // planner is not called.
            if (startNode == endNode)
            {
                result = new Queue<Edge>();
                return true;
            }

            return routeHandler(car, startNode, endNode, out result);
        }

        private bool TryResolveRoute(Car car, Node startNode, Node endNode,
            TryGetRouteOverrideHandler overrideHandler, TryGetRouteHandler routeHandler, out Queue<Edge> result)
        {
            result = null;

            if (car == null || startNode == null || endNode == null)
            {
                return false;
            }

            var overrideResult = overrideHandler(car, startNode, endNode, ref result);
            // An override result skips TryGetNodes and CanPlan here; TryAcceptOverrideRoute
            // performs equivalent checks by Id inside its validation.
            return overrideResult.HasValue
                ? TryAcceptOverrideRoute(startNode, endNode, overrideResult.Value, ref result)
                : TryResolveRouteCore(car, startNode, endNode, routeHandler, out result, out _);
        }

        private bool TryResolveRouteSequence(Car car, Node startNode, Node[] endNodes,
            TryGetRouteSequenceOverrideHandler overrideHandler, TryGetRouteHandler routeHandler,
            out Queue<Edge> result)
        {
            result = null;

            if (car == null || startNode == null || endNodes == null || endNodes.Length == 0)
            {
                return false;
            }

            var overrideResult = overrideHandler(car, startNode, endNodes, ref result);
            return overrideResult.HasValue
                ? TryAcceptOverrideRoute(startNode, endNodes[^1], overrideResult.Value, ref result, endNodes)
                : TryResolveRouteSequenceCore(car, startNode, endNodes, routeHandler, out result);
        }

        private bool TryResolveRouteSequenceCore(Car car, Node startNode, Node[] endNodes,
            TryGetRouteHandler routeHandler, out Queue<Edge> result)
        {
            result = null;
            // Captured before any segment is planned; if the snapshot changes while segments are
            // being computed, TryAcceptRoute rejects the joined route.
            var context = CoreService.ReadLock(CoreService.DataService, static data =>
                data.GetReadSnapshotNoLock().Static);

            // Segments are kept separately so the total edge count is known before the final queue
            // is allocated.
            var routeSegments = new Queue<Edge>[endNodes.Length];
            var segmentCount = 0;
            var currentStartNode = startNode;
            for (var i = 0; i < endNodes.Length; i++)
            {
                var endNode = endNodes[i];
                // Any failed or null segment fails the whole sequence with result null.
                // Consecutive equal stops produce an empty segment rather than a failure.
                if (!TryResolveRouteCore(car, currentStartNode, endNode, routeHandler, out var routeEdges,
                        out var resolvedEndNode) ||
                    routeEdges == null)
                {
                    return false;
                }

                routeSegments[i] = routeEdges;
                // checked makes an overflowing edge total throw OverflowException instead of
                // wrapping to a negative capacity.
                segmentCount = checked(segmentCount + routeEdges.Count);
                // The next segment begins at the snapshot instance of this segment's end.
                currentStartNode = resolvedEndNode;
            }

            var allEdges = new Queue<Edge>(segmentCount);
            foreach (var routeEdges in routeSegments)
            {
                foreach (var edge in routeEdges)
                {
                    allEdges.Enqueue(edge);
                }
            }

            // currentStartNode now holds the resolved final stop, which is the end the joined
            // route must reach.
            return TryAcceptRoute(context, startNode, currentStartNode, allEdges, out result, endNodes);
        }

        /// <summary>
        /// result is the same queue when accepted and null otherwise; the check runs inside
        /// CoreService.ReadLock against the given context.
        /// </summary>
        internal bool TryAcceptRoute(StaticReadSnapshotSegment context, Node start, Node end,
            Queue<Edge> route, out Queue<Edge> result, Node[] waypoints = null)
        {
            var accepted = CoreService.ReadLock(() =>
                IsCurrentRouteNoLock(context, start, end, route, null, waypoints));
            result = accepted ? route : null;
            return accepted;
        }

        /// <summary>
        /// A false from the hook or a null route fails without touching the lock. The snapshot used
        /// is whichever one is current at this call, so only the route's consistency with it
        /// matters.
        /// </summary>
        internal bool TryAcceptOverrideRoute(Node start, Node end, bool accepted, ref Queue<Edge> result,
            Node[] waypoints = null)
        {
            var route = result;
            var valid = accepted && route != null && CoreService.ReadLock(() =>
                IsCurrentRouteNoLock(CoreService.DataService.GetReadSnapshotNoLock().Static, start, end, route, null,
                    waypoints));
            result = valid ? route : null;
            return valid;
        }

        /// <summary>
        /// Callers invoke this inside CoreService.ReadLock. It returns true only when every one of
        /// these holds: context is still the current static snapshot; start and end exist in it and
        /// are plannable; each edge is the snapshot's own object and chains from the previous node;
        /// every edge is plannable with a finite non-negative length; the length sum equals
        /// expectedCost when given; the walk ends at end; all waypoints were met in order.
        /// </summary>
        private bool IsCurrentRouteNoLock(StaticReadSnapshotSegment context,
            Node start, Node end, Queue<Edge> route, double? expectedCost = null, Node[] waypoints = null)
        {
            if (!ReferenceEquals(context, CoreService.DataService.GetReadSnapshotNoLock().Static) ||
                start == null || end == null || !context.NodeById.TryGetValue(start.Id, out var currentNode) ||
                !context.NodeById.TryGetValue(end.Id, out var currentEnd) ||
                !CarStateHelper.CanPlan(currentNode) ||
                !CarStateHelper.CanPlan(currentEnd))
            {
                return false;
            }

            var cost = 0d;
            var waypointIndex = 0;

            // Advances past every consecutive waypoint matching the current node's Id, so repeated
            // stops at one node are consumed together. Waypoints must be met in order. For
            // waypoints [B, C], a route A→B→C ends with index 2 and passes; a route A→C→B ends
            // with index 1 and fails.
            void VisitWaypoint(Node current)
            {
                while (waypoints != null && waypointIndex < waypoints.Length &&
                       waypoints[waypointIndex]?.Id == current.Id)
                {
                    waypointIndex++;
                }
            }

            // The start node itself can satisfy the first waypoint.
            VisitWaypoint(currentNode);
            // A null route counts as empty and passes only when start and end have the same Id.
            if (route != null)
            {
                foreach (var edge in route)
                {
                    if (edge == null ||
                        !context.EdgeById.TryGetValue(edge.Id, out var currentEdge) || !ReferenceEquals(currentEdge, edge) ||
                        edge.StartNodeId != currentNode.Id || !ReferenceEquals(edge.StartNode, currentNode) ||
                        !context.NodeById.TryGetValue(edge.EndNodeId, out var nextNode) ||
                        !ReferenceEquals(edge.EndNode, nextNode) ||
                        !CarStateHelper.CanPlan(edge) ||
                        !double.IsFinite(edge.Length) || edge.Length < 0)
                    {
                        return false;
                    }

                    currentNode = nextNode;
                    VisitWaypoint(currentNode);
                    cost += edge.Length;
                }
            }

            // Exact equality works because TryGetPathCostWithinBudget sums the same edges in the
            // same order from zero; any changed edge Length makes the recheck fail.
            return double.IsFinite(cost) &&
                   (!expectedCost.HasValue || cost == expectedCost.Value) &&
                   currentNode.Id == currentEnd.Id &&
                   (waypoints == null || waypointIndex == waypoints.Length);
        }

        /// <summary>
        /// Example: minCost 50 and baseCost 20 give budget 30 and true. A negative baseCost, a NaN
        /// baseCost or a baseCost of 50 or more returns false.
        /// </summary>
        private static bool TryGetCandidateBudget(double baseCost, double minCost, out double budget)
        {
            budget = minCost - baseCost;
            return baseCost >= 0 && budget > 0;
        }

        /// <summary>
        /// Stops summing once the total reaches the budget and returns true only when the full sum
        /// stays strictly below it. An empty sequence gives 0, which passes any positive budget; a
        /// null edge or an invalid length fails.
        /// </summary>
        private static bool TryGetPathCostWithinBudget(IEnumerable<Edge> edges, double budget, out double pathCost)
        {
            pathCost = 0;
            foreach (var edge in edges)
            {
                if (edge == null || !double.IsFinite(edge.Length) || edge.Length < 0)
                {
                    return false;
                }

                pathCost += edge.Length;
                if (pathCost >= budget)
                {
                    break;
                }
            }

            return pathCost < budget;
        }

        /// <summary>
        /// 通用目标车检查
        /// </summary>
        /// <typeparam name="TLink">车辆链接模型（待命点链接，待充电桩链接，待避让点链接）</typeparam>
        /// <typeparam name="TTarget">目标节点模型（待命点，待充电桩，待避让点）</typeparam>
        /// <param name="car">车辆模型</param>
        /// <param name="linksSelector">车辆链接集合（待命点集合，待充电桩集合，待避让点集合）</param>
        /// <param name="targetSelector">链接集合最近的目标</param>
        /// <param name="nodeSelector">链接集合最近的目标对应的物理点位</param>
        /// <param name="evaluator">检索原则</param>
        /// <param name="overrideHandler">自定义检索</param>
        /// <param name="routeHandler">路径检索</param>
        /// <param name="avoid">首要结果是否为可避让</param>
        /// <param name="targetResult">目标检索结果</param>
        /// <param name="edgesResult">路径组</param>
        /// <returns>检索结果</returns>
        private bool TryGetTarget<TLink, TTarget>(Car car, Func<Car, List<TLink>> linksSelector,
            Func<TLink, TTarget> targetSelector, Func<TTarget, Node> nodeSelector, Func<TTarget, double> evaluator,
            TryGetTargetOverrideHandler<TTarget> overrideHandler, TryGetRouteHandler routeHandler, bool avoid,
            out TTarget targetResult, out Queue<Edge> edgesResult)
            where TLink : SyncModel where TTarget : SyncModel
        {
            targetResult = null;
            edgesResult = null;

            if (car == null || evaluator == null)
            {
                return false;
            }

            // Task constraints are refreshed before the snapshot is read so CanUseTarget sees
            // current reservations; an InvalidOperationException from the refresh makes the query
            // fail.
            try
            {
                if (CoreService.IsTaskConstraintEnabledNoLock())
                {
                    CoreService.DataService.RefreshTaskConstraints();
                }
            }
            catch (InvalidOperationException)
            {
                return false;
            }

            // Node and topology are read in one ReadLock call so the route checks start from a
            // consistent pair.
            var (currentNode, topology) = CoreService.ReadLock(() =>
                (car.CurrNode, CoreService.DataService.GetReadSnapshotNoLock().Static));
            // This list reference is compared again at the end; a replaced list rejects the
            // winner.
            var links = linksSelector(car);
            var preOverrideResult = overrideHandler(car, evaluator, ref targetResult, ref edgesResult);
            if (preOverrideResult.HasValue)
            {
                // The hook's target is re-read by Id so only the data service's own instance can
                // be returned.
                var overrideTarget = ResolveTarget(targetResult);
                var overrideEdges = edgesResult;
                // An override is accepted only if the car has not moved, the target and its node
                // are usable, and the supplied edges form a current route from the car's node; no
                // expected length is checked.
                var selected = preOverrideResult.Value &&
                               overrideTarget != null &&
                               currentNode != null &&
                               CoreService.ReadLock(() =>
                                   ReferenceEquals(car.CurrNode, currentNode) &&
                                   nodeSelector(overrideTarget) is { } overrideNode &&
                                   CanUseTarget(car, null, overrideTarget, overrideNode, avoid) &&
                                   IsCurrentRouteNoLock(topology, currentNode, overrideNode, overrideEdges));
                targetResult = selected ? overrideTarget : null;
                // A rejected override clears both outputs and returns false without falling back
                // to the scan.
                if (!selected)
                {
                    edgesResult = null;
                }

                return selected;
            }

            // Clears anything the hook wrote through ref before the default scan.
            targetResult = null;
            edgesResult = null;

            if (currentNode == null || !CarStateHelper.CanPlan(currentNode))
            {
                return false;
            }

            TTarget bestTarget = null;
            TLink bestLink = null;
            Node bestNode = null;
            Queue<Edge> bestEdges = null;
            var bestPathCost = 0d;
            var minCost = double.MaxValue;

            //遍历车辆链接且复用路线搜索
            for (var i = 0; i < links.Count; i++)
            {
                var link = links[i];
                try
                {
                    // Targets are resolved to snapshot instances by Id; a stale or unknown target
                    // resolves to null and is skipped.
                    var target = link != null ? ResolveTarget(targetSelector(link)) : null;
                    if (target == null || nodeSelector(target) is not { } targetNode ||
                        !CanUseTarget(car, link, target, targetNode, avoid))
                    {
                        continue;
                    }

                    // The evaluator runs outside any lock, so node identity and usability are
                    // checked again right after it.
                    var baseCost = evaluator(target);
                    if (!TryGetCandidateBudget(baseCost, minCost, out var pathUpperBound) ||
                        !ReferenceEquals(nodeSelector(target), targetNode) ||
                        !CanUseTarget(car, link, target, targetNode, avoid))
                    {
                        continue;
                    }

                    var pathCost = 0d;
                    Queue<Edge> targetEdges = null;
                    // A target on the car's current node costs only its evaluator value and
                    // carries null edges.
                    if (currentNode != targetNode)
                    {
                        if (!TryGetCandidateRoute(car, currentNode, targetNode, routeHandler, out targetEdges) ||
                            targetEdges == null)
                        {
                            continue;
                        }

                        // The path must stay under the budget left after baseCost; the target is
                        // then rechecked because planning may have taken time.
                        if (!TryGetCandidatePathCost(car, targetEdges, pathUpperBound, out pathCost) ||
                            !ReferenceEquals(nodeSelector(target), targetNode) ||
                            !CanUseTarget(car, link, target, targetNode, avoid))
                        {
                            continue;
                        }
                    }

                    var cost = baseCost + pathCost;

                    // Strict comparison keeps the earlier link on an exact tie.
                    if (cost < minCost)
                    {
                        minCost = cost;
                        bestTarget = target;
                        bestLink = link;
                        bestNode = targetNode;
                        bestEdges = targetEdges;
                        bestPathCost = pathCost;
                    }
                }
                catch (Exception exception)
                {
                    // Failures inside one candidate are logged and skipped so the remaining links
                    // are still evaluated.
                    CoreService.Logger.LogWarning(exception, "系统目标候选评估异常，已跳过：车辆[{CarCode}] 候选类型[{TargetType}]。",
                        car.Code, typeof(TTarget).Name);
                }
            }

            // Inside one ReadLock call, everything the choice depended on must be unchanged. This
            // covers the car's node, the target's node, the link list reference, the link's
            // membership in it, the link-to-target mapping, usability, and the route with its
            // exact path length.
            if (!CoreService.ReadLock(() => bestTarget is { } &&
                                            bestLink is { } &&
                                            bestNode != null &&
                                            ReferenceEquals(car.CurrNode, currentNode) &&
                                            ReferenceEquals(nodeSelector(bestTarget), bestNode) &&
                                            ReferenceEquals(linksSelector(car), links) &&
                                            links.Any(link => ReferenceEquals(link, bestLink)) &&
                                            ReferenceEquals(targetSelector(bestLink), bestTarget) &&
                                            CanUseTarget(car, bestLink, bestTarget, bestNode, avoid) &&
                                            IsCurrentRouteNoLock(topology, currentNode, bestNode, bestEdges,
                                                bestPathCost)))
            {
                return false;
            }

            targetResult = bestTarget;
            edgesResult = bestEdges;
            return true;
        }

        private TTarget ResolveTarget<TTarget>(TTarget target) where TTarget : SyncModel
        {
            // Uses the state-passing ReadLock overload so the lambda captures nothing.
            return CoreService.ReadLock((CoreService.DataService, target),
                state => ResolveTargetNoLock(state.DataService, state.target));
        }

        private static TTarget ResolveTargetNoLock<TTarget>(DataService data, TTarget target) where TTarget : SyncModel
        {
            // Only Standby, Charge and Avoid are recognised; any other type, or an Id missing from
            // its dictionary, yields null.
            SyncModel resolved = target switch
            {
                Standby standby => data.StandbyById.GetValueOrDefault(standby.Id),
                Charge charge => data.ChargeById.GetValueOrDefault(charge.Id),
                Avoid avoid => data.AvoidById.GetValueOrDefault(avoid.Id),
                _ => null
            };
            return resolved as TTarget;
        }

        private bool CanUseTarget(Car car, SyncModel link, SyncModel target, Node node, bool avoid)
        {
            // A null link is allowed for override targets, which have no link. The node must be
            // the snapshot instance, plannable, and either free or occupied by this car. The
            // SharedTargetNode task-constraint check for this car's Id must be false. When avoid
            // is set, IsAvoidNodeReservedNoLock must also be false for this node and car.
            return CoreService.ReadLock((CoreService.DataService, car, link, target, node, avoid), state =>
            {
                var (dataService, car, link, target, node, avoid) = state;
                // When task constraints are enabled, a stale constraint state makes every target
                // unusable.
                return (!dataService.CoreService.IsTaskConstraintEnabledNoLock() ||
                        dataService.AreTaskConstraintsCurrentNoLock) &&
                       (link is null || link.IsEnable) &&
                       target.IsEnable && ReferenceEquals(target, ResolveTargetNoLock(dataService, target)) &&
                       dataService.NodeById.TryGetValue(node.Id, out var snapshotNode) &&
                       ReferenceEquals(node, snapshotNode) && CarStateHelper.CanPlan(node) &&
                       (!node.IsOccupy || CarStateHelper.IsOccupiedBy(node, car)) &&
                       !dataService.IsTaskConstraintResourceReservedNoLock("SharedTargetNode", node.Id,
                           car.Id) &&
                       (!avoid || !dataService.IsAvoidNodeReservedNoLock(node.Id, car.Id));
            });
        }

        private bool CanSelectCar(Car car, Node node, string carTypeId)
        {
            return CoreService.ReadLock((CoreService.DataService, car, node, carTypeId),
                state =>
                {
                    var (dataService, car, node, carTypeId) = state;
                    // A blank or null carTypeId skips the type match, so any dispatchable car at
                    // the node qualifies.
                    return dataService.IsCurrentCarNoLock(car) && car.IsDispatchable() &&
                           ReferenceEquals(car.CurrNode, node) && CarStateHelper.CanPlan(node) &&
                           (string.IsNullOrWhiteSpace(carTypeId) || car.CarTypeId == carTypeId);
                });
        }

        private bool TryEvaluateCandidateCar(Car car, Node node, string carTypeId,
            Func<Car, double> evaluator, double minCost, out double baseCost, out double budget)
        {
            // baseCost of -1 marks a candidate that was never evaluated; it would also fail
            // TryGetCandidateBudget.
            baseCost = -1;
            budget = 0;
            if (!CanSelectCar(car, node, carTypeId))
            {
                return false;
            }

            try
            {
                // The evaluator is caller code and may take time or change state, so selectability
                // is checked both before and after it.
                baseCost = evaluator(car);
                return TryGetCandidateBudget(baseCost, minCost, out budget) &&
                       CanSelectCar(car, node, carTypeId);
            }
            catch (Exception exception)
            {
                // Evaluator exceptions drop this car only; the selection continues with the
                // others.
                CoreService.Logger.LogWarning(exception, "候选车辆评估异常，已跳过：车辆[{CarCode}] 标识[{CarId}]。",
                    car.Code, car.Id);
                return false;
            }
        }

        private bool TryGetCandidateRoute(Car car, Node startNode, Node endNode,
            TryGetRouteHandler routeHandler, out Queue<Edge> result)
        {
            try
            {
                // Unlike a direct TryGetRoute call, exceptions from planning one candidate are
                // caught here so they cannot abort the whole selection.
                return routeHandler(car, startNode, endNode, out result);
            }
            catch (Exception exception)
            {
                result = null;
                CoreService.Logger.LogWarning(exception, "候选路径规划异常，已跳过：车辆[{CarCode}] 起点[{StartNodeCode}] 终点[{EndNodeCode}]。",
                    car.Code, startNode.Code, endNode.Code);
                return false;
            }
        }

        private bool TryGetCandidatePathCost(Car car, IEnumerable<Edge> edges,
            double budget, out double pathCost)
        {
            try
            {
                // Wraps the sum so an exception from enumerating the edges disqualifies only this
                // candidate, reporting path cost 0.
                return TryGetPathCostWithinBudget(edges, budget, out pathCost);
            }
            catch (Exception exception)
            {
                pathCost = 0;
                CoreService.Logger.LogWarning(exception, "候选路径成本计算异常，已跳过：车辆[{CarCode}]。", car.Code);
                return false;
            }
        }

        /// <summary>
        /// 自定义路线搜索（两条路径分开检索）
        /// </summary>
        /// <param name="car">车辆模型</param>
        /// <param name="startNode">起点节点</param>
        /// <param name="middleNode">中间节点</param>
        /// <param name="endNode">终点节点</param>
        /// <param name="result">检索结果</param>
        /// <returns>返回true采用自定义结果；返回false检索失败；返回null无覆盖操作，执行后续操作</returns>
        private delegate bool? TryGetRoute2OverrideHandler(Car car, Node startNode, Node middleNode,
            Node endNode, ref Queue<Edge> result);

        /// <summary>
        /// 路径规划delegate
        /// </summary>
        /// <param name="car">车辆模型</param>
        /// <param name="startNode">起点节点</param>
        /// <param name="endNode">终点节点</param>
        /// <param name="result">检索结果</param>
        /// <returns>返回true则存在路径；返回false不存在路径</returns>
        private delegate bool TryGetRouteHandler(Car car, Node startNode, Node endNode, out Queue<Edge> result);

        /// <summary>
        /// 自定义路线搜索
        /// </summary>
        /// <param name="car">车辆模型</param>
        /// <param name="startNode">起点节点</param>
        /// <param name="endNode">终点节点</param>
        /// <param name="result">检索结果</param>
        /// <returns>返回true采用自定义结果；返回false检索失败；返回null无覆盖操作，执行后续操作</returns>
        private delegate bool? TryGetRouteOverrideHandler(Car car, Node startNode, Node endNode, ref Queue<Edge> result);

        /// <summary>
        /// 多段自定义路线搜索
        /// </summary>
        /// <param name="car">车辆模型</param>
        /// <param name="startNode">起点节点</param>
        /// <param name="endNodes">途径节点</param>
        /// <param name="result">检索结果</param>
        /// <returns>返回true采用自定义结果；返回false检索失败；返回null无覆盖操作，执行后续操作</returns>
        private delegate bool? TryGetRouteSequenceOverrideHandler(Car car, Node startNode, Node[] endNodes,
            ref Queue<Edge> result);

        /// <summary>
        /// 自定义目标车辆检索
        /// </summary>
        /// <param name="car">车辆模型</param>
        /// <param name="evaluator">目标原则</param>
        /// <param name="targetResult">目标检索结果</param>
        /// <param name="edgesResult">路径集合</param>
        /// <returns>返回true采用自定义结果；返回false检索失败；返回null无覆盖操作，执行后续操作</returns>
        private delegate bool? TryGetTargetOverrideHandler<TTarget>(
            Car car, Func<TTarget, double> evaluator, ref TTarget targetResult, ref Queue<Edge> edgesResult)
            where TTarget : class;

        #endregion 私有方法
    }
}
