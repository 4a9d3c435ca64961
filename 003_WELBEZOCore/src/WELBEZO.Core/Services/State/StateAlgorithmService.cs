/*
 * Declares callback signatures for entering or leaving nodes, edges and zones, in control and
 * plain forms; each takes a car and an item, returns a three-valued bool?, and passes its outputs
 * back through ref parameters.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using WELBEZO.Core.Helpers;
using WELBEZO.Data.Models.Base;
using WELBEZO.Data.Models.Data;
using Microsoft.Extensions.Logging;

namespace WELBEZO.Core.Services
{
    public delegate bool? TryEnterControlNodeExecuteHandler(Car car, Node node, ref Node result);
    public delegate bool? TryEnterControlEdgeExecuteHandler(Car car, Edge edge, ref Edge result);
    public delegate bool? TryEnterControlZoneExecuteHandler(Car car, Zone zone, ref Zone result);
    /// <summary>
    /// Besides the node, the handler can replace the caller's zone list through ref, so the caller
    /// sees whatever list it assigns.
    /// </summary>
    public delegate bool? TryEnterNodeExecuteHandler(Car car, Node node, ref Node result, ref List<Zone> zonesResult);
    public delegate bool? TryEnterEdgeExecuteHandler(Car car, Edge edge, ref Edge result);
    /// <summary>
    /// Edge2 variants also return start and end nodes by ref alongside the edge.
    /// </summary>
    public delegate bool? TryEnterEdge2ExecuteHandler(Car car, Edge edge, ref Edge result, ref Node startNodeResult, ref Node endNodeResult);
    public delegate bool? TryLeaveControlNodeExecuteHandler(Car car, Node node, ref Node result);
    public delegate bool? TryLeaveControlEdgeExecuteHandler(Car car, Edge edge, ref Edge result);
    public delegate bool? TryLeaveNodeExecuteHandler(Car car, Node node, ref Node result, ref List<Zone> zonesResult);
    public delegate bool? TryLeaveEdgeExecuteHandler(Car car, Edge edge, ref Edge result);
    public delegate bool? TryLeaveEdge2ExecuteHandler(Car car, Edge edge, ref Edge result, ref Node startNodeResult, ref Node endNodeResult);
}
