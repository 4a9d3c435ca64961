using Common.Service.Entities;

namespace WELBEZO.Data.Entities.Factsheet;

/// <summary>
/// Per-message array size limits, each counted in elements. For example, OrderNodes = 10 allows at
/// most 10 nodes in one order message. The properties are int, so the largest value they can hold
/// is 2^31-1 and they can also hold negatives.
/// </summary>
public class MaxArrayLensEntity : AuditEntity
{
    /// <summary>
    /// Foreign key to the owning ProtocolLimitsEntity, which holds at most one of these rows.
    /// </summary>
    public required string ProtocolLimitsId { get; set; }

    /// <summary>
    /// Maximum size of node sent at once.
    ///Type: UInt32
    ///Unit: element
    ///Value Range: (0..2^32-1)
    /// </summary>
    public int OrderNodes { get; set; }


    /// <summary>
    /// Maximum size of edges sent at once.
    ///Type: UInt32
    ///Unit: element
    ///Value Range: (0..2^32-1)
    /// </summary>
    public int OrderEdges { get; set; }

    /// <summary>
    /// Maximum size of actions on node sent at once.
    ///Type: UInt32
    ///Unit: element
    ///Value Range: (0..2^32-1)
    /// </summary>
    public int NodeActions { get; set; }

    /// <summary>
    /// Maximum size of actions on edge sent at once.
    ///Type: UInt32
    ///Unit: element
    ///Value Range: (0..2^32-1)
    /// </summary>
    public int EdgeActions { get; set; }

    /// <summary>
    /// Maximum size of actionParameters sent at once.
    ///Type: UInt32
    ///Unit: element
    ///Value Range: (0..2^32-1)
    /// </summary>
    public  int ActionsActionsParameters { get; set; }

    /// <summary>
    /// Maximum size of instantActions sent at once.
    ///Type: UInt32
    ///Unit: element
    ///Value Range: (0..2^32-1)
    /// </summary>
    public int InstantActions { get; set; }

    /// <summary>
    /// Maximum size of knotVectors in trajectory.
    ///Type: UInt32
    ///Unit: element
    ///Value Range: (0..2^32-1)
    /// </summary>
    public int TrajectoryKnotVector { get; set; }

    /// <summary>
    /// Maximum size of controlPoints in trajectory.
    ///Type: UInt32
    ///Unit: element
    ///Value Range: (0..2^32-1)
    /// </summary>
    public int TrajectoryControlPoints { get; set; }

    /// <summary>
    /// Maximum size of nodeStates in state.
    ///Type: UInt32
    ///Unit: element
    ///Value Range: (0..2^32-1)
    /// </summary>
    public int StateNodeStates { get; set; }

    /// <summary>
    /// Maximum size of edgeStates in state.
    ///Type: UInt32
    ///Unit: element
    ///Value Range: (0..2^32-1)
    /// </summary>
    public int StateEdgeStates { get; set; }

    /// <summary>
    /// Maximum size of load in state.
    ///Type: UInt32
    ///Unit: element
    ///Value Range: (0..2^32-1)
    /// </summary>
    public int StateLoads { get; set; }

    /// <summary>
    /// Maximum size of actionStates in state.
    ///Type: UInt32
    ///Unit: element
    ///Value Range: (0..2^32-1)
    /// </summary>
    public int StateActionStates { get; set; }

    /// <summary>
    /// Maximum size of errors in state.
    ///Type: UInt32
    ///Unit: element
    ///Value Range: (0..2^32-1)
    /// </summary>
    public int StateErrors { get; set; }

    /// <summary>
    /// Maximum size of informations in state.
    ///Type: UInt32
    ///Unit: element
    ///Value Range: (0..2^32-1)
    /// </summary>
    public int StateInformations { get; set; }

    /// <summary>
    /// Maximum size of errorReferences in state.
    ///Type: UInt32
    ///Unit: element
    ///Value Range: (0..2^32-1)
    /// </summary>
    public int ErrorErrorReferences { get; set; }

    /// <summary>
    /// Maximum size of infoReferences in state.
    ///Type: UInt32
    ///Unit: element
    ///Value Range: (0..2^32-1)
    /// </summary>
    public int InformationsInfoReferences { get; set; }

    //Navigation properties:
    public virtual ProtocolLimitsEntity? ProtocolLimits { get; set; }
}
