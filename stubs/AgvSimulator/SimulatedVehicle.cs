// 替身 / stand-in for the vehicles: one simulated VDA5050 2.0 AGV, an MQTT client of the simulator's broker.
using System.Text;
using System.Text.Json;
using MQTTnet;
using MQTTnet.Protocol;

namespace AgvSimulation;

/// <summary>
/// 模拟车辆 / a simulated vehicle: publishes connection ONLINE and a state every interval; drives the released nodes of an
/// order one node per interval and runs each node action WAITING → RUNNING → FINISHED; reports instant actions FINISHED.
/// </summary>
public sealed class SimulatedVehicle
{
    #region 字段 / fields

    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly object _sync = new();
    private readonly AgvSimulatorOptions _options;
    private readonly Action<string> _log;
    private readonly string _topic;
    private IMqttClient? _client;
    private long _headerId;

    private string _orderId = "";
    private long _orderUpdateId;
    private string _lastNodeId;
    private long _lastNodeSequenceId;
    private bool _driving;
    private double _x, _y, _theta, _vx, _vy;
    private readonly string _mapId;
    /// <summary>
    /// The battery charge is set once from the options and never changes afterwards, whereas a real
    /// vehicle's charge falls while it drives and rises while it charges.
    /// </summary>
    private readonly double _battery;
    /// <summary>未经过的节点/边(按 sequenceId) / nodes and edges not yet passed, by sequenceId</summary>
    private readonly SortedDictionary<long, OrderNode> _nodes = [];
    private readonly SortedDictionary<long, OrderEdge> _edges = [];
    /// <summary>当前节点待执行的动作 / actions still to run at the current node</summary>
    private readonly List<string> _pending = [];
    private readonly List<ActionStateMessage> _actionStates = [];

    #endregion

    #region 构造 / construction

    internal SimulatedVehicle(VehicleOptions vehicle, AgvSimulatorOptions options, Action<string> log)
    {
        _options = options;
        _log = log;
        Manufacturer = vehicle.Manufacturer;
        SerialNumber = vehicle.SerialNumber;
        _topic = $"uagv/v2/{Manufacturer}/{SerialNumber}";
        _lastNodeId = vehicle.NodeId;
        _x = vehicle.X;
        _y = vehicle.Y;
        _theta = vehicle.Theta;
        _mapId = vehicle.MapId;
        _battery = vehicle.Battery;
    }

    #endregion

    #region 属性 / properties

    public string Manufacturer { get; }
    public string SerialNumber { get; }

    /// <summary>静默: 不再发布任何消息(模拟断电的车) / silent: publishes nothing (a vehicle that went dead)</summary>
    public bool IsSilent { get; set; }

    /// <summary>当前订单 / current order id</summary>
    public string OrderId { get { lock (_sync) return _orderId; } }

    /// <summary>最后经过的节点 / last node reached</summary>
    public string LastNodeId { get { lock (_sync) return _lastNodeId; } }

    #endregion

    #region 连接 / link

    internal async Task ConnectAsync(CancellationToken cancellationToken)
    {
        var broken = Serialize(NewConnection("CONNECTIONBROKEN"));
        var options = new MqttClientOptionsBuilder()
            .WithClientId($"{Manufacturer}-{SerialNumber}")
            .WithTcpServer(_options.Host, _options.Port)
            .WithCleanSession(true)
            .WithWillTopic($"{_topic}/connection")
            .WithWillPayload(broken)
            .WithWillRetain(true)
            .WithWillQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce)
            .Build();

        _client = new MqttClientFactory().CreateMqttClient();
        _client.ApplicationMessageReceivedAsync += e =>
        {
            var topic = e.ApplicationMessage.Topic;
            var payload = e.ApplicationMessage.ConvertPayloadToString();
            try
            {
                if (topic.EndsWith("/order", StringComparison.Ordinal))
                    OnOrder(JsonSerializer.Deserialize<OrderMessage>(payload, Json)!);
                else if (topic.EndsWith("/instantActions", StringComparison.Ordinal))
                    OnInstantActions(JsonSerializer.Deserialize<InstantActionsMessage>(payload, Json)!);
            }
            catch (JsonException ex)
            {
                _log($"{SerialNumber}: rejected {topic}: {ex.Message}");
                return Task.CompletedTask;
            }
            return PublishStateAsync(CancellationToken.None);
        };

        await _client.ConnectAsync(options, cancellationToken);
        await _client.SubscribeAsync(new MqttClientSubscribeOptionsBuilder()
            .WithTopicFilter($"{_topic}/order", MqttQualityOfServiceLevel.AtLeastOnce)
            .WithTopicFilter($"{_topic}/instantActions", MqttQualityOfServiceLevel.AtLeastOnce)
            .Build(), cancellationToken);
        await PublishAsync("connection", NewConnection("ONLINE"), true, cancellationToken);
        _log($"{SerialNumber}: ONLINE at node {_lastNodeId} ({_x}, {_y})");
    }

    internal async Task DisconnectAsync()
    {
        if (_client is null)
            return;
        if (_client.IsConnected)
        {
            await PublishAsync("connection", NewConnection("OFFLINE"), true, CancellationToken.None);
            await _client.DisconnectAsync();
        }
        _client.Dispose();
        _client = null;
    }

    #endregion

    #region 节拍 / tick

    /// <summary>一拍: 执行一个动作步骤或行驶一个节点, 然后发布 state / one tick: one action step or one node, then state</summary>
    internal Task TickAsync(CancellationToken cancellationToken)
    {
        lock (_sync)
        {
            _vx = _vy = 0;
            if (_pending.Count > 0)
                StepAction();
            else if (TryNextStep(out var edge, out var node))
                Drive(edge, node);
            _driving = _pending.Count == 0 && TryNextStep(out _, out _);
        }
        return PublishStateAsync(cancellationToken);
    }

    private void StepAction()
    {
        var state = _actionStates.Find(item => item.ActionId == _pending[0]);
        if (state is null || state.ActionStatus is "FINISHED" or "FAILED")
        {
            _pending.RemoveAt(0);
            return;
        }
        if (state.ActionStatus == "WAITING")
        {
            state.ActionStatus = "RUNNING";
            return;
        }
        // Each node or edge action runs for two ticks whatever its type, going WAITING, then
        // RUNNING, then FINISHED, and never fails by itself; a real vehicle spends as long as the
        // action takes and can report it FAILED.
        state.ActionStatus = "FINISHED";
        _pending.RemoveAt(0);
        _log($"{SerialNumber}: action {state.ActionType} {state.ActionId} FINISHED at node {_lastNodeId}");
    }

    private bool TryNextStep(out OrderEdge edge, out OrderNode node)
    {
        node = null!;
        return _edges.TryGetValue(_lastNodeSequenceId + 1, out edge!) && edge.Released &&
               _nodes.TryGetValue(_lastNodeSequenceId + 2, out node!) && node.Released;
    }

    /// <summary>
    /// The vehicle jumps straight onto the next node within a single tick, and its velocity is that
    /// jump divided by the interval; a real vehicle moves along the edge and reports the positions
    /// in between.
    /// </summary>
    private void Drive(OrderEdge edge, OrderNode node)
    {
        _edges.Remove(edge.SequenceId);
        _nodes.Remove(node.SequenceId);
        if (node.NodePosition is { } position)
        {
            var seconds = Math.Max(_options.IntervalMilliseconds, 1) / 1000.0;
            _vx = (position.X - _x) / seconds;
            _vy = (position.Y - _y) / seconds;
            _x = position.X;
            _y = position.Y;
            _theta = position.Theta ?? _theta;
        }
        _lastNodeId = node.NodeId;
        _lastNodeSequenceId = node.SequenceId;
        Queue(edge.Actions);
        Queue(node.Actions);
        _log($"{SerialNumber}: reached node {node.NodeId} (sequence {node.SequenceId})");
    }

    private void Queue(List<ActionMessage> actions)
    {
        foreach (var action in actions)
        {
            if (!_pending.Contains(action.ActionId))
                _pending.Add(action.ActionId);
        }
    }

    #endregion

    #region 订单与即时动作 / order and instant actions

    private void OnOrder(OrderMessage order)
    {
        lock (_sync)
        {
            var first = order.Nodes.Count == 0 ? long.MaxValue : order.Nodes.Min(item => item.SequenceId);
            if (order.OrderId == _orderId)
            {
                // 更新: 同一订单只接受更大的 orderUpdateId, 从拼接节点起替换 / update: replace from the stitching node on
                if (order.OrderUpdateId <= _orderUpdateId)
                    return;
                foreach (var key in _nodes.Keys.Where(key => key >= first).ToList())
                    _nodes.Remove(key);
                foreach (var key in _edges.Keys.Where(key => key > first).ToList())
                    _edges.Remove(key);
            }
            else
            {
                // 新订单: 首节点即当前节点, 视为已经过 / new order: its first node is where the vehicle stands
                _nodes.Clear();
                _edges.Clear();
                _pending.Clear();
                _actionStates.RemoveAll(item => _orderActionIds.Contains(item.ActionId));
                _orderActionIds.Clear();
                _orderId = order.OrderId;
                if (order.Nodes.Count > 0)
                {
                    _lastNodeSequenceId = first;
                    _lastNodeId = order.Nodes.First(item => item.SequenceId == first).NodeId;
                }
            }
            _orderUpdateId = order.OrderUpdateId;

            foreach (var node in order.Nodes)
            {
                AddActionStates(node.Actions);
                if (node.SequenceId > _lastNodeSequenceId)
                    _nodes[node.SequenceId] = node;
                else if (node.SequenceId == _lastNodeSequenceId)
                    Queue(node.Actions);
            }
            foreach (var edge in order.Edges)
            {
                AddActionStates(edge.Actions);
                if (edge.SequenceId > _lastNodeSequenceId)
                    _edges[edge.SequenceId] = edge;
            }
            _log($"{SerialNumber}: order {order.OrderId}/{order.OrderUpdateId}: {order.Nodes.Count} nodes, {order.Edges.Count} edges");
        }
    }

    private readonly HashSet<string> _orderActionIds = [];

    private void AddActionStates(List<ActionMessage> actions)
    {
        foreach (var action in actions)
        {
            if (!_orderActionIds.Add(action.ActionId))
                continue;
            _actionStates.Add(new ActionStateMessage
            {
                ActionId = action.ActionId,
                ActionType = action.ActionType,
                ActionDescription = action.ActionDescription,
                ActionStatus = "WAITING",
            });
        }
    }

    private void OnInstantActions(InstantActionsMessage message)
    {
        lock (_sync)
        {
            foreach (var action in message.Actions)
            {
                if (_actionStates.Exists(item => item.ActionId == action.ActionId))
                    continue;
                if (action.ActionType == "cancelOrder")
                {
                    // 取消订单: 清除未走的节点/边, 未完成的订单动作记为 FAILED / drop the rest of the order
                    _nodes.Clear();
                    _edges.Clear();
                    _pending.Clear();
                    foreach (var state in _actionStates.Where(item => _orderActionIds.Contains(item.ActionId) && item.ActionStatus is "WAITING" or "RUNNING"))
                        state.ActionStatus = "FAILED";
                    _driving = false;
                }
                // Every instant action is recorded as FINISHED at once, without doing anything
                // beyond clearing the order for cancelOrder; a real vehicle carries the action out
                // first, which can take time, before reporting it finished.
                _actionStates.Add(new ActionStateMessage
                {
                    ActionId = action.ActionId,
                    ActionType = action.ActionType,
                    ActionDescription = action.ActionDescription,
                    ActionStatus = "FINISHED",
                });
                _log($"{SerialNumber}: instant action {action.ActionType} {action.ActionId} FINISHED");
            }
        }
    }

    #endregion

    #region 发布 / publish

    private Task PublishStateAsync(CancellationToken cancellationToken)
    {
        StateMessage state;
        lock (_sync)
        {
            state = new StateMessage
            {
                HeaderId = Interlocked.Increment(ref _headerId),
                Timestamp = Now(),
                Manufacturer = Manufacturer,
                SerialNumber = SerialNumber,
                OrderId = _orderId,
                OrderUpdateId = _orderUpdateId,
                LastNodeId = _lastNodeId,
                LastNodeSequenceId = _lastNodeSequenceId,
                Driving = _driving,
                NodeStates = _nodes.Values.Select(node => new NodeStateMessage
                {
                    NodeId = node.NodeId,
                    SequenceId = node.SequenceId,
                    Released = node.Released,
                    NodePosition = node.NodePosition,
                }).ToList(),
                EdgeStates = _edges.Values.Select(edge => new EdgeStateMessage
                {
                    EdgeId = edge.EdgeId,
                    SequenceId = edge.SequenceId,
                    Released = edge.Released,
                }).ToList(),
                AgvPosition = new AgvPositionMessage { X = _x, Y = _y, Theta = _theta, MapId = _mapId },
                Velocity = new VelocityMessage { Vx = _vx, Vy = _vy },
                ActionStates = _actionStates.Select(item => new ActionStateMessage
                {
                    ActionId = item.ActionId,
                    ActionType = item.ActionType,
                    ActionDescription = item.ActionDescription,
                    ActionStatus = item.ActionStatus,
                }).ToList(),
                BatteryState = new BatteryStateMessage { BatteryCharge = _battery },
            };
        }
        return PublishAsync("state", state, false, cancellationToken);
    }

    private async Task PublishAsync<T>(string subtopic, T message, bool retain, CancellationToken cancellationToken)
    {
        var client = _client;
        if (IsSilent || client is null || !client.IsConnected)
            return;
        var payload = Serialize(message);
        await client.PublishAsync(new MqttApplicationMessageBuilder()
            .WithTopic($"{_topic}/{subtopic}")
            .WithPayload(payload)
            .WithRetainFlag(retain)
            .WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtLeastOnce)
            .Build(), cancellationToken);
    }

    private ConnectionMessage NewConnection(string connectionState) => new()
    {
        HeaderId = Interlocked.Increment(ref _headerId),
        Timestamp = Now(),
        Manufacturer = Manufacturer,
        SerialNumber = SerialNumber,
        ConnectionState = connectionState,
    };

    private static byte[] Serialize<T>(T message) => Encoding.UTF8.GetBytes(JsonSerializer.Serialize(message, Json));

    private static string Now() => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");

    #endregion
}
