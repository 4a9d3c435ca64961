/*
 * Decides whether a car may move or enter a node or edge, based on enable and lock flags on the
 * car, nodes, edges, maps and zones, and on zone geometry parsed from map JSON. BindAreas must run
 * first: it parses each map's "zones" shapes into Area objects and rebuilds each edge's zone list
 * and sampled path. The results go into two weak tables, keyed by Zone and Edge, that every
 * geometric check reads. GetMotionBlock and GetEntryBlock return the first blocking reason as a
 * message, or null when nothing blocks. IsInside and HasPassedZone let a car that is already
 * inside, or already past, a locked zone keep moving.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Common.NETCore.Helpers;
using WELBEZO.Data.Models.Base;
using WELBEZO.Data.Models.Data;

namespace WELBEZO.Core.Helpers;

/// <summary>
/// 小车状态判断辅助类
/// </summary>
internal static class CarStateHelper
{
    /// <summary>
    /// 判断两个对象是否为同一小车
    /// </summary>
    /// <param name="first">对象 1</param>
    /// <param name="second">对象 2</param>
    /// <returns>是否为同一小车</returns>
    internal static bool IsSameCar(this Car? first, Car? second)
    {
        // Reference equality comes first, so two nulls, or the same instance, count as the same
        // car even without an Id.
        if (first == second)
        {
            return true;
        }
        // Otherwise both Ids must be non-blank and match ordinally, so two cars with blank Ids are
        // never treated as equal.
        return !string.IsNullOrWhiteSpace(first?.Id)
               && !string.IsNullOrWhiteSpace(second?.Id)
               && string.Equals(first.Id, second.Id, StringComparison.Ordinal);
    }

    /// <summary>
    /// 获取Objects是否是同一小车 CarId 实体的ID属性可能为空
    /// </summary>
    /// <param name="car">小车实体</param>
    /// <param name="carId">小车实体的ID属性</param>
    /// <param name="carRef">小车导航属性</param>
    /// <returns>是否为同一部小车</returns>
    internal static bool IsSameCar(Car car, string? carId, Car? carRef)
    {
        // Matching the navigation reference is enough on its own; after that, a car with a blank
        // Id never matches.
        if (carRef == car)
        {
            return true;
        }
        if (!string.IsNullOrWhiteSpace(car.Id))
        {
            return string.Equals(carId, car.Id, StringComparison.Ordinal) ||
                   string.Equals(carRef?.Id, car.Id, StringComparison.Ordinal);
        }
        return false;
    }

    /// <summary>
    /// The node must be flagged as occupied, and its occupant, by id or by reference, must be this
    /// car.
    /// </summary>
    internal static bool IsOccupiedBy(Node node, Car car)
        => node.IsOccupy && IsSameCar(car, node.OccupyCarId, node.OccupyCar);

    internal static bool IsOccupiedBy(Edge edge, Car car)
        => edge.IsOccupy && IsSameCar(car, edge.OccupyCarId, edge.OccupyCar);

    /// <summary>
    /// A zone with a bound Area is tested against the car's X/Y, but only when the car's current
    /// node is on the area's map; a zone without an Area falls back to membership of the car's
    /// current node.
    /// </summary>
    internal static bool IsInside(Car car, Zone zone)
    {
        if (Areas.TryGetValue(zone, out var area))
        {
            if (car.CurrNode?.Map?.Id == area.MapId)
            {
                return area.Contains((car.X, car.Y));
            }
            return false;
        }
        return car.CurrNode is not null && car.CurrNode.Zones.Any(item => item.Id == zone.Id);
    }

    internal static bool IsInside(Car car, Map map)
        => car.CurrNode?.Map?.Id == map.Id;

    /// <summary>
    /// A node with no map passes the map check, and a node with no zones passes the zone check.
    /// </summary>
    internal static bool CanPlan(Node node)
        => node.IsEnable
           && (node.Map is null || node.Map.IsEnable)
           && node.Zones.All(zone => zone.IsEnable);

    /// <summary>
    /// Both endpoints must exist and be plannable themselves.
    /// </summary>
    internal static bool CanPlan(Edge edge)
        => edge.IsEnable
           && edge.StartNode is { } from
           && CanPlan(from)
           && edge.EndNode is { } to
           && CanPlan(to)
           && edge.Zones.All(zone => zone.IsEnable);

    /// <summary>
    /// Checks run in a fixed order and return the first reason found: car flags, then the current
    /// node's map and zones, then upcoming nodes, then edges. includePlanned widens the scan from
    /// "Curr" entries to "Next" entries as well.
    /// </summary>
    internal static string? GetMotionBlock(Car car, bool includePlanned = false)
    {
        if (!car.IsEnable)
        {
            return "车辆已禁用";
        }
        if (car.IsLock)
        {
            return "车辆已锁定";
        }
        var block = DisabledContainer(car.CurrNode);
        if (block is not null)
        {
            return block;
        }
        // Stays -1 when the current node is not in CarNodes, so both scans below start at index 0.
        var currentNode = -1;
        for (var i = 0; i < car.CarNodes.Count; i++)
        {
            if (car.CarNodes[i]?.NodeId == car.CurrNodeId)
            {
                currentNode = i;
                break;
            }
        }
        for (var i = Math.Max(0, currentNode + 1); i < car.CarNodes.Count; i++)
        {
            var item = car.CarNodes[i];
            // Entries with no node are skipped, as is the node the car is on; with includePlanned
            // false, only entries typed "Curr" are checked.
            if (item?.Node is not { } node || node.Id == car.CurrNodeId || item.Type != "Curr" && !(includePlanned && item.Type == "Next"))
            {
                continue;
            }
            if ((block = DisabledContainer(node)) is not null)
            {
                return block;
            }
            if (!node.IsEnable)
            {
                return $"站点 {node.Code} 已禁用";
            }
            if ((block = EntryLock(car, node)) is not null)
            {
                return block;
            }
        }
        // The edge scan starts at the index of the current node entry, not at the next one.
        for (var i = Math.Max(0, currentNode); i < car.CarEdges.Count; i++)
        {
            var item = car.CarEdges[i];
            if (item?.Edge is not { } edge || item.Type != "Curr" && !(includePlanned && item.Type == "Next"))
            {
                continue;
            }
            foreach (var zone in edge.Zones)
            {
                if (!zone.IsEnable)
                {
                    return $"区域 {zone.Code} 已禁用";
                }
                // A locked zone does not block a car that is inside it, or one whose remaining
                // path on its current edge no longer meets the zone.
                if (zone.IsLock && !IsInside(car, zone) && !HasPassedZone(car, edge, zone))
                {
                    return $"等待区域 {zone.Code} 解锁";
                }
            }
            if (!edge.IsEnable)
            {
                return $"路线 {edge.Code} 已禁用";
            }
            // A locked edge blocks unless it is the car's current edge. It still blocks on the
            // current edge while the car sits within 0.01 of the edge's start node on both axes.
            if (edge.IsLock && (edge.Id != car.CurrEdgeId
                               || edge.StartNode?.NodePosition is { } start
                               && Math.Abs(car.X - start.X) < 0.01
                               && Math.Abs(car.Y - start.Y) < 0.01))
            {
                return $"等待路线 {edge.Code} 解锁";
            }
        }
        return null;
    }

    /// <summary>
    /// Unlike GetEntryBlock, this does not exempt a node the car itself occupies.
    /// </summary>
    private static string? EntryLock(Car car, Node node)
    {
        if (node.Map is { IsLock: true } map && !IsInside(car, map))
        {
            return $"等待地图 {map.Code} 解锁";
        }
        foreach (var zone in node.Zones)
        {
            if (zone.IsLock && !IsInside(car, zone))
            {
                return $"等待区域 {zone.Code} 解锁";
            }
        }
        return node.IsLock ? $"等待站点 {node.Code} 解锁" : null;
    }

    /// <summary>
    /// A null node returns null; a disabled map is reported before any disabled zone.
    /// </summary>
    private static string? DisabledContainer(Node? node)
    {
        if (node?.Map is { IsEnable : false } map)
        {
            return $"地图 {map.Code} 已禁用";
        }
        if (node is not null)
        {
            foreach (var zone in node.Zones)
            {
                if (!zone.IsEnable)
                {
                    return $"区域 {zone.Code} 已禁用";
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Boolean form of the lock checks: a locked node always counts, while a locked map or zone
    /// counts only when the car is outside it.
    /// </summary>
    internal static bool IsLockedForEntry(this Car car, Node node)
        => node.IsLock || node.Map is { IsLock: true } map && !IsInside(car, map) ||
           node.Zones.Any(zone => zone.IsLock && !IsInside(car, zone));

    /// <summary>
    /// Order: disabled containers, locked map, locked zone, disabled node, locked node, occupied
    /// node. A car that already occupies the node is exempt from the last three checks.
    /// </summary>
    internal static string? GetEntryBlock(Car car, Node node)
    {
        var block = DisabledContainer(node);
        if (block is not null)
        {
            return block;
        }
        if (node.Map is { IsLock: true } map && !IsInside(car, map))
        {
            return $"等待地图 {map.Code} 解锁";
        }
        foreach (var zone in node.Zones)
        {
            if (zone.IsLock && !IsInside(car, zone))
            {
                return $"等待区域 {zone.Code} 解锁";
            }
        }
        if (!node.IsEnable && !IsOccupiedBy(node, car))
        {
            return $"站点 {node.Code} 已禁用";
        }
        if (node.IsLock && !IsOccupiedBy(node, car))
        {
            return $"等待站点 {node.Code} 解锁";
        }
        // The message names the occupant by Code when the navigation property is loaded, and by
        // OccupyCarId otherwise.
        return node.IsOccupy && !IsOccupiedBy(node, car)
            ? $"等待车辆 {node.OccupyCar?.Code ?? node.OccupyCarId} 释放站点 {node.Code}"
            : null;
    }

    /// <summary>
    /// Any lock on the edge itself blocks; a locked zone blocks only when the car is outside it.
    /// </summary>
    internal static bool IsLockedForEntry(this Car car, Edge edge)
        => edge.IsLock || edge.Zones.Any(zone => zone.IsLock && !IsInside(car, zone));

    /// <summary>
    /// True only when the car is on this edge, occupies it, lies within 0.02 of the stored path,
    /// and no part of the path from the car's projected position to the end crosses the zone.
    /// </summary>
    internal static bool HasPassedZone(Car car, Edge edge, Zone zone)
    {
        if (edge.Id != car.CurrEdgeId || !IsOccupiedBy(edge, car) || !zone.IsEnable || !Areas.TryGetValue(zone, out var area)
            || !Paths.TryGetValue(edge, out var points) || points.Count < 2)
        {
            return false;
        }
        // Finds the path segment closest to the car; index is that segment's end point.
        var index = 1;
        var distance = double.PositiveInfinity;
        var nearest = (car.X, car.Y);
        for (var i = 1; i < points.Count; i++)
        {
            var projection = Area.Project((car.X, car.Y), points[i - 1], points[i]);
            var distance2 = (car.X - projection.x) * (car.X - projection.x) + (car.Y - projection.y) * (car.Y - projection.y);
            if (distance2 < distance)
            {
                distance = distance2;
                index = i;
                nearest = projection;
            }
        }
        // 0.0004 is a squared distance, so the car must be within 0.02 of the path; for example,
        // an offset of 0.03 gives 0.0009 and fails.
        if (!double.IsFinite(distance) || distance > 0.0004)
        {
            return false;
        }
        // The rest of the current segment, from the car's projection to its end point, is checked
        // first, then every later segment.
        if (area.Crosses(nearest, points[index]))
        {
            return false;
        }
        for (var i = index + 1; i < points.Count; i++)
        {
            if (area.Crosses(points[i - 1], points[i]))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Gives the copy the same Area instance as the source; ConditionalWeakTable.Add throws if the
    /// copy already has one.
    /// </summary>
    internal static Zone CopyZone(Zone source, Zone copy)
    {
        if (Areas.TryGetValue(source, out var area))
        {
            Areas.Add(copy, area);
        }
        return copy;
    }

    /// <summary>
    /// With maps null, the existing zone areas are kept and only the edge zones and paths are
    /// rebuilt.
    /// </summary>
    internal static void BindAreas(IReadOnlyList<Map> maps, IReadOnlyList<Zone> zones, IReadOnlyList<Edge> edges)
    {
        if (maps is not null)
        {
            // ToDictionary throws on duplicate zone ids.
            var byId = zones.ToDictionary(zone => zone.Id, StringComparer.Ordinal);
            foreach (var zone in zones)
            {
                // Clearing first leaves unbound any zone whose shape is missing from every map's
                // JSON.
                Areas.Remove(zone);
            }
            foreach (var map in maps)
            {
                if (string.IsNullOrWhiteSpace(map.FileContent)
                    || JsonNode.Parse(map.FileContent)?["zones"] is not JsonArray shapes)
                {
                    continue;
                }
                foreach (var shape in shapes.OfType<JsonObject>())
                {
                    var id = shape["id"]?.GetValue<string>();
                    if (id is not null && byId.TryGetValue(id, out var zone))
                    {
                        Areas.Remove(zone);
                        Areas.Add(zone, new Area(map.Id, shape));
                    }
                }
            }
        }
        // The factory never runs: only zones that TryGetValue just found are selected.
        var bound = zones.Where(zone => Areas.TryGetValue(zone, out _))
            .Select(zone => (zone, area: Areas.GetValue(zone, _ => throw new InvalidOperationException())))
            .ToArray();
        foreach (var zone in zones)
        {
            zone.Edges.Clear();
        }
        foreach (var edge in edges)
        {
            Paths.Remove(edge);
            // Each edge starts with the zones of its two endpoint nodes, without duplicates;
            // geometric crossings are added below.
            edge.Zones = (edge.StartNode?.Zones ?? []).Concat(edge.EndNode?.Zones ?? []).Distinct().ToList();
            if (bound.Length != 0)
            {
                var points = EdgePoints(edge);
                foreach (var (zone, area) in bound)
                {
                    // A zone is added to the edge only if one endpoint lies on the area's map and
                    // some segment crosses the area; the loop stops once the zone is listed.
                    for (var i = 1; i < points.Count && !edge.Zones.Contains(zone); i++)
                    {
                        if ((edge.StartNode?.Map?.Id == area.MapId || edge.EndNode?.Map?.Id == area.MapId)
                            && area.Crosses(points[i - 1], points[i]))
                        {
                            edge.Zones.Add(zone);
                        }
                    }
                }
                // Paths are stored only for edges with zones, which is what HasPassedZone needs.
                if (edge.Zones.Count > 0)
                {
                    Paths.Add(edge, points);
                }
            }
            // Keeps Zone.Edges in step with Edge.Zones, after all zone lists were cleared above.
            foreach (var zone in edge.Zones)
            {
                zone.Edges.Add(edge);
            }
        }
    }

    /// <summary>
    /// Weak keys let an entry disappear along with its Zone or Edge; Add throws on an existing key,
    /// hence the Remove calls before each Add.
    /// </summary>
    private static readonly ConditionalWeakTable<Zone, Area> Areas = [];

    private static readonly ConditionalWeakTable<Edge, List<(double x, double y)>> Paths = [];

    /// <summary>
    /// Zone shape stored in its own frame, centred on _center and unrotated; query points are moved
    /// into that frame before testing.
    /// </summary>
    private sealed class Area
    {
        internal string MapId { get; }

        private readonly (double x, double y) _center;

        private readonly double _sin;

        private readonly double _cos;

        private readonly double _rx;

        private readonly double _ry;

        /// <summary>
        /// Ellipses are tested by their radii alone and store no paths.
        /// </summary>
        private readonly bool _ellipse;

        /// <summary>
        /// Open shapes count only points near their outline, and skip the segment that would close
        /// the path.
        /// </summary>
        private readonly bool _closed;

        /// <summary>
        /// Outline vertices relative to _center, already rotated into the local frame.
        /// </summary>
        private readonly List<(double x, double y)[]> _paths = [];

        internal Area(string mapId, JsonObject shape)
        {
            MapId = mapId;
            var b = shape["base"] ?? throw new InvalidOperationException("区域缺少几何定义。");
            var x0 = Item(b["point"]?["x"]);
            var y0 = Item(b["point"]?["y"]);
            _rx = Item(b["size"]?["w"]) / 2;
            _ry = Item(b["size"]?["h"]) / 2;
            var anchor = shape["anchor"];
            var key = anchor is JsonObject ? anchor["key"]?.GetValue<string>() : anchor?.GetValue<string>();
            // An explicit anchor object gives fractions directly; named keys map to 0, 0.5 or 1,
            // and anything else means top-left (0).
            var ax = anchor is JsonObject ao && ao["anchor"] is JsonObject po
                ? Item(po["x"])
                : key == "center" ? 0.5 : key == "top-right" || key == "bottom-right" ? 1 : 0;
            var ay = anchor is JsonObject ao2 && ao2["anchor"] is JsonObject po2
                ? Item(po2["y"])
                : key == "center" ? 0.5 : key == "bottom-left" || key == "bottom-right" ? 1 : 0;
            // The base point sits at the anchor, so the centre is offset by the half-size scaled
            // by the anchor fraction; for example, x0 10, width 4 and ax 0 give rx 2 and a centre
            // x of 12, while ax 0.5 gives 10.
            _center = (x0 + _rx - 2 * _rx * ax, y0 + _ry - 2 * _ry * ay);
            // The rotation is read in degrees and converted to radians.
            var angle = Item(b["rotate"]) * System.Math.PI / 180;
            _sin = System.Math.Sin(angle);
            _cos = System.Math.Cos(angle);
            var type = shape["type"]?.GetValue<string>();
            _ellipse = type == "ZoneEllipse";
            _closed = b["closed"]?.GetValue<bool>() ?? true;
            if (_ellipse)
            {
                return;
            }
            if (type == "ZoneRect")
            {
                // The rectangle's corners lie at plus and minus the half-size around the centre.
                _paths.Add([(-_rx, -_ry), (_rx, -_ry), (_rx, _ry), (-_rx, _ry)]);
                return;
            }
            // Accepts either several "paths" arrays or a single "points" array; point coordinates
            // are shifted from the anchor origin to the centre, mirroring the centre calculation.
            foreach (var path in (b["paths"] as JsonArray)?.OfType<JsonArray>()
                     ?? (b["points"] is JsonArray points ? [points] : []))
            {
                _paths.Add(path.OfType<JsonObject>()
                    .Select(point => (Item(point["x"]) - _rx + 2 * _rx * ax, Item(point["y"]) - _ry + 2 * _ry * ay))
                    .ToArray());
            }
        }

        /// <summary>
        /// Translates the point to the centre, then rotates it by the negative angle, undoing the
        /// shape's rotation.
        /// </summary>
        private (double x, double y) Local((double x, double y) p)
        {
            var dx = p.x - _center.x;
            var dy = p.y - _center.y;
            return (dx * _cos + dy * _sin, -dx * _sin + dy * _cos);
        }

        internal bool Contains((double x, double y) p) => ContainsLocal(Local(p));

        /// <summary>
        /// Points within 0.01 of any outline segment count as inside; for closed shapes, even-odd
        /// ray casting then decides.
        /// </summary>
        private bool ContainsLocal((double x, double y) p)
        {
            if (_ellipse)
            {
                return _rx > 0 && _ry > 0 && p.x * p.x / (_rx * _rx) + p.y * p.y / (_ry * _ry) <= 1;
            }
            var inside = false;
            foreach (var path in _paths)
            {
                for (var i = 0; i < path.Length - (_closed ? 0 : 1); i++)
                {
                    var a = path[i];
                    var b = path[(i + 1) % path.Length];
                    if (Distance(p, a, b) <= 0.01)
                    {
                        return true;
                    }
                    // The strict comparisons on y skip horizontal edges, so the division never
                    // divides by zero.
                    if (_closed && a.y > p.y != b.y > p.y && p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x)
                    {
                        inside = !inside;
                    }
                }
            }
            return inside;
        }

        /// <summary>
        /// True if either endpoint is inside, or the segment comes within 0.02 of the outline.
        /// </summary>
        internal bool Crosses((double x, double y) from, (double x, double y) to)
        {
            var a = Local(from);
            var b = Local(to);
            if (ContainsLocal(a) || ContainsLocal(b))
            {
                return true;
            }
            if (_ellipse)
            {
                // Scaling by radius plus 0.02 turns the ellipse into a unit circle with a margin;
                // the segment crosses it when its nearest point to the origin is within 1.
                return _rx > 0
                       && _ry > 0
                       && Distance((0, 0), (a.x / (_rx + 0.02), a.y / (_ry + 0.02)), (b.x / (_rx + 0.02), b.y / (_ry + 0.02)))
                       <= 1;
            }
            foreach (var path in _paths)
            {
                for (var i = 0; i < path.Length - (_closed ? 0 : 1); i++)
                {
                    var c = path[i];
                    var d = path[(i + 1) % path.Length];
                    // Bounding-box rejection with the same 0.02 margin avoids the exact tests for
                    // distant segments.
                    if (Math.Max(a.x, b.x) + 0.02 < Math.Min(c.x, d.x) || Math.Min(a.x, b.x) - 0.02 > Math.Max(c.x, d.x)
                        || Math.Max(a.y, b.y) + 0.02 < Math.Min(c.y, d.y) || Math.Min(a.y, b.y) - 0.02 > Math.Max(c.y, d.y))
                    {
                        continue;
                    }
                    // The segments either properly intersect (opposite or zero side signs both
                    // ways) or pass within 0.02 of each other.
                    if ((Side(a, b, c) * Side(a, b, d) <= 0 && Side(c, d, a) * Side(c, d, b) <= 0)
                        || Math.Min(Math.Min(Distance(a, c, d), Distance(b, c, d)), Math.Min(Distance(c, a, b), Distance(d, a, b)))
                        <= 0.02)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Nearest point on segment ab; for example, p (1,1), a (0,0) and b (2,0) give t 0.5 and
        /// (1,0).
        /// </summary>
        internal static (double x, double y) Project((double x, double y) p, (double x, double y) a, (double x, double y) b)
        {
            var dx = b.x - a.x;
            var dy = b.y - a.y;
            var l2 = dx * dx + dy * dy;
            // A zero-length segment projects onto a, and clamping keeps the result between the two
            // endpoints.
            var t = l2 == 0 ? 0 : Math.Clamp(((p.x - a.x) * dx + (p.y - a.y) * dy) / l2, 0, 1);
            return (a.x + t * dx, a.y + t * dy);
        }

        internal static double Distance((double x, double y) p, (double x, double y) a, (double x, double y) b)
        {
            var q = Project(p, a, b);
            var dx = p.x - q.x;
            var dy = p.y - q.y;
            return Math.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Missing JSON values read as 0.
        /// </summary>
        internal static double Item(JsonNode? item) => item?.GetValue<double>() ?? 0;

        /// <summary>
        /// Two-dimensional cross product: its sign tells which side of the line uv the point p lies
        /// on, and it is zero when the three points are collinear.
        /// </summary>
        internal static double Side((double x, double y) u, (double x, double y) v, (double x, double y) p)
            => (v.x - u.x) * (p.y - u.y) - (v.y - u.y) * (p.x - u.x);
    }

    /// <summary>
    /// Samples the edge's curve into a polyline from start to end; returns an empty list when
    /// either node has no position.
    /// </summary>
    private static List<(double x, double y)> EdgePoints(Edge edge)
    {
        if (edge.StartNode?.NodePosition is not { } a || edge.EndNode?.NodePosition is not { } b)
        {
            return [];
        }
        var controls = edge.Trajectory?.ControlPoints;
        // Arc parameters are computed once, outside the per-point function.
        var arc = edge.Type == "EdgeArc" && controls?.Count >= 1
            ? MathHelper.GetArcParam(a.X, a.Y, b.X, b.Y, controls[0].X, controls[0].Y)
            : default;
        (double x, double y) Position(double t) => edge.Type switch
        {
            "EdgeQuadratic" when controls?.Count >= 1 => MathHelper.GetQuadraticPoint(a.X, a.Y, controls[0].X, controls[0].Y, b.X, b.Y, t),
            "EdgeBezier" when controls?.Count >= 2 => MathHelper.GetBezierPoint(a.X, a.Y, controls[0].X, controls[0].Y, controls[1].X, controls[1].Y, b.X, b.Y, t),
            "EdgeArc" when controls?.Count >= 1 => MathHelper.GetArcPoint(arc.xc, arc.yc, arc.r, arc.startAngle, arc.endAngle, arc.clockwise, t),
            _ => (a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t)
        };
        var result = new List<(double x, double y)> { (a.X, a.Y) };
        // Splits [t0,t1] until the quarter, mid and three-quarter curve points all lie within 0.01
        // of the chord, to at most 16 levels; only end points are appended, so the start is added
        // beforehand.
        void Subdivide(double t0, double t1, (double x, double y) p0, (double x, double y) p1, int depth)
        {
            var tm = (t0 + t1) / 2;
            var m = Position(tm);
            if (depth < 16 && (Area.Distance(Position((t0 * 3 + t1) / 4), p0, p1) > 0.01 || Area.Distance(m, p0, p1) > 0.01 || Area.Distance(Position((t0 + t1 * 3) / 4), p0, p1) > 0.01))
            {
                Subdivide(t0, tm, p0, m, depth + 1);
                Subdivide(tm, t1, m, p1, depth + 1);
                return;
            }
            result.Add(p1);
        }
        Subdivide(0, 1, (a.X, a.Y), (b.X, b.Y), 0);
        return result;
    }
}
