using Common.Service.Entities;

namespace WELBEZO.Data.Entities.Factsheet;

/// <summary>
/// String length limits for protocol messages. MsgLen is counted in bytes and the other lengths in
/// characters. The values are stored as int, so nothing above 2^31-1 fits. When IdNumericalOnly is
/// true, an id like 0815 is allowed and one like node_42_1-0 is not.
/// </summary>
public class MaxStringLensEntity : AuditEntity
{
    /// <summary>
    /// Foreign key to the owning ProtocolLimitsEntity.
    /// </summary>
    public required string ProtocolLimitsId { get; set; }

    /// <summary>
    /// Maximum length of whole message to be interchanged (sum of all topics).
    ///Type: UInt32
    ///Unit: byte
    ///Value Range: (0..2^32-1)
    /// </summary>
    public int MsgLen { get; set; }

    /// <summary>
    /// Maximum length of all serial parts of MQTT message topic.
    /// Examples of serial parts of MQTT topic:
    /// topic _prefix_: e.g. “uagv/v2/MyCompany/Fabrkinator/0001”
    /// action.actionType: e.g. “stopPause”
    /// orderId: e.g. “0815”
    /// nodeId: e.g. “node_42_1-0”
    /// actionId: e.g. "my_action_9"
    /// Non-serial MQTT message topics: Factsheet/visualization/connection, connection (LWT)
    /// Type: UInt32
    /// Unit: character
    /// Value Range: (0..2^32-1)
    /// </summary>
    public int TopicSerialLen { get; set; }

    /// <summary>
    /// For all fields of type element from VDA5050 Protocol, only these information
    /// sections are specified which are transported in an MQTT message:
    /// Examples of parts of MQTT topic:
    /// topic_prefix: v2/MyCompany/Fabrkinator/0001/order
    /// action.actionType: stopPause
    /// actionId: my_action_9
    /// </summary>
    public int TopicElemLen { get; set; }

    /// <summary>
    /// Length of all id fields such as headerId, orderId, and elementIds and ids in
    /// references also the ids in lastNodeId or driveVelocities.
    ///e.g. 0815, node_42_1-0 , or A4324-32-(a)
    ///Type: UInt32
    ///Unit: character
    ///Value Range: (0..2^32-1)
    /// </summary>
    public int IdLen { get; set; }

    /// <summary>
    /// Specifies whether nodeIds, edgeIds, zoneSetIds, actionIds, orderIds can only
    /// consist of numerical digits 0-9.
    /// </summary>
    public bool IdNumericalOnly { get; set; }

    /// <summary>
    /// Length of all fields of type "enum" from VDA5050 Protocol but not of free
    /// text type (DESCRIPTION) and not of MQTT topics.
    /// e.g.  FINE  or  INITIAL
    /// Type: UInt32
    /// Unit: character
    /// Value Range: (0..2^32-1)
    /// </summary>
    public int EnumLen { get; set; }


    /// <summary>
    /// VisualizationType: v - value
    ///Maximum length of loadId in state. Depends on the laser reading.
    ///Type: UInt32
    ///Unit: character
    ///Value Range: (0..2^32-1)
    /// </summary>
    public int LoadIdLen { get; set; }

    //Navigation properties:
    public virtual ProtocolLimitsEntity? ProtocolLimits { get; set; }
}
