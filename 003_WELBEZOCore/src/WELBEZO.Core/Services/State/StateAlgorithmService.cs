using System.Collections.Concurrent;
using System.Collections.Generic;
using WELBEZO.Core.Helpers;
using WELBEZO.Data.Models.Base;
using WELBEZO.Data.Models.Data;
using Microsoft.Extensions.Logging;

namespace WELBEZO.Core.Services
{
    public delegate bool? TryEnterControlNodeExecuteHandler(Car car, Data.Models.Base.Node node, ref Data.Models.Base.Node result);
    public delegate bool? TryEnterControlEdgeExecuteHandler(Car car, Data.Models.Base.Edge edge, ref Data.Models.Base.Edge result);
    public delegate bool? TryEnterControlZoneExecuteHandler(Car car, Data.Models.Base.Zone zone, ref Data.Models.Base.Zone result);
    public delegate bool? TryEnterNodeExecuteHandler(Car car, Data.Models.Base.Node node, ref Data.Models.Base.Node result, ref List<Data.Models.Base.Zone> zonesResult);
    public delegate bool? TryEnterEdgeExecuteHandler(Car car, Data.Models.Base.Edge edge, ref Data.Models.Base.Edge result);
    public delegate bool? TryEnterEdge2ExecuteHandler(Car car, Data.Models.Base.Edge edge, ref Data.Models.Base.Edge result, ref Data.Models.Base.Node startNodeResult, ref Data.Models.Base.Node endNodeResult);
    public delegate bool? TryLeaveControlNodeExecuteHandler(Car car, Data.Models.Base.Node node, ref Data.Models.Base.Node result);
    public delegate bool? TryLeaveControlEdgeExecuteHandler(Car car, Data.Models.Base.Edge edge, ref Data.Models.Base.Edge result);
    public delegate bool? TryLeaveNodeExecuteHandler(Car car, Data.Models.Base.Node node, ref Data.Models.Base.Node result, ref List<Data.Models.Base.Zone> zonesResult);
    public delegate bool? TryLeaveEdgeExecuteHandler(Car car, Data.Models.Base.Edge edge, ref Data.Models.Base.Edge result);
    public delegate bool? TryLeaveEdge2ExecuteHandler(Car car, Data.Models.Base.Edge edge, ref Data.Models.Base.Edge result, ref Data.Models.Base.Node startNodeResult, ref Data.Models.Base.Node endNodeResult);
}
