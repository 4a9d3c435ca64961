/*
 * Marks nodes, zones and edges as occupied or released by a car. Each public Try method runs its
 * work inside CoreService.WriteLock, then copies the values set in the lambda into its out
 * parameters and returns the lambda's result. The NoLock helpers do the checks through
 * OccupyControlService and rely on that outer lock. Node, edge and edge-with-endpoints entry
 * results go through CompleteEnterNoLock before the lock is released. The edge-with-endpoints
 * paths snapshot the occupancy fields of both nodes and the edge first, and write them back if any
 * step fails.
 */
using WELBEZO.Core.Helpers;
using WELBEZO.Data.Models.Base;
using WELBEZO.Data.Models.Data;

namespace WELBEZO.Core.Services.Occupies
{
    internal sealed class OccupyService
    {
        #region 构造
        internal CoreService CoreService { get; }
        internal OccupyControlService OccupyControlService { get; }
        internal OccupyService(CoreService coreService)
        {
            CoreService = coreService;

            OccupyControlService = new OccupyControlService(this);
        }
        #endregion

        #region 节点
        //进入节点,对节点包含区域逐个处理,全部成功即判为成功,节点本身最后处理
        internal bool TryEnterNode(Car car, Node node, out Node? result, out List<Zone> zonesResult)
        {
            // Out parameters cannot be assigned inside a lambda, so locals carry the values out;
            // they start as null and empty so the outs are always defined.
            Node? localResult = null;
            List<Zone> localZones = [];

            var success = CoreService.WriteLock(() =>
            {
                var completed = TryEnterNodeNoLock(car, node, out localResult, out localZones);
                // The combined zone-and-node outcome goes to CompleteEnterNoLock under the same
                // lock, and its return value is what the caller gets.
                return OccupyControlService.CompleteEnterNoLock(car, completed);
            });

            result = localResult;
            zonesResult = localZones;
            return success;
        }
        //离开节点
        internal bool TryLeaveNode(Car car, Node node, out Node? result, out List<Zone> zonesResult)
        {
            Node? localResult = null;
            List<Zone> localZones = [];

            var success = CoreService.WriteLock(() =>
            {
                // Leaving has no CompleteEnterNoLock step; the leave check's result is returned as
                // is.
                return TryLeaveNodeNoLock(car, node, out localResult, out localZones);
            });

            result = localResult;
            zonesResult = localZones;
            return success;
        }
        #endregion

        #region 道路
        //进入道路
        internal bool TryEnterEdge(Car car, Edge edge, out Edge result)
        {
            Edge? localResult = null;

            var success = CoreService.WriteLock(() =>
            {
                // Only the edge itself is entered here; its start and end nodes are not touched,
                // unlike TryEnterEdge2.
                return OccupyControlService.CompleteEnterNoLock(car, OccupyControlService.TryEnterControlEdgeNoLock(car, edge, out localResult));
            });

            result = localResult!;
            return success;
        }
        //离开道路
        internal bool TryLeaveEdge(Car car, Edge edge, out Edge result)
        {
            Edge? localResult = null;

            var success = CoreService.WriteLock(() =>
            {
                return OccupyControlService.TryLeaveControlEdgeNoLock(car, edge, out localResult);
            });

            result = localResult!;
            return success;
        }
        #endregion

        #region 道路扩展
        //进入道路,顺便把起点node和终点node也一并处理了（优势在这里可以同时操作起点和终点加上整条道路3个对象的状态）
        internal bool TryEnterEdge2(Car car, Edge edge, out Edge result, out Node startNodeResult, out Node endNodeResult)
        {
            Edge? localResult = null;
            Node? localStartNode = null;
            Node? localEndNode = null;

            var success = CoreService.WriteLock(() =>
            {
                // Both endpoint nodes and the edge are entered together, and the result is then
                // passed to CompleteEnterNoLock.
                var completed = TryEnterEdge2NoLock(car, edge, out localResult, out localStartNode, out localEndNode);
                return OccupyControlService.CompleteEnterNoLock(car, completed);
            });

            result = localResult!;
            startNodeResult = localStartNode!;
            endNodeResult = localEndNode!;
            return success;
        }
        //离开道路（自动把起点和终点node一并离开）
        internal bool TryLeaveEdge2(Car car, Edge edge, out Edge result, out Node startNodeResult, out Node endNodeResult)
        {
            Edge? localResult = null;
            Node? localStartNode = null;
            Node? localEndNode = null;

            var success = CoreService.WriteLock(() =>
            {
                return TryLeaveEdge2NoLock(car, edge, out localResult, out localStartNode, out localEndNode);
            });

            result = localResult!;
            startNodeResult = localStartNode!;
            endNodeResult = localEndNode!;
            return success;
        }
        #endregion

        #region 子方法
        //NoLock:自身不加锁，只在外层调用，方便外层统一使用一致锁
        private bool TryEnterNodeNoLock(Car car, Node node, out Node? result, out List<Zone> zonesResult)
        {
            // Set before the loop so an early false return from a zone leaves result null.
            result = null;

            //先遍历该节点的区域进行进入操作
            zonesResult = node.Zones;
            foreach (var zone in zonesResult)
            {
                if (zone is null)
                {
                    continue;
                }

                // Stops at the first zone that refuses; zones entered before it are not released
                // here.
                if (!OccupyControlService.TryEnterControlZoneNoLock(car, zone, out _))
                {
                    return false;
                }
            }

            //如果区域判断都成功，判断节点是否可进入
            return OccupyControlService.TryEnterControlNodeNoLock(car, node, out result);
        }
        private bool TryLeaveNodeNoLock(Car car, Node node, out Node? result, out List<Zone> zonesResult)
        {
            result = null;
            zonesResult = node.Zones;

            // Zones are only reported, not left; only the node itself is released.
            return OccupyControlService.TryLeaveControlNodeNoLock(car, node, out result);
        }
        private bool TryEnterEdge2NoLock(Car car, Edge edge, out Edge? result, out Node? startNodeResult, out Node? endNodeResult)
        {
            result = null;
            startNodeResult = null;
            endNodeResult = null;

            // A missing start or end node fails before any state is captured or changed.
            if (!TryGetEdgeNodes(edge, out var startNode, out var endNode))
            {
                return false;
            }

            // Snapshots are taken before any change so a failure can restore them.
            var startNodeBefore = CaptureOccupy(startNode);
            var endNodeBefore = CaptureOccupy(endNode);
            var edgeBefore = CaptureOccupy(edge);
            // True when the car's current edge is this edge and it already holds both the edge and
            // the start node. For example, a car already on edge E that holds E and its start node
            // skips start-node entry, and only the end node and edge are entered.
            var hasCarNodeInterface = edge.Id == car.CurrEdgeId && CarStateHelper.IsOccupiedBy(edge, car) && CarStateHelper.IsOccupiedBy(startNode, car);
            if (hasCarNodeInterface)
            {
                startNodeResult = startNode;
            }

            // Order is start node, end node, then edge; short-circuiting means no later step runs
            // after a failure.
            if ((!hasCarNodeInterface && !TryEnterNodeNoLock(car, startNode, out startNodeResult, out _))
                || !TryEnterNodeNoLock(car, endNode, out endNodeResult, out _)
                || !OccupyControlService.TryEnterControlEdgeNoLock(car, edge, out result))
            {
                // Restored in reverse order of entry; only the five captured fields are written
                // back, so zones entered along the way keep their state.
                RestoreOccupy(edge, edgeBefore);
                RestoreOccupy(endNode, endNodeBefore);
                RestoreOccupy(startNode, startNodeBefore);
                return false;
            }

            return true;
        }
        private bool TryLeaveEdge2NoLock(Car car, Edge edge, out Edge? result, out Node? startNodeResult, out Node? endNodeResult)
        {
            result = null;
            startNodeResult = null;
            endNodeResult = null;

            if (!TryGetEdgeNodes(edge, out var startNode, out var endNode))
            {
                return false;
            }

            var startNodeBefore = CaptureOccupy(startNode);
            var endNodeBefore = CaptureOccupy(endNode);
            var edgeBefore = CaptureOccupy(edge);
            // Same order and rollback as entry, but the start node is always left, with no check
            // for an already-held node.
            if (!TryLeaveNodeNoLock(car, startNode, out startNodeResult, out _)
                || !TryLeaveNodeNoLock(car, endNode, out endNodeResult, out _)
                || !OccupyControlService.TryLeaveControlEdgeNoLock(car, edge, out result))
            {
                RestoreOccupy(edge, edgeBefore);
                RestoreOccupy(endNode, endNodeBefore);
                RestoreOccupy(startNode, startNodeBefore);
                return false;
            }

            return true;
        }
        private static bool TryGetEdgeNodes(Edge edge, out Node startNode, out Node endNode)
        {
            startNode = edge.StartNode;
            endNode = edge.EndNode;
            // True only when both endpoints are set; the outs still hold whatever the edge had.
            return startNode is not null && endNode is not null;
        }
        //记录占用状态
        private static OccupyState CaptureOccupy(Node node)
        {
            // Copies the five occupancy fields; OccupyCar is stored as a reference, not a copy of
            // the car.
            return new OccupyState(node.IsOccupy, node.OccupyCarId, node.OccupyCar, node.CarEnterTime, node.CarLeaveTime);
        }
        //还原占用状态
        private static void RestoreOccupy(Node node, OccupyState state)
        {
            (node.IsOccupy, node.OccupyCarId, node.OccupyCar, node.CarEnterTime, node.CarLeaveTime) = state;
        }
        //记录占用状态
        private static OccupyState CaptureOccupy(Edge edge)
        {
            return new OccupyState(edge.IsOccupy, edge.OccupyCarId, edge.OccupyCar, edge.CarEnterTime, edge.CarLeaveTime);
        }
        //还原占用状态
        private static void RestoreOccupy(Edge edge, OccupyState state)
        {
            (edge.IsOccupy, edge.OccupyCarId, edge.OccupyCar, edge.CarEnterTime, edge.CarLeaveTime) = state;
        }
        /// <summary>
        /// Positional record struct, so it deconstructs directly into the tuple assignment in each
        /// RestoreOccupy.
        /// </summary>
        private readonly record struct OccupyState(
            bool IsOccupy,
            string? OccupyCarId,
            Car? OccupyCar,
            DateTime? CarEnterTime,
            DateTime? CarLeaveTime);
        #endregion
    }
}
