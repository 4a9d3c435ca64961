using Common.NETCore.Extensions;
using Common.NETCore.Helpers;
using System.Text.Json;
using WELBEZO.Core.Services;
using WELBEZO.Boot.Services.Cars.Interfaces;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Services.Data.Interfaces;
using WELBEZO.Data.Services.Record.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using WELBEZO.Data.Services.Instant.Interfaces;
using WELBEZO.Data.Dtos.Instant;
using System.Diagnostics.SymbolStore;
using WELBEZO.Core.Extensions;
using WELBEZO.Data.Services.Flow.Interfaces;
using WELBEZO.Data.Dtos.Flow;
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Common.NETCore.Timing;
using WELBEZO.Data.Consts.Data;
using WELBEZO.Data.Models.Base;
using WELBEZO.Data.Models.Record;
using WELBEZO.Data.Models.Flow;
using WELBEZO.Data.Models.Instant;
using State = WELBEZO.Data.Models.State.State;
using Connection = WELBEZO.Data.Models.Connection.Connection;

namespace WELBEZO.Boot.Services.Cars;

/// <summary>
/// 客户端响应阶段
/// </summary>
public enum ResponseStage
{
    /// <summary>
    /// 恢复
    /// </summary>
    Recovery = 0,
    /// <summary>
    /// 数据
    /// </summary>
    Data = 1,
    /// <summary>
    /// 响应
    /// </summary>
    Response = 2,
    /// <summary>
    /// 瞬时
    /// </summary>
    Instant = 3,
    /// <summary>
    /// 流程
    /// </summary>
    Flow = 4,
    /// <summary>
    /// 事件
    /// </summary>
    Event = 5,
    /// <summary>
    /// 请求
    /// </summary>
    Request = 6,
}

/// <summary>
/// 客户端响应服务（默认 "Default"）：把会话收到的最新 VDA5050 state 应用到车辆（联机、坐标、电量、当前节点、行驶/暂停、
/// 动作状态、错误→报警），CarOfflineTime 秒无消息则离线，然后按 恢复→事件→即时→流程→数据 执行各阶段。
/// Response service ("Default"): applies the latest state to the car, marks it offline after CarOfflineTime seconds of
/// silence, then runs the stages Recovery, Event, Instant, Flow, Data.
/// </summary>
public sealed class CarResponseService(ILogger<CarResponseService>? logger = null) : ICarResponseService
{
    #region 字段

    /// <summary> 阶段执行顺序 / the order of the stages </summary>
    private static readonly ResponseStage[] Stages = [ResponseStage.Recovery, ResponseStage.Event, ResponseStage.Instant, ResponseStage.Flow, ResponseStage.Data];

    private readonly ILogger _logger = logger ?? NullLogger<CarResponseService>.Instance;
    /// <summary>
    /// The version of the state last applied; 0 after going offline.
    /// </summary>
    private long _stateVersion;
    private long _connectionVersion;
    private string? _connectionState;
    /// <summary> 最近解析的 lastNodeId 与节点 / lastNodeId resolved last </summary>
    private (string? Id, Node? Node) _lastNode;
    /// <summary> 已应用的动作状态 / action states already applied </summary>
    private readonly Dictionary<string, string> _actionStatus = new(StringComparer.Ordinal);
    /// <summary> 当前错误（已记为报警） / errors present, already raised as alarms </summary>
    private HashSet<string> _errors = new(StringComparer.Ordinal);

    #endregion

    #region 属性

    /// <summary> 所属客户端服务 / the car service </summary>
    internal CarService CarService { get; private set; } = default!;

    #endregion

    #region 初始化

    public void Initialize(CarService carService) => CarService = carService;

    #endregion

    #region 执行

    /// <summary>
    /// 执行：应用最新状态或离线判定，再执行各阶段 / apply the latest state (or go offline), then run the stages
    /// </summary>
    public void Execute(Car car)
    {
        if (CarSessionService.Find(CarService) is { } session)
        {
            var message = session.Read();
            // The connection message is parsed only when its counter moves; an unreadable one
            // keeps the previous connection state.
            if (message.ConnectionVersion != _connectionVersion)
            {
                _connectionVersion = message.ConnectionVersion;
                _connectionState = Deserialize<Connection>(message.Connection)?.ConnectionState ?? _connectionState;
            }

            // 无消息超过 CarOfflineTime 秒（自会话开始或最后一条 state 起）或连接断开即离线
            // offline after CarOfflineTime seconds without a state (since the session began or the last state) or a broken link
            var silence = Environment.TickCount64 - (message.StateVersion > 0 ? message.StateAt : session.StartedAt);
            // Silence is in TickCount64 milliseconds. Example: CarOfflineTime 5 goes offline after
            // 5000 ms without a state; a value of 0 or less counts as 1 s.
            var offline = _connectionState is "OFFLINE" or "CONNECTIONBROKEN" ||
                          silence > Math.Max(CarService.BootService.CarOfflineTime, 1) * 1000L;

            State? state = null;
            // While offline no state is applied; an unchanged version applies nothing again.
            if (!offline && message.StateVersion != _stateVersion)
            {
                _stateVersion = message.StateVersion;
                state = Deserialize<State>(message.State);
            }

            if (state is not null)
            {
                ApplyState(car, state, message.State!);
                ApplyActionStates(car, state);
                ApplyErrors(car, state);
            }
            else if (offline && car.IsOnline)
            {
                // Only the change from online to offline is applied, so the warning is logged
                // once.
                SetOffline(car);
            }
        }

        // The stages run on every pass, even without a session or a new state.
        RunStages(car);
    }

    private T? Deserialize<T>(string? json) where T : class
    {
        // Empty input and unreadable JSON both give null, which is treated as no message.
        if (string.IsNullOrEmpty(json))
            return null;
        try
        {
            return JsonSerializer.Deserialize<T>(json, CarSessionService.Json);
        }
        catch (JsonException ex)
        {
            _logger.LogWarning(ex, "{Car} 报文无法解析 / message not readable", CarService.Car.Code);
            return null;
        }
    }

    #endregion

    #region 状态

    /// <summary>
    /// 在车辆写锁内应用 state：联机、坐标、电量、速度、当前节点/路段、正常/状态、原始报文
    /// / apply a state under the car write lock
    /// </summary>
    private void ApplyState(Car car, State state, string json)
    {
        var boot = CarService.BootService;
        boot.ExecuteCarWrite(car, () =>
        {
            var dataService = boot.DataService;
            // A car the data service no longer treats as current is left untouched; returning
            // false reports that nothing was written.
            if (!dataService.IsCurrentCarNoLock(car))
                return false;

            // The before snapshot must be taken ahead of any change, so that the publish call can
            // compare it with the result.
            var before = dataService.CaptureCarExecutionPublishStateNoLock(car);
            car.IsOnline = true;
            // Position changes only when the vehicle reports it as initialized; otherwise the last
            // one is kept.
            if (state.AgvPosition is { PositionInitialized: true } position)
            {
                car.X = position.X;
                car.Y = position.Y;
                car.Theta = position.Theta;
            }
            if (state.BatteryState is { } battery)
                car.Battery = battery.BatteryCharge;
            // Speed is the planar magnitude; a state without velocity gives 0.
            car.Speed = state.Velocity is { } velocity ? Math.Sqrt(velocity.Vx * velocity.Vx + velocity.Vy * velocity.Vy) : 0;

            // A lastNodeId that cannot be resolved keeps the current node as it is.
            if (ResolveNode(dataService.NodeById, state.LastNodeId) is { } node && !ReferenceEquals(node, car.CurrNode))
            {
                car.PrevNode = car.CurrNode;
                car.PrevNodeId = car.CurrNode?.Id;
                car.CurrNode = node;
                car.CurrNodeId = node.Id;
            }

            // 行驶中：当前路段为 lastNode 之后的路段 / while driving the car is on the edge after its last node
            var edgeId = state.Driving
                ? state.EdgeStates.FirstOrDefault(item => item.SequenceId == state.LastNodeSequenceId + 1)?.EdgeId
                : null;
            // When the car is not driving, the edge resolves to null and the current edge is
            // cleared. PrevEdge is only overwritten when there was a current edge.
            var edge = ResolveEdge(dataService.EdgeById, edgeId);
            if (!ReferenceEquals(edge, car.CurrEdge))
            {
                if (car.CurrEdge is not null)
                {
                    car.PrevEdge = car.CurrEdge;
                    car.PrevEdgeId = car.CurrEdgeId;
                }
                car.CurrEdge = edge;
                car.CurrEdgeId = edge?.Id;
            }

            // Only FATAL errors make the car abnormal.
            car.IsNormal = !state.Errors.Any(item => item.ErrorLevel == "FATAL");
            // Priority: emergency stop, then fault, paused, tasking (driving or holding nodes),
            // then running.
            var carState = state.SafetyState is { } safety && !string.IsNullOrEmpty(safety.EStop) && safety.EStop != "NONE"
                ? CarConst.State.EmergencyStop
                : !car.IsNormal ? CarConst.State.Faulting
                : state.Paused ? CarConst.State.Stopping
                : state.Driving || state.NodeStates.Count > 0 ? CarConst.State.Tasking
                : CarConst.State.Running;
            SetCarState(car, carState);
            car.CarState = json;

            dataService.PublishCarExecutionStateChangeNoLock(car, before);
            dataService.MarkCarRuntimeStateChangedNoLock(car.Id);
            return true;
        });
    }

    /// <summary> 离线：CarOfflineTime 秒无消息或连接断开 / offline after silence or a broken link </summary>
    internal void SetOffline(Car car)
    {
        var boot = CarService.BootService;
        boot.ExecuteCarWrite(car, () =>
        {
            var dataService = boot.DataService;
            if (!dataService.IsCurrentCarNoLock(car))
                return false;

            var before = dataService.CaptureCarExecutionPublishStateNoLock(car);
            car.IsOnline = false;
            car.Speed = 0;
            SetCarState(car, CarConst.State.None);
            dataService.PublishCarExecutionStateChangeNoLock(car, before);
            dataService.MarkCarRuntimeStateChangedNoLock(car.Id);
            return true;
        });
        // Reset so that the stored state is applied again once the car is back online.
        _stateVersion = 0;
        _logger.LogWarning("{Car} 离线 / offline", car.Code);
    }

    private static void SetCarState(Car car, string state)
    {
        if (car.CurrState == state)
            return;
        car.PrevState = car.CurrState;
        car.CurrState = state;
    }

    /// <summary> 按 VDA5050 nodeId、编码或 Id 找节点 / the node of a VDA nodeId (else code or id) </summary>
    private Node? ResolveNode(Dictionary<string, Node> nodeById, string? nodeId)
    {
        if (string.IsNullOrEmpty(nodeId))
            return null;
        // The cached node is reused only while the dictionary still holds that same object under
        // its id; a reloaded node forces a new lookup.
        if (_lastNode.Id == nodeId && _lastNode.Node is { } cached &&
            nodeById.TryGetValue(cached.Id!, out var latest) && ReferenceEquals(latest, cached))
        {
            return cached;
        }

        // Lookup order is VDA NodeId, then Code, then dictionary key. A miss caches null, which is
        // looked up again on the next call.
        var node = nodeById.Values.FirstOrDefault(item => item.NodeId == nodeId)
                   ?? nodeById.Values.FirstOrDefault(item => item.Code == nodeId)
                   ?? nodeById.GetValueOrDefault(nodeId);
        _lastNode = (nodeId, node);
        return node;
    }

    /// <summary> 按 VDA5050 edgeId、编码或 Id 找路段 / the edge of a VDA edgeId (else code or id) </summary>
    private static Edge? ResolveEdge(Dictionary<string, Edge> edgeById, string? edgeId)
    {
        if (string.IsNullOrEmpty(edgeId))
            return null;
        return edgeById.Values.FirstOrDefault(item => item.EdgeId == edgeId)
               ?? edgeById.Values.FirstOrDefault(item => item.Code == edgeId)
               ?? edgeById.GetValueOrDefault(edgeId);
    }

    #endregion

    #region 动作状态

    /// <summary>
    /// 把 actionStates 应用到任务动作与即时动作：RUNNING → Running，FINISHED → Completing，FAILED → Faulting
    /// / apply the action states onto the task's actions and the car's instant actions
    /// </summary>
    private void ApplyActionStates(Car car, State state)
    {
        var boot = CarService.BootService;
        var access = boot.DataService.DataAccessService;
        var present = new HashSet<string>(StringComparer.Ordinal);
        foreach (var actionState in state.ActionStates)
        {
            present.Add(actionState.ActionId);
            // Only a change of reported status is applied.
            if (_actionStatus.TryGetValue(actionState.ActionId, out var applied) && applied == actionState.ActionStatus)
                continue;

            bool done;
            // Only actions owned by this car are changed. Ids that match nothing of this car count
            // as done, so they are not looked up again until their status changes.
            if (boot.FindTaskInstanceActionById(actionState.ActionId) is { } action &&
                boot.FindTaskInstanceActionOwnerCarId(action.Id!) == car.Id)
            {
                done = Apply(action.State, actionState.ActionStatus, TaskInstanceAction.Distributed,
                    next => access.SetTaskInstanceActionState(action.Id!, next));
            }
            else if (boot.FindCarInstantActionById(actionState.ActionId) is { } instant && instant.CarId == car.Id)
            {
                done = Apply(instant.State, actionState.ActionStatus, nameof(InstantActionState.Released),
                    next => access.SetCarInstantActionState(instant.Id!, next));
            }
            else
            {
                done = true;
            }

            // Statuses not yet reached are not recorded, so the next state tries again.
            if (done)
                _actionStatus[actionState.ActionId] = actionState.ActionStatus;
        }

        // Ids the vehicle no longer reports are dropped.
        foreach (var id in _actionStatus.Keys.Where(id => !present.Contains(id)).ToList())
            _actionStatus.Remove(id);
    }

    /// <summary>
    /// 按车辆报告的状态推进一步或两步；返回是否已到达对应状态（未到则下次再试）
    /// / step the action towards the reported status; false to retry on the next state
    /// </summary>
    private static bool Apply(string current, string status, string waiting, Func<string, int> setState)
    {
        if (current.IsTaskInstanceActionStopState())
            return true;

        // Example: FINISHED while still Distributed steps Running, then Completing. FAILED moves
        // any state that has not stopped to Faulting.
        string[] steps = status switch
        {
            "INITIALIZING" or "RUNNING" => current == waiting ? ["Running"] : [],
            "FINISHED" => current == waiting ? ["Running", "Completing"] : current == "Running" ? ["Completing"] : [],
            "FAILED" => current == "Faulting" ? [] : ["Faulting"],
            _ => [],
        };
        foreach (var step in steps)
        {
            // A write that changed nothing stops the steps and returns false, so the next state
            // retries.
            if (setState(step) == 0)
                return false;
        }

        // 动作尚未下发（Released）或暂停中时未能推进，下一条 state 再试 / not reached yet: retry on the next state
        return status switch
        {
            "INITIALIZING" or "RUNNING" => steps.Length > 0 || current != "Released",
            "FINISHED" => steps.Length > 0 || current == "Completing",
            _ => true,
        };
    }

    #endregion

    #region 错误

    /// <summary> 新出现的错误记为报警 / errors that newly appear become alarms </summary>
    private void ApplyErrors(Car car, State state)
    {
        var errors = new HashSet<string>(StringComparer.Ordinal);
        var alarms = new List<Alarm>();
        foreach (var error in state.Errors)
        {
            // Errors are keyed by type, level and description; a duplicate in the same state
            // counts once.
            var key = $"{error.ErrorType}|{error.ErrorLevel}|{error.ErrorDescription}";
            if (!errors.Add(key) || _errors.Contains(key))
                continue;
            alarms.Add(new Alarm
            {
                Level = error.ErrorLevel,
                Type = error.ErrorType,
                Code = error.ErrorType,
                Message = error.ErrorDescription,
                Data = JsonSerializer.Serialize(error.ErrorReferences.Select(item => new { item.ReferenceKey, item.ReferenceValue }), CarSessionService.Json),
                StartTime = Clock.Now,
            });
        }
        // Replacing the set forgets errors that have cleared, so if one comes back it raises a new
        // alarm.
        _errors = errors;
        if (alarms.Count > 0)
            CarService.BootService.CarAddAlarm(car, alarms);
    }

    #endregion

    #region 阶段

    /// <summary> 恢复 → 事件 → 即时 → 流程 → 数据 / Recovery, Event, Instant, Flow, Data </summary>
    private void RunStages(Car car)
    {
        foreach (var stage in Stages)
        {
            // Each stage is isolated: a failure is logged and the later stages still run.
            try
            {
                switch (stage)
                {
                    case ResponseStage.Recovery: CarService.BootService.RecoverCar(CarService); break;
                    case ResponseStage.Event: CarService.CarEventService.Execute(car); break;
                    case ResponseStage.Instant: CarService.CarInstantService.Execute(car); break;
                    case ResponseStage.Flow: CarService.CarFlowService.Execute(car); break;
                    case ResponseStage.Data: CarService.CarDataService.Execute(car); break;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "{Car} 阶段 {Stage} 失败 / stage failed", car.Code, stage);
            }
        }
    }

    #endregion
}
