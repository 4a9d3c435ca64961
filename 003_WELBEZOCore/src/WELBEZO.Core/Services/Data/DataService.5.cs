using System.Collections.Concurrent;
using System.Collections.Immutable;
using WELBEZO.Data;
using WELBEZO.Data.Attributes;
using WELBEZO.Core.Constants;
using WELBEZO.Core.RouteCore;
using WELBEZO.Data.Models.Mapping;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Flow;
using WELBEZO.Data.Models.Instant;
using WELBEZO.Data.Models.Mission;
using WELBEZO.Data.Models.Property;
using WELBEZO.Data.Models.RouteCore;
using WELBEZO.Data.Models.Simulation;
using WELBEZO.Data.Models.Status;
using WELBEZO.Data.Models.Task;
using WELBEZO.Data.Services.Config;
using WELBEZO.Data.Services.Master;
using WELBEZO.Data.Services.Status;
using WELBEZO.Data.Services.Plan;
using WELBEZO.Data.Services.Instant;
using WELBEZO.Data.Services.Mapping;
using WELBEZO.Data.Services.Flow;
using WELBEZO.Data.Services.Mission;
using WELBEZO.Data.Services.Task;
using WELBEZO.Data.Services.Property;
using WELBEZO.Data.Services.Data;
using WELBEZO.Data.Services.Simulation;
using WELBEZO.Data.Services.RouteCore;
using WELBEZO.Core.Interfaces.Business.Config;
using WELBEZO.Core.Interfaces.Business.RouteCore;
using WELBEZO.Core.BgTask.Attributes;
using WELBEZO.Core.BgTask.Enums;
using WELBEZO.Core.Clouds.WrCsToWms.BgTask;
using WELBEZO.Data.Associations;
using WELBEZO.Data.Clouds.WrCsToWms.Services;
using WELBEZO.Data.Clouds.WrCsToWms.Models.Views;
using WELBEZO.Data.Clouds.WrCsToWms.Models.Flow;
using WELBEZO.Data.Clouds.WrCsToWms.DTOs.Response;
using WELBEZO.Core.Clouds.WrCsToWms.Services.Business.Flow;
using WELBEZO.Core.Clouds.WrCsToWms.Manager;
using WELBEZO.Core.BgTask;
using WELBEZO.Core.Messages;
using WELBEZO.Core.Toolkits;
using WELBEZO.Core.Exceptions;
using WELBEZO.Core.Factories.Business.Config;
using WELBEZO.Core.Managers;
using WELBEZO.Core.Managers.Business;
using WELBEZO.Core.Monitors;
using WELBEZO.Core.Services.Core;
using WELBEZO.Core.Services.Data;
using WELBEZO.Core.Services.Status;
using WELBEZO.Data.DTOs.Flow.Task;
using WELBEZO.Data.DTOs.Instant;
using WELBEZO.Data.DTOs.Simulation;
using WELBEZO.Data.DTOs.Static;
using WELBEZO.Data.Enums.Flow;
using WELBEZO.Data.Enums.Instant;
using WELBEZO.Data.Enums.Property;
using WELBEZO.Data.Enums.Status;
using WELBEZO.Data.Enums.Task;
using WELBEZO.Data.Models.Config;
using MapsterMapper;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Data.Common;
using WmsDTO = WELBEZO.Data.Clouds.WrCsToWms.DTOs.Common;
using System.Threading.Channels;
using WELBEZO.Data.Clouds.WrCsToWms.Models.Enum;
using WELBEZO.Data.Clouds.WrCsToWms.Services.Nodes;
using WELBEZO.Data.Clouds.WrCsToWms.DTOs.Common;
using WELBEZO.Data.Clouds.WrCsToWms.DTOs.Config;
using WELBEZO.Data.Clouds.WrCsToWms.DTOs.Request;
using WELBEZO.Core.Clouds.WrCsToWms.Services.Nodes;
using WELBEZO.Core.Factories.Business;
using WELBEZO.Data.Models.Data.Common.Csv;

namespace WELBEZO.Core.Services.Data;

/// <summary>
/// 数据服务
/// </summary>
internal sealed partial class DataService
{
    /// <summary>
    /// 已预约的避让索引项
    /// </summary>
    private readonly record struct ReservedAvoidIndexEntry(string NodeId, string CarId);
    /// <summary>
    /// 小车指令参数索引项
    /// </summary>
    private readonly record struct CarInstantParameterIndexEntry(CarInstantAction Action, CarInstantParameter Parameter);
    /// <summary>
    /// 任务实例进度索引项
    /// </summary>
    private readonly record struct TaskInstanceProcessIndexEntry(TaskInstance TaskInstance, TaskInstanceProcess Process);
    /// <summary>
    /// 任务实例动作索引项
    /// </summary>
    private readonly record struct TaskInstanceActionIndexEntry(TaskInstance TaskInstance, TaskInstanceProcess Process, TaskInstanceAction Action);
    /// <summary>
    /// 任务实例参数索引项
    /// </summary>
    private readonly record struct TaskInstanceParameterIndexEntry(TaskInstance TaskInstance, TaskInstanceAction Action, TaskInstanceParameter Parameter);
    /// <summary>
    /// 小车路线参考状态
    /// </summary>
    private readonly record struct CarRouteReferenceState(string CurrNodeId, string NextNodeId, string CurrEdgeId, string NextEdgeId);
    /// <summary>
    /// 约束回调作用域
    /// </summary>
    private sealed class ConstraintCallbackScope
    {
        /// <summary>
        /// 作用域是否仍然有效
        /// </summary>
        internal volatile bool Active = true;
    }
    /// <summary>
    /// 任务健康检查输入
    /// </summary>
    private readonly record struct TaskHealthInput(string State, bool Append, bool Break, bool Preempt, bool Interrupted);
    /// <summary>
    /// 交通工具占用查询快照
    /// </summary>
    private readonly partial record struct TrafficOccupyLookup(
        Dictionary<string, Car> NodeById,
        Dictionary<string, Car> EdgeById);
}
