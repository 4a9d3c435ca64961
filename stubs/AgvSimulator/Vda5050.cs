// 替身 / stand-in for the vehicles: the VDA5050 2.0 messages the simulated AGVs read and write (JSON, camelCase).
namespace AgvSimulation;

#region 接收 / received

/// <summary>
/// VDA5050 order messages also carry the header fields headerId, timestamp, version, manufacturer
/// and serialNumber. This class has no properties for them, so a received order keeps none of them.
/// </summary>
internal sealed class OrderMessage
{
    public string OrderId { get; set; } = "";
    public long OrderUpdateId { get; set; }
    public string? ZoneSetId { get; set; }
    public List<OrderNode> Nodes { get; set; } = [];
    public List<OrderEdge> Edges { get; set; } = [];
}

internal sealed class OrderNode
{
    public string NodeId { get; set; } = "";
    public long SequenceId { get; set; }
    public bool Released { get; set; }
    public NodePositionMessage? NodePosition { get; set; }
    public List<ActionMessage> Actions { get; set; } = [];
}

internal sealed class OrderEdge
{
    public string EdgeId { get; set; } = "";
    public long SequenceId { get; set; }
    public bool Released { get; set; }
    public string StartNodeId { get; set; } = "";
    public string EndNodeId { get; set; } = "";
    public List<ActionMessage> Actions { get; set; } = [];
}

internal sealed class NodePositionMessage
{
    public double X { get; set; }
    public double Y { get; set; }
    public double? Theta { get; set; }
    public string MapId { get; set; } = "";
}

/// <summary>
/// VDA5050 actions also carry an actionParameters list. This class has no such property, so the
/// parameters of received actions are not kept.
/// </summary>
internal sealed class ActionMessage
{
    public string ActionId { get; set; } = "";
    public string ActionType { get; set; } = "";
    public string? ActionDescription { get; set; }
    public string BlockingType { get; set; } = "HARD";
}

internal sealed class InstantActionsMessage
{
    public List<ActionMessage> Actions { get; set; } = [];
}

#endregion

#region 发布 / published

internal sealed class ConnectionMessage
{
    public long HeaderId { get; set; }
    public string Timestamp { get; set; } = "";
    public string Version { get; set; } = "2.0.0";
    public string Manufacturer { get; set; } = "";
    public string SerialNumber { get; set; } = "";
    public string ConnectionState { get; set; } = "";
}

internal sealed class StateMessage
{
    public long HeaderId { get; set; }
    public string Timestamp { get; set; } = "";
    public string Version { get; set; } = "2.0.0";
    public string Manufacturer { get; set; } = "";
    public string SerialNumber { get; set; } = "";
    public string OrderId { get; set; } = "";
    public long OrderUpdateId { get; set; }
    public string LastNodeId { get; set; } = "";
    public long LastNodeSequenceId { get; set; }
    public bool Driving { get; set; }
    public bool Paused { get; set; }
    public bool NewBaseRequest { get; set; }
    public double DistanceSinceLastNode { get; set; }
    public string OperatingMode { get; set; } = "AUTOMATIC";
    public List<NodeStateMessage> NodeStates { get; set; } = [];
    public List<EdgeStateMessage> EdgeStates { get; set; } = [];
    public AgvPositionMessage AgvPosition { get; set; } = new();
    public VelocityMessage Velocity { get; set; } = new();
    public List<object> Loads { get; set; } = [];
    public List<ActionStateMessage> ActionStates { get; set; } = [];
    public BatteryStateMessage BatteryState { get; set; } = new();
    public List<object> Errors { get; set; } = [];
    public List<object> Information { get; set; } = [];
    public SafetyStateMessage SafetyState { get; set; } = new();
}

internal sealed class NodeStateMessage
{
    public string NodeId { get; set; } = "";
    public long SequenceId { get; set; }
    public bool Released { get; set; }
    public NodePositionMessage? NodePosition { get; set; }
}

internal sealed class EdgeStateMessage
{
    public string EdgeId { get; set; } = "";
    public long SequenceId { get; set; }
    public bool Released { get; set; }
}

internal sealed class AgvPositionMessage
{
    public double X { get; set; }
    public double Y { get; set; }
    public double Theta { get; set; }
    public string MapId { get; set; } = "";
    public bool PositionInitialized { get; set; } = true;
    public double LocalizationScore { get; set; } = 1;
    public double DeviationRange { get; set; }
}

internal sealed class VelocityMessage
{
    public double Vx { get; set; }
    public double Vy { get; set; }
    public double Omega { get; set; }
}

internal sealed class ActionStateMessage
{
    public string ActionId { get; set; } = "";
    public string? ActionType { get; set; }
    public string? ActionDescription { get; set; }
    public string ActionStatus { get; set; } = "WAITING";
    public string? ResultDescription { get; set; }
}

internal sealed class BatteryStateMessage
{
    public double BatteryCharge { get; set; }
    public bool Charging { get; set; }
}

internal sealed class SafetyStateMessage
{
    public string EStop { get; set; } = "NONE";
    public bool FieldViolation { get; set; }
}

#endregion
