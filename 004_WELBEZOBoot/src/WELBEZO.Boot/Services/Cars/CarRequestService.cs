/*
 * Builds VDA5050 order and instantActions messages for one car and queues only what changed on
 * that car's MQTT session. Execute first copies the current task route and the car's instant
 * actions into a RequestPlan under the boot service's read lock. Once the vehicle has reported a
 * state, BuildOrder compares the captured route with the nodes and edges already sent, and yields
 * a new order, an update from the stitching node, or nothing. Instant actions are remembered by
 * id, so each is sent once while it stays on the car. Messages are queued with Prepare and
 * published by Request, and the fields keep this car's send state between calls.
 */
using Common.NETCore.Extensions;
using Common.NETCore.Helpers;
using System.Text.Json;
using WELBEZO.Core.Services;
using WELBEZO.Boot.Services.Cars.Interfaces;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Services.Data.Interfaces;
using WELBEZO.Data.Services.Record.Interfaces;
using WELBEZO.Data.Services.Instant.Interfaces;
using WELBEZO.Data.Models.Instant;
using WELBEZO.Data.Models.Flow;
using WELBEZO.Data.Dtos.Instant;
using WELBEZO.Core.Extensions;
using WELBEZO.Boot.Services.Traffics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using WELBEZO.Data.Consts.Data;
using WELBEZO.Data.Models.Base;
using State = WELBEZO.Data.Models.State.State;

namespace WELBEZO.Boot.Services.Cars;

/// <summary>
/// 客户端请求服务（默认 "Default"）：由车辆运行时生成 VDA5050 2.0 的 order（任务实例的已规划节点/路段，
/// 当前进程的动作）与 instantActions（已发布的即时动作），只把变化交给会话服务发布。
/// Request service ("Default"): builds the VDA5050 order and instantActions from the car's runtime; hands only what
/// changed to the session.
/// </summary>
public sealed class CarRequestService(ILogger<CarRequestService>? logger = null) : ICarRequestService
{
    #region 字段

    /// <summary>
    /// A missing logger falls back to NullLogger, so the logging calls below need no null check.
    /// </summary>
    private readonly ILogger _logger = logger ?? NullLogger<CarRequestService>.Instance;

    /// <summary> 已发订单 Id（任务实例 Id） / order id sent last (the task instance id) </summary>
    private string? _orderId;
    /// <summary>
    /// Counts updates within one order. It is 0 for a new order, is taken from the vehicle's
    /// reported value after a link restart, and grows by one per real change.
    /// </summary>
    private long _orderUpdateId;
    /// <summary> 已发订单的节点/路段（按 sequenceId，更新时从拼接节点起替换） / the nodes and edges sent, merged over updates </summary>
    private List<OrderNode> _nodes = [];
    /// <summary>
    /// Edges sent so far; their odd sequence ids sit between the even ids of the nodes.
    /// </summary>
    private List<OrderEdge> _edges = [];
    /// <summary> 已发的即时动作 / instant actions sent </summary>
    private readonly HashSet<string> _instantActionIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Order and instantActions messages have separate header counters. Each message pre-increments
    /// its counter, so the first message of each kind has header id 1.
    /// </summary>
    private long _orderHeaderId;
    private long _instantHeaderId;

    #endregion

    #region 属性

    /// <summary> 所属客户端服务 / the car service </summary>
    internal CarService CarService { get; private set; } = default!;

    #endregion

    #region 初始化

    /// <summary>
    /// Must run before Execute, which reads CarService to find the session and the boot service.
    /// </summary>
    public void Initialize(CarService carService) => CarService = carService;

    #endregion

    #region 执行

    /// <summary>
    /// 执行：读车辆运行时，准备变化的 order / instantActions，交会话服务发布 / build and hand over what changed
    /// </summary>
    public void Execute(Car car)
    {
        // If the car service's session is not a CarSessionService, nothing is prepared or
        // published.
        var session = CarSessionService.Find(CarService);
        if (session is null)
            return;

        // Capture copies everything into records inside the lock, so the message building below
        // runs without holding it.
        var plan = CarService.BootService.ReadLock(() => Capture(car));

        // 订单在收到车辆的 state 之后才发 / orders wait for the vehicle's first state
        if (plan.Order is { } order && session.Read().State is { } state && BuildOrder(plan, order, state) is { } orderMessage)
        {
            // Uses the session's camelCase options, which leave null members out of the JSON.
            session.Prepare("order", JsonSerializer.Serialize(orderMessage, CarSessionService.Json));
            _logger.LogInformation("{Car} order {OrderId}/{OrderUpdateId}: {Nodes} 节点 / nodes",
                plan.Code, orderMessage.OrderId, orderMessage.OrderUpdateId, orderMessage.Nodes.Count);
        }

        // Ids no longer on the car at all are forgotten, so the set does not grow. Ids still
        // present but no longer Released stay remembered and are not resent.
        _instantActionIds.IntersectWith(plan.InstantActionIds);
        // HashSet.Add returns false for ids already sent, so only newly released actions pass. For
        // example, if {a} was sent and {a, b} are released now, only b goes out.
        var actions = plan.InstantActions.Where(item => _instantActionIds.Add(item.ActionId)).ToList();
        if (actions.Count > 0)
        {
            var message = new InstantActionsMessage(++_instantHeaderId, Timestamp(), Version, plan.Manufacturer, plan.SerialNumber, actions);
            session.Prepare("instantActions", JsonSerializer.Serialize(message, CarSessionService.Json));
            _logger.LogInformation("{Car} instantActions: {Actions}", plan.Code, string.Join(", ", actions.Select(item => item.ActionType)));
        }

        // Called even when nothing new was prepared; when the link is down it starts a reconnect
        // instead of publishing.
        session.Request(car);
    }

    #endregion

    #region 读取运行时

    /// <summary>
    /// 在读锁内抓取生成报文所需的数据 / capture, under the core read lock, what the messages need
    /// </summary>
    private static RequestPlan Capture(Car car)
    {
        var instantActions = new List<ActionMessage>();
        var instantActionIds = new List<string>();
        foreach (var action in car.CarInstantActions)
        {
            // Every id is collected, released or not, for the intersection in Execute; only
            // Released actions become messages.
            instantActionIds.Add(action.Id!);
            if (action.State == nameof(InstantActionState.Released))
                instantActions.Add(ToMessage(action.Id!, action.ActionType, action.ActionDescription, action.BlockingType,
                    action.CarInstantParameters.Select(item => new ActionParameterMessage(item.Key, item.Value))));
        }

        return new RequestPlan(car.Code, car.Manufacturer, car.SerialNumber, CaptureOrder(car), instantActions, instantActionIds);
    }

    /// <summary>
    /// 当前任务的路线：从当前节点起的已规划节点/路段（Curr 为已释放），当前进程的动作挂在其目标节点上；
    /// 路线尚未规划到目标时不生成 / the route from the current node; none until it is planned to the process target
    /// </summary>
    private static OrderPlan? CaptureOrder(Car car)
    {
        // No order is built without a current task, process and node, or while the process is in a
        // stop state.
        if (car.CurrTaskInstance is not { } task || car.CurrTaskInstanceProcess is not { } process ||
            process.State.IsTaskInstanceProcessStopState() || car.CurrNode is not { } currNode)
        {
            return null;
        }

        // The target is the process's node or, for an edge process, that edge's end node.
        var target = process.Node ?? process.Edge?.EndNode;
        if (target is null)
            return null;

        // The current node always opens the route and is always marked released.
        var nodes = new List<Node> { currNode };
        var nodeReleased = new List<bool> { true };
        var edges = new List<(Edge Edge, bool Released)>();
        var index = car.CarNodes.FindIndex(item => ReferenceEquals(item.Node, currNode));
        // The planned route is used only if the current node is in CarNodes and there is exactly
        // one more node than edges. Otherwise the route is just the current node, which yields an
        // order only when that node is the target.
        if (index >= 0 && car.CarNodes.Count == car.CarEdges.Count + 1)
        {
            // 已释放部分必须连续：一旦有未释放的，其后全部未释放 / the released part is a prefix
            var released = true;
            // Edge i joins CarNodes[i] to CarNodes[i + 1], so the walk starts at the current
            // node's index.
            for (var i = index; i < car.CarEdges.Count; i++)
            {
                var carEdge = car.CarEdges[i];
                var carNode = car.CarNodes[i + 1];
                if (carEdge.Edge is null || carNode.Node is null)
                    return null;
                // Once any edge or node is not Curr, released stays false. For example, types
                // Curr, Curr, Plan, Curr give true, true, false, false.
                released &= carEdge.Type == CarEdgeConst.Type.Curr && carNode.Type == CarNodeConst.Type.Curr;
                edges.Add((carEdge.Edge, released));
                nodes.Add(carNode.Node);
                nodeReleased.Add(released);
            }
        }

        // The route must end at the target node object; a route not yet planned that far produces
        // no order this round.
        if (!ReferenceEquals(nodes[^1], target))
            return null;

        // Every action of the current process is attached to the last node only.
        var actions = process.TaskInstanceActions
            .Select(action => ToMessage(action.Id!, action.ActionType, action.ActionDescription, action.BlockingType,
                action.TaskInstanceParameters.Select(item => new ActionParameterMessage(item.Key, item.Value))))
            .ToList();

        var orderNodes = new List<OrderNode>(nodes.Count);
        for (var i = 0; i < nodes.Count; i++)
        {
            var node = nodes[i];
            var position = node.NodePosition is { } p
                ? new NodePositionMessage(p.X, p.Y, p.Theta, p.AllowedDeviationXY, p.AllowedDeviationTheta, p.MapId, p.MapDescription)
                : null;
            // Sequence ids are left at 0 here and are assigned in BuildOrder.
            orderNodes.Add(new OrderNode(VdaId(node.NodeId, node.Code), 0, nodeReleased[i], position, i == nodes.Count - 1 ? actions : []));
        }

        var orderEdges = edges.Select(item => new OrderEdge(VdaId(item.Edge.EdgeId, item.Edge.Code), 0, item.Released,
            VdaId(item.Edge.StartNode?.NodeId, item.Edge.StartNode?.Code), VdaId(item.Edge.EndNode?.NodeId, item.Edge.EndNode?.Code), [])).ToList();

        return new OrderPlan(task.Id!, orderNodes, orderEdges);
    }

    private static ActionMessage ToMessage(string id, string type, string? description, string blockingType, IEnumerable<ActionParameterMessage> parameters)
        => new(type, id, description, blockingType, parameters.ToList());

    /// <summary> VDA5050 的节点/路段标识：优先 NodeId/EdgeId，否则编码 / the VDA id, else the code </summary>
    internal static string VdaId(string? vdaId, string? code) => string.IsNullOrWhiteSpace(vdaId) ? code ?? "" : vdaId;

    #endregion

    #region 生成订单

    /// <summary>
    /// 新任务发新订单（sequenceId 从 0 起，节点偶数、路段奇数）；同一任务从上次已释放的最后节点（拼接节点）起发更新，
    /// 内容未变则不发 / a new order per task; later an update from the stitching node, only when something changed
    /// </summary>
    private OrderMessage? BuildOrder(RequestPlan plan, OrderPlan order, string stateJson)
    {
        // When a new order id is seen but the vehicle's state already reports that order, the sent
        // lists are rebuilt from the state, so the code below takes the update path instead of
        // starting a new order.
        if (order.OrderId != _orderId && JsonSerializer.Deserialize<State>(stateJson, CarSessionService.Json) is { } state && state.OrderId == order.OrderId)
        {
            // 任务中链路重启：车辆仍持有本订单，从它报告的 orderUpdateId 与节点续发更新 /
            // the link restarted during the task: the vehicle still holds the order, so go on from the update id and nodes it reports
            _orderId = state.OrderId;
            _orderUpdateId = state.OrderUpdateId;
            // The vehicle's last node is placed first and released, at its reported sequence id,
            // so it becomes the stitching node below.
            _nodes = [new OrderNode(state.LastNodeId ?? "", state.LastNodeSequenceId, true, null, []),
                .. state.NodeStates.OrderBy(item => item.SequenceId).Select(item => new OrderNode(item.NodeId, item.SequenceId, item.Released, null, []))];
            // Start and end node ids are left empty; edges are only compared through Key, which
            // ignores them.
            _edges = state.EdgeStates.OrderBy(item => item.SequenceId).Select(item => new OrderEdge(item.EdgeId, item.SequenceId, item.Released, "", "", [])).ToList();
        }

        // A new order starts at sequence 0, with nodes 0, 2, 4… and edges 1, 3, 5…
        if (order.OrderId != _orderId)
        {
            _orderId = order.OrderId;
            _orderUpdateId = 0;
            _nodes = Sequence(order.Nodes, 0);
            _edges = Sequence(order.Edges, 1);
            return NewMessage(plan, _nodes, _edges);
        }

        // 拼接节点：已发的最后一个已释放节点 / stitching node: the last released node sent
        var stitch = _nodes.LastOrDefault(item => item.Released) ?? _nodes[0];
        // Looks for the stitching node in the new route by id; if it is not found, the route is
        // treated as changed.
        var start = order.Nodes.FindIndex(item => item.NodeId == stitch.NodeId);
        long sequence;
        if (start >= 0)
        {
            // The update begins at the stitching node itself and keeps its sequence id.
            sequence = stitch.SequenceId;
        }
        else
        {
            // 路线已改：从当前节点起，沿用它在已发订单中的 sequenceId / route changed: restart at the current node
            start = 0;
            // Reuses the sequence id the current node had in the sent order, at or before the
            // stitch. If the current node was not sent, the stitch's id is used.
            sequence = _nodes.LastOrDefault(item => item.NodeId == order.Nodes[0].NodeId && item.SequenceId <= stitch.SequenceId)?.SequenceId
                ?? stitch.SequenceId;
        }

        // Example: with the stitch at sequence 4 and index 2, nodes from index 2 get 4, 6, 8… and
        // their edges get 5, 7….
        var nodes = Sequence(order.Nodes.Skip(start), sequence);
        var edges = Sequence(order.Edges.Skip(start), sequence + 1);
        // Compares against the sent tail from the same sequence on. A node that becomes released
        // changes its Key, so it triggers an update.
        var sentNodes = _nodes.Where(item => item.SequenceId >= sequence).ToList();
        var sentEdges = _edges.Where(item => item.SequenceId > sequence).ToList();
        if (nodes.Select(Key).SequenceEqual(sentNodes.Select(Key)) && edges.Select(Key).SequenceEqual(sentEdges.Select(Key)))
            return null;

        // orderUpdateId grows only when the route or release flags actually changed.
        _orderUpdateId++;
        // Keeps the sent part before the update start and replaces the rest, so the lists always
        // mirror the last state sent.
        _nodes = [.. _nodes.Where(item => item.SequenceId < sequence), .. nodes];
        _edges = [.. _edges.Where(item => item.SequenceId < sequence), .. edges];
        // An update carries only the nodes and edges from the stitching point onward.
        return NewMessage(plan, nodes, edges);
    }

    /// <summary>
    /// Reads _orderId and _orderUpdateId when called, so BuildOrder sets both first.
    /// </summary>
    private OrderMessage NewMessage(RequestPlan plan, List<OrderNode> nodes, List<OrderEdge> edges)
        => new(++_orderHeaderId, Timestamp(), Version, plan.Manufacturer, plan.SerialNumber, _orderId!, _orderUpdateId, nodes, edges);

    /// <summary>
    /// first + 2i spaces the ids by two: nodes start at an even first and edges at first + 1, so
    /// the two interleave.
    /// </summary>
    private static List<OrderNode> Sequence(IEnumerable<OrderNode> nodes, long first)
        => nodes.Select((item, i) => item with { SequenceId = first + 2L * i }).ToList();

    private static List<OrderEdge> Sequence(IEnumerable<OrderEdge> edges, long first)
        => edges.Select((item, i) => item with { SequenceId = first + 2L * i }).ToList();

    /// <summary>
    /// Node position is not part of the key, so a change of position alone does not trigger an
    /// update.
    /// </summary>
    private static string Key(OrderNode node)
        => $"{node.NodeId}|{node.SequenceId}|{node.Released}|{string.Join(",", node.Actions.Select(item => item.ActionId))}";

    /// <summary>
    /// Start/end node ids and edge actions are not part of the key.
    /// </summary>
    private static string Key(OrderEdge edge) => $"{edge.EdgeId}|{edge.SequenceId}|{edge.Released}";

    /// <summary>
    /// Put in the header of every message this class sends.
    /// </summary>
    private const string Version = "2.0.0";

    /// <summary>
    /// UTC time with milliseconds and a trailing Z.
    /// </summary>
    private static string Timestamp() => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");

    #endregion

    #region VDA5050 报文

    /// <summary> 读锁内抓取的数据 / what was captured under the read lock </summary>
    private sealed record RequestPlan(string Code, string Manufacturer, string SerialNumber, OrderPlan? Order,
        List<ActionMessage> InstantActions, List<string> InstantActionIds);

    /// <summary>
    /// OrderId is the current task instance's id.
    /// </summary>
    private sealed record OrderPlan(string OrderId, List<OrderNode> Nodes, List<OrderEdge> Edges);

    /// <summary> order 报文 / VDA5050 order </summary>
    private sealed record OrderMessage(long HeaderId, string Timestamp, string Version, string Manufacturer, string SerialNumber,
        string OrderId, long OrderUpdateId, List<OrderNode> Nodes, List<OrderEdge> Edges);

    private sealed record OrderNode(string NodeId, long SequenceId, bool Released, NodePositionMessage? NodePosition, List<ActionMessage> Actions);

    private sealed record OrderEdge(string EdgeId, long SequenceId, bool Released, string StartNodeId, string EndNodeId, List<ActionMessage> Actions);

    private sealed record NodePositionMessage(double X, double Y, double Theta, double AllowedDeviationXY, double AllowedDeviationTheta,
        string MapId, string? MapDescription);

    /// <summary> instantActions 报文 / VDA5050 instantActions </summary>
    private sealed record InstantActionsMessage(long HeaderId, string Timestamp, string Version, string Manufacturer, string SerialNumber,
        List<ActionMessage> Actions);

    private sealed record ActionMessage(string ActionType, string ActionId, string? ActionDescription, string BlockingType,
        List<ActionParameterMessage> ActionParameters);

    private sealed record ActionParameterMessage(string Key, string? Value);

    #endregion
}
