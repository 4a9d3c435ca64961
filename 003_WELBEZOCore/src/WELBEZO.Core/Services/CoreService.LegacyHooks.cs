/*
 * Lets subscribers override a set of core decisions: routing, choosing cars, standbys, charges and
 * avoid points, task validation, traffic avoidance, and lifecycle steps for instant actions,
 * tasks, task processes and task actions. Each Try method copies its event into a local, invokes
 * it, and returns the handler's answer whenever that answer is non-null. A null answer, or no
 * subscriber, falls through to a built-in default. For routes the default asks routeService for a
 * path over the car's Plan or AvoidPlan. For cars, standbys, charges and avoid points it filters a
 * dataService read snapshot and lets selectorService pick one with the caller's score function.
 * Task validations default to allowing, and every other hook defaults to false with null outputs.
 */
using WELBEZO.Core.Services.Cars;
using WELBEZO.Core.Services.Data;
using WELBEZO.Core.Services.Handlers;
using WELBEZO.Core.Services.Routes;
using WELBEZO.Core.Services.Selectors;
using WELBEZO.Core.Services.Slots;
using WELBEZO.Core.Services.Snapshots;
using WELBEZO.Core.Services.Standbys;
using WELBEZO.Core.Services.Traffics;
using WELBEZO.Core.Services.TaskInstances;
using WELBEZO.Core.Utility;
using WELBEZO.Data.Models.Base;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Flow;
using WELBEZO.Data.Models.Instant;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Channels;
using Common.Frame.Enums;

namespace WELBEZO.Core.Services;

/// <summary>
/// 核心服務實作
/// </summary>
/// <param name="eventLoop">事件循環服務實例</param>
/// <param name="connectorService">連接器服務實例</param>
/// <param name="dataService">數據服務實例</param>
/// <param name="routeService">路線服務實例</param>
/// <param name="selectorService">選擇器服務實例</param>
/// <param name="snapshotService">快照服務實例</param>
/// <param name="storageService">儲存服務實例</param>
/// <param name="logger">日誌記錄器實例</param>
public partial class CoreService(
    IEventLoopService eventLoop,
    IConnectorService connectorService,
    IDataService dataService,
    IRouteService routeService,
    ISelectorService selectorService,
    ISlotService slotService,
    ISnapshotService snapshotService,
    IStorageService storageService,
    IStandbyService standbyService,
    ITrafficService trafficService,
    ITaskInstanceService taskInstanceService,
    IHandlerService handlerService,
    ILogger<CoreService> logger) : ICoreService, IAsyncDisposable
{
    #region Method

    /// <summary>
    /// 嘗試獲取路線規劃。
    /// </summary>
    /// <param name="car">目標小車物件。</param>
    /// <param name="startNode">起始節點。</param>
    /// <param name="endNode">終點節點。</param>
    /// <param name="result">輸出的路線規劃結果。</param>
    /// <returns>是否成功取得路線。</returns>
    public bool TryGetPlanRoute(Car car, Node startNode, Node endNode, [NotNullWhen(true)] out Queue<Edge>? result)
    {
        // The event is copied into a local before the null check, so a subscriber removed on
        // another thread between the check and the call cannot turn the invocation into a
        // NullReferenceException. Every hook below opens the same way.
        var handler = OnTryGetPlanRoute;
        if (handler is not null)
        {
            // The handler returns a nullable bool. True or false is final, together with whatever
            // the handler wrote to result, while null means it declines. With several subscribers
            // only the last one's return value counts, and result holds what the last one
            // assigned.
            var decision = handler(car, startNode, endNode, out result);
            // Returning here skips the default entirely. A handler that answers false therefore
            // blocks the route even when routeService could have found one.
            if (decision is not null) return decision.Value;
        }

        // The default searches the car's normal Plan from startNode to endNode through
        // routeService, and a null return means no path.
        var plan = routeService.GetRoute(car.Plan, startNode, endNode);
        // Assigning inside the comparison both publishes the queue and reports success, so result
        // is null exactly when false is returned, as NotNullWhen(true) promises. It also
        // overwrites anything a declining handler left in result.
        return (result = plan) is not null;
    }

    /// <summary>
    /// 嘗試取得小車規劃的下一個容許移動的路線。
    /// </summary>
    /// <param name="car">要取得路線的小車物件。</param>
    /// <param name="currNode">當前位置的節點物件。</param>
    /// <param name="result">輸出的相連路線。</param>
    /// <returns>是否成功取得相連路線。</returns>
    public bool TryGetPlanNextEdges(Car car, Node currNode, [NotNullWhen(true)] out IReadOnlyList<Edge>? result)
    {
        var handler = OnTryGetPlanNextEdges;
        if (handler is not null)
        {
            // A handler may return a substitute edge list, or refuse with false so the car gets no
            // next edges from this call.
            var decision = handler(car, currNode, out result);
            if (decision is not null) return decision.Value;
        }

        // The default takes the edges leaving currNode in the car's Plan through Outputs, and that
        // object's TryGetValue sets both the return value and result.
        return car.Plan.Outputs(currNode).TryGetValue(out result);
    }

    /// <summary>
    /// 嘗試取得下一個容許移動的節點。
    /// </summary>
    /// <param name="car">要取得路線的小車物件。</param>
    /// <param name="nextNode">下一個節點物件。</param>
    /// <param name="result">輸出的下一個相連路線。</param>
    /// <returns>是否成功取得相連路線。</returns>
    public bool TryGetPlanNextNode(Car car, Node nextNode, [NotNullWhen(true)] out Node? result)
    {
        var handler = OnTryGetPlanNextNode;
        if (handler is not null)
        {
            var decision = handler(car, nextNode, out result);
            // A non-null decision wins even when it is false, so a handler can hold a car at its
            // current node.
            if (decision is not null) return decision.Value;
        }

        // The default accepts the proposed node unchanged, so it succeeds for any non-null
        // nextNode; only a handler can substitute another node or refuse the move.
        return (result = nextNode) is not null;
    }

    /// <summary>
    /// 嘗試重新取得路線规划，包含禁用路段。
    /// </summary>
    /// <param name="car">目標小車物件。</param>
    /// <param name="startNode">起始節點。</param>
    /// <param name="endNode">終點節點。</param>
    /// <param name="result">輸出的路線規劃結果。</param>
    /// <returns>是否成功取得路線。</returns>
    public bool TryGetAvoidPlanRoute(Car car, Node startNode, Node endNode, [NotNullWhen(true)] out Queue<Edge>? result)
    {
        var handler = OnTryGetAvoidPlanRoute;
        if (handler is not null)
        {
            // The avoid-plan hook is a separate event from OnTryGetPlanRoute, so overriding normal
            // routing does not change this lookup.
            var decision = handler(car, startNode, endNode, out result);
            if (decision is not null) return decision.Value;
        }

        // Same as the plain route default except the graph is car.AvoidPlan, so the two lookups
        // can give different paths for the same start and end.
        var plan = routeService.GetRoute(car.AvoidPlan, startNode, endNode);
        // As in the plain version, a null from routeService yields false with a null result.
        return (result = plan) is not null;
    }

    /// <summary>
    /// 嘗試取得小車規劃的下一個容許移動的路線。
    /// </summary>
    /// <param name="car">要取得路線的小車物件。</param>
    /// <param name="currNode">當前位置的節點物件。</param>
    /// <param name="result">輸出的相連路線。</param>
    /// <returns>是否成功取得相連路線。</returns>
    public bool TryGetAvoidPlanNextEdges(Car car, Node currNode, [NotNullWhen(true)] out IReadOnlyList<Edge>? result)
    {
        var handler = OnTryGetAvoidPlanNextEdges;
        if (handler is not null)
        {
            // A declining handler's output is discarded, because the default below rewrites
            // result.
            var decision = handler(car, currNode, out result);
            if (decision is not null) return decision.Value;
        }

        // The default reads outgoing edges from car.AvoidPlan instead of car.Plan, with the same
        // TryGetValue rule for success.
        return car.AvoidPlan.Outputs(currNode).TryGetValue(out result);
    }

    /// <summary>
    /// 嘗試取得下一個容許移動的節點。
    /// </summary>
    /// <param name="car">要取得路線的小車物件。</param>
    /// <param name="nextNode">下一個節點物件。</param>
    /// <param name="result">輸出的下一個相連路線。</param>
    /// <returns>是否成功取得相連路線。</returns>
    public bool TryGetAvoidPlanNextNode(Car car, Node nextNode, [NotNullWhen(true)] out Node? result)
    {
        var handler = OnTryGetAvoidPlanNextNode;
        if (handler is not null)
        {
            var decision = handler(car, nextNode, out result);
            // Only a non-null decision short-circuits, so an avoid-plan handler that returns null
            // still gets the pass-through default.
            if (decision is not null) return decision.Value;
        }

        // Identical to the Plan variant: the node given is accepted as is, and false only for a
        // null node.
        return (result = nextNode) is not null;
    }

    #region Route

    /// <summary>
    /// 嘗試取得兩點之間的路線(A)。
    /// </summary>
    /// <param name="car">目標小車物件。</param>
    /// <param name="startNode">起始節點。</param>
    /// <param name="endNode">終點節點。</param>
    /// <param name="result">輸出的路線規劃結果。</param>
    /// <returns>是否成功取得路線。</returns>
    public bool TryGetRoute(Car car, Node startNode, Node endNode, [NotNullWhen(true)] out Queue<Edge>? result)
    {
        var handler = OnTryGetRoute;
        if (handler is not null)
        {
            var decision = handler(car, startNode, endNode, out result);
            // OnTryGetRoute is raised here, not OnTryGetPlanRoute, so each of the two can be
            // overridden without affecting the other.
            if (decision is not null) return decision.Value;
        }

        // The default is the same call as TryGetPlanRoute's default, routeService.GetRoute over
        // car.Plan; the two methods differ only in which event can override them.
        var route = routeService.GetRoute(car.Plan, startNode, endNode);
        // result is null exactly when false is returned.
        return (result = route) is not null;
    }

    /// <summary>
    /// 嘗試取得兩點之間的路線，可避開特定邊。
    /// </summary>
    /// <param name="car">目標小車物件。</param>
    /// <param name="startNode">起始節點。</param>
    /// <param name="endNode">終點節點。</param>
    /// <param name="result">輸出的路線規劃結果。</param>
    /// <returns>是否成功取得路線。</returns>
    public bool TryGetAvoidRoute(Car car, Node startNode, Node endNode, [NotNullWhen(true)] out Queue<Edge>? result)
    {
        var handler = OnTryGetAvoidRoute;
        if (handler is not null)
        {
            var decision = handler(car, startNode, endNode, out result);
            // A decision from OnTryGetAvoidRoute replaces the AvoidPlan search below entirely.
            if (decision is not null) return decision.Value;
        }

        // The default matches TryGetAvoidPlanRoute's default, a search over car.AvoidPlan, but is
        // overridable through a different event.
        var route = routeService.GetRoute(car.AvoidPlan, startNode, endNode);
        return (result = route) is not null;
    }

    #endregion Route

    #region Car

    /// <summary>
    /// 嘗試依要求取得目標小車。
    /// </summary>
    /// <param name="startNode">節點物件。</param>
    /// <param name="selector">分數計算方式。</param>
    /// <param name="result">輸出的小車物件。</param>
    /// <returns>是否成功取得目標小車。</returns>
    public bool TryGetCar(Node startNode, Func<Car, double> selector, [NotNullWhen(true)] out Car? result)
    {
        var handler = OnTryGetCar;
        if (handler is not null)
        {
            // The handler receives the caller's score function, so it can reuse or ignore it when
            // choosing a car.
            var decision = handler(startNode, selector, out result);
            if (decision is not null) return decision.Value;
        }

        // Candidates come from a dataService read snapshot requested with its Maps, Zones and Cars
        // parts, rather than from live collections; only Cars is read in this method.
        var snapshot = dataService.GetReadSnapshot(s => s.Maps, s => s.Zones, s => s.Cars);
        // Only cars whose Plan is enabled are eligible. Where is lazy, so the filter runs when
        // selectorService enumerates it, and an empty sequence is passed on rather than
        // short-circuited.
        var filters = snapshot.Cars.Values.Where(x => x.Plan.IsEnabled);
        // selectorService picks from the eligible cars using startNode and the score function, and
        // may return null, for instance when every car's Plan is disabled.
        var car = selectorService.GetCar(filters, startNode, selector);
        // result is null exactly when false is returned.
        return (result = car) is not null;
    }

    #endregion Car

    #region Standby

    /// <summary>
    /// 嘗試依要求取得目標待命點。
    /// </summary>
    /// <param name="car">節點物件。</param>
    /// <param name="selector">分數計算方式。</param>
    /// <param name="result">輸出的小車物件。</param>
    /// <param name="queue">規劃的路線。</param>
    /// <returns>是否成功取得目標小車。</returns>
    public bool TryGetStandby(Car car, Func<Standby, double> selector, [NotNullWhen(true)] out Standby? result, [NotNullWhen(true)] out Queue<Edge>? queue)
    {
        var handler = OnTryGetStandby;
        if (handler is not null)
        {
            // A handler must set both result and queue; whatever it returns with a non-null
            // decision is passed straight to the caller.
            var decision = handler(car, selector, out result, out queue);
            if (decision is not null) return decision.Value;
        }

        // The snapshot is requested with its Maps, Zones and Standbys parts, and only its Standbys
        // map is read here.
        var snapshot = dataService.GetReadSnapshot(s => s.Maps, s => s.Zones, s => s.Standbys);
        // Only standbys in state None or Empty are candidates, and any other state removes a
        // standby before selection. With three standbys, one of them in another state, the
        // selector sees two.
        var plans = snapshot.Standbys.Values.Where(x => x.State is StandbyState.None or StandbyState.Empty);
        // The car is passed to the selector instead of a node, so the score function rates each
        // standby for this car.
        var standby = selectorService.GetStandby(plans, car, selector);
        if (standby is null)
        {
            // With no candidate, both outputs are cleared so a caller relying on NotNullWhen(true)
            // cannot read a stale value.
            result = null;
            queue = null;
            return false;
        }

        result = standby;
        // The route handed back is the chosen standby's own Queue property; no route is computed
        // here, unlike the route methods above.
        queue = standby.Queue;
        return true;
    }

    #endregion Standby

    #region Charge

    /// <summary>
    /// 嘗試依要求取得目標充電器。
    /// </summary>
    /// <param name="car">節點物件。</param>
    /// <param name="selector">分數計算方式。</param>
    /// <param name="result">輸出的小車物件。</param>
    /// <param name="queue">規劃的路線。</param>
    /// <returns>是否成功取得目標小車。</returns>
    public bool TryGetCharge(Car car, Func<Charge, double> selector, [NotNullWhen(true)] out Charge? result, [NotNullWhen(true)] out Queue<Edge>? queue)
    {
        var handler = OnTryGetCharge;
        if (handler is not null)
        {
            // As with standbys, a handler answering true must supply both the charge and its route
            // queue.
            var decision = handler(car, selector, out result, out queue);
            if (decision is not null) return decision.Value;
        }

        // The snapshot is requested with its Maps, Zones and Charges parts; the charge candidates
        // come from its Charges map.
        var snapshot = dataService.GetReadSnapshot(s => s.Maps, s => s.Zones, s => s.Charges);
        // Chargers in state None or Empty are offered and all others are skipped. If every charger
        // is in some other state, the selector gets an empty sequence and the method returns
        // false.
        var plans = snapshot.Charges.Values.Where(x => x.State is ChargeState.None or ChargeState.Empty);
        var charge = selectorService.GetCharge(plans, car, selector);
        // A null pick clears both outputs before returning false.
        if (charge is null)
        {
            result = null;
            queue = null;
            return false;
        }

        result = charge;
        // The queue is read from the selected charge's Queue property, not planned by routeService
        // in this method.
        queue = charge.Queue;
        return true;
    }

    #endregion Charge

    #region Avoid

    /// <summary>
    /// 嘗試依要求取得目標避車點。
    /// </summary>
    /// <param name="car">節點物件。</param>
    /// <param name="selector">分數計算方式。</param>
    /// <param name="result">輸出的小車物件。</param>
    /// <param name="queue">規劃的路線。</param>
    /// <returns>是否成功取得目標小車。</returns>
    public bool TryGetAvoid(Car car, Func<Avoid, double> selector, [NotNullWhen(true)] out Avoid? result, [NotNullWhen(true)] out Queue<Edge>? queue)
    {
        var handler = OnTryGetAvoid;
        if (handler is not null)
        {
            // An avoid-point handler replaces the state filter and selection below when it gives a
            // verdict.
            var decision = handler(car, selector, out result, out queue);
            if (decision is not null) return decision.Value;
        }

        // The snapshot is requested with its Maps, Zones and Avoids parts, and avoid points come
        // from its Avoids map.
        var snapshot = dataService.GetReadSnapshot(s => s.Maps, s => s.Zones, s => s.Avoids);
        // Eligibility uses the same rule as standbys and charges: state None or Empty only.
        var plans = snapshot.Avoids.Values.Where(x => x.State is AvoidState.None or AvoidState.Empty);
        // selectorService chooses among the eligible avoid points using the car and the caller's
        // score.
        var avoid = selectorService.GetAvoid(plans, car, selector);
        if (avoid is null)
        {
            // No avoid point found: both outputs are nulled and false is returned.
            result = null;
            queue = null;
            return false;
        }

        result = avoid;
        // The returned route is the chosen avoid point's Queue property.
        queue = avoid.Queue;
        return true;
    }

    #endregion Avoid

    #region TaskInstance

    /// <summary>
    /// 嘗試初始化任務實例的起始節點。
    /// </summary>
    /// <param name="task">要驗證的任務實例。</param>
    /// <param name="result">輸出的驗證結果。</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryTaskInstanceFindStart(TaskInstance task, [NotNullWhen(true)] out Node? result)
    {
        var handler = OnTryTaskInstanceFindStart;
        if (handler is not null)
        {
            // Only a handler can supply a start node, because the default below has no lookup of
            // its own.
            var decision = handler(task, out result);
            if (decision is not null) return decision.Value;
        }

        // With no handler, or one that declines, the lookup fails with a null node.
        result = null;
        return false;
    }

    /// <summary>
    /// 嘗試尋找任務對應的小車。
    /// </summary>
    /// <param name="task">要驗證的任務實例。</param>
    /// <param name="startNode">任務目標地圖。</param>
    /// <param name="result">輸出的驗證結果。</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryTaskInstanceFindCar(TaskInstance task, Node startNode, [NotNullWhen(true)] out Car? result)
    {
        var handler = OnTryTaskInstanceFindCar;
        if (handler is not null)
        {
            // The handler gets startNode as well, so it can pick a car relative to where the task
            // begins.
            var decision = handler(task, startNode, out result);
            if (decision is not null) return decision.Value;
        }

        // There is no built-in car search for tasks, so without a handler verdict the result is
        // null and false.
        result = null;
        return false;
    }

    /// <summary>
    /// 嘗試執行任務分派驗證。
    /// </summary>
    /// <param name="task">要驗證的任務實例。</param>
    /// <param name="car">指定執行任務的小車。</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryValidateTaskInstanceDispatch(TaskInstance task, Car? car)
    {
        var handler = OnTryValidateTaskInstanceDispatch;
        if (handler is not null)
        {
            // Unlike most hooks this one receives a car that may be null, and the handler must
            // cope with that.
            var decision = handler(task, car);
            if (decision is not null) return decision.Value;
        }

        // Dispatch validation defaults to allowing: without a handler verdict, true is returned
        // whether or not car is null.
        return true;
    }

    /// <summary>
    /// 嘗試獲取任務實例所需的資源限制。
    /// </summary>
    /// <param name="task">要驗證的任務實例。</param>
    /// <param name="resources">輸出的資源限制列表。</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryGetTaskConstraintResources(TaskInstance task, [NotNullWhen(true)] out List<TaskConstraintResource>? resources)
    {
        var handler = OnTryGetTaskConstraintResources;
        if (handler is not null)
        {
            // A handler answering true must provide a non-null list, per NotNullWhen(true).
            var decision = handler(task, out resources);
            if (decision is not null) return decision.Value;
        }

        // There is no built-in constraint list, so false with null resources means none were
        // produced.
        resources = null;
        return false;
    }

    /// <summary>
    /// 嘗試排序組合任務。
    /// </summary>
    /// <param name="source">任務實例集合。</param>
    /// <param name="result">輸出的排序後任務實例集合。</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryOrderDistributeTaskInstances(List<TaskInstance> source, [NotNullWhen(true)] out List<TaskInstance>? result)
    {
        var handler = OnTryOrderDistributeTaskInstances;
        if (handler is not null)
        {
            // The handler returns a reordered list in result; source is passed by reference, so
            // the handler can also change it.
            var decision = handler(source, out result);
            if (decision is not null) return decision.Value;
        }

        // There is no built-in ordering: false with a null result, and the default path neither
        // reads nor changes source.
        result = null;
        return false;
    }

    /// <summary>
    /// 嘗試進行任務添加驗證。
    /// </summary>
    /// <param name="task">要驗證的任務實例。</param>
    /// <param name="result">輸出的驗證結果。</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryValidateTaskInstanceAdd(TaskInstance task, [NotNullWhen(false)] out string? result)
    {
        var handler = OnTryValidateTaskInstanceAdd;
        if (handler is not null)
        {
            // Here the out value is tied to false, NotNullWhen(false): a handler rejecting the
            // task is expected to put a reason in result.
            var decision = handler(task, out result);
            if (decision is not null) return decision.Value;
        }

        // Adding is allowed by default, and result stays null because it only has to be non-null
        // when validation fails.
        result = null;
        return true;
    }

    #endregion TaskInstance

    #region Traffic

    /// <summary>
    /// 嘗試執行交通影響的處理器。
    /// </summary>
    /// <param name="cars">小車列表。</param>
    /// <param name="running">執行中的任務。</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryTrafficAvoids(List<CarTraffic> cars, List<TaskInstance> running)
    {
        var handler = OnTryTrafficAvoids;
        if (handler is not null)
        {
            // The handler sees the whole cars list and the running tasks at once, so it can decide
            // avoidance for several cars in one call.
            var decision = handler(cars, running);
            if (decision is not null) return decision.Value;
        }

        // The bulk traffic hook has no built-in behaviour: false means no handler acted, and the
        // default path reads neither list.
        return false;
    }

    /// <summary>
    /// 嘗試執行交通影響的處理器。
    /// </summary>
    /// <param name="car">小車列表。</param>
    /// <param name="task">執行任務。</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryTrafficAvoid(CarTraffic car, TaskInstance task)
    {
        var handler = OnTryTrafficAvoid;
        if (handler is not null)
        {
            // Per-car avoidance is a separate event from OnTryTrafficAvoids, so subscribing to one
            // does not cover calls to the other.
            var decision = handler(car, task);
            if (decision is not null) return decision.Value;
        }

        // Without a handler verdict, per-car avoidance reports false.
        return false;
    }

    /// <summary>
    /// 嘗試執行交通影響(單向)的處理器。
    /// </summary>
    /// <param name="car">小車物件。</param>
    /// <param name="task">執行任務。</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryTrafficAvoidUnilateral(CarTraffic car, TaskInstance task)
    {
        var handler = OnTryTrafficAvoidUnilateral;
        if (handler is not null)
        {
            // The unilateral variant has its own event, separate from the general and mutual ones.
            var decision = handler(car, task);
            if (decision is not null) return decision.Value;
        }

        // Unilateral avoidance is false unless a subscriber returns true, so only handler code can
        // make a car give way here.
        return false;
    }

    /// <summary>
    /// 嘗試執行交通影響(互相)的處理器。
    /// </summary>
    /// <param name="car">小車列表。</param>
    /// <param name="task">執行任務。</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryTrafficAvoidMutual(CarTraffic car, TaskInstance task)
    {
        var handler = OnTryTrafficAvoidMutual;
        if (handler is not null)
        {
            // Nothing catches a subscriber's exception, so a throwing handler aborts the caller
            // instead of producing false.
            var decision = handler(car, task);
            if (decision is not null) return decision.Value;
        }

        // Mutual avoidance follows the same rule, and the caller cannot tell a declining handler
        // from a missing one.
        return false;
    }

    /// <summary>
    /// 嘗試配置小車的交通避讓參數。
    /// </summary>
    /// <param name="car">小車列表。</param>
    /// <param name="options">交通避讓設定值。</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryConfigureTrafficAvoidOptions(Car car, TrafficAvoidOptions options)
    {
        var handler = OnTryConfigureTrafficAvoidOptions;
        if (handler is not null)
        {
            // The options object is passed to the handler, which may fill in per-car values before
            // answering.
            var decision = handler(car, options);
            if (decision is not null) return decision.Value;
        }

        // The default path does not touch options and returns false.
        return false;
    }

    #endregion Traffic

    #region CarInstantAction

    /// <summary>
    /// 嘗試執行即時影響請求
    /// </summary>
    /// <param name="car">目標小車物件</param>
    /// <param name="action">即時動作</param>
    /// <returns>是否成功執行處理器</returns>
    public bool TryCarInstantActionExecute(Car car, CarInstantAction action)
    {
        var handler = OnTryCarInstantActionExecute;
        if (handler is not null)
        {
            // The handler runs synchronously on the caller's thread. Its decision is final unless
            // null, and with several subscribers only the last one's value is used.
            var decision = handler(car, action);
            if (decision is not null) return decision.Value;
        }

        // There is no built-in execution for an instant action, so false is returned unless a
        // subscriber claims it.
        return false;
    }

    /// <summary>
    /// 嘗試執行即時動作處理請求。
    /// </summary>
    /// <param name="car">目標小車物件。</param>
    /// <param name="action">即時動作</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryCarInstantActionRunning(Car car, CarInstantAction action)
    {
        var handler = OnTryCarInstantActionRunning;
        if (handler is not null)
        {
            var decision = handler(car, action);
            if (decision is not null) return decision.Value;
        }

        // The running stage of an instant action also defaults to false, and car and action are
        // not read by the default path.
        return false;
    }

    /// <summary>
    /// 嘗試執行即時完成請求。
    /// </summary>
    /// <param name="car">目標小車物件。</param>
    /// <param name="action">即時動作</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryCarInstantActionCompleting(Car car, CarInstantAction action)
    {
        var handler = OnTryCarInstantActionCompleting;
        if (handler is not null)
        {
            var decision = handler(car, action);
            if (decision is not null) return decision.Value;
        }

        // The completing request is false by default. It is raised through its own event, separate
        // from the Completed result hook further down.
        return false;
    }

    /// <summary>
    /// 嘗試執行即時取消請求。
    /// </summary>
    /// <param name="car">目標小車物件。</param>
    /// <param name="action">即時動作</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryCarInstantActionCanceling(Car car, CarInstantAction action)
    {
        var handler = OnTryCarInstantActionCanceling;
        if (handler is not null)
        {
            var decision = handler(car, action);
            if (decision is not null) return decision.Value;
        }

        // The canceling request defaults to false, and the matching Canceled result hook has its
        // own event.
        return false;
    }

    /// <summary>
    /// 嘗試執行即時失敗請求。
    /// </summary>
    /// <param name="car">目標小車物件。</param>
    /// <param name="action">即時動作</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryCarInstantActionFaulting(Car car, CarInstantAction action)
    {
        var handler = OnTryCarInstantActionFaulting;
        if (handler is not null)
        {
            var decision = handler(car, action);
            if (decision is not null) return decision.Value;
        }

        // The faulting request defaults to false, and this method records nothing about the fault
        // itself.
        return false;
    }

    /// <summary>
    /// 嘗試執行即時停止請求。
    /// </summary>
    /// <param name="car">目標小車物件。</param>
    /// <param name="action">即時動作</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryCarInstantActionStop(Car car, CarInstantAction action)
    {
        var handler = OnTryCarInstantActionStop;
        if (handler is not null)
        {
            var decision = handler(car, action);
            if (decision is not null) return decision.Value;
        }

        // The stop request is false when no subscriber decides.
        return false;
    }

    /// <summary>
    /// 嘗試執行即時完成結果。
    /// </summary>
    /// <param name="car">目標小車物件。</param>
    /// <param name="action">即時動作</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryCarInstantActionCompleted(Car car, CarInstantAction action)
    {
        var handler = OnTryCarInstantActionCompleted;
        if (handler is not null)
        {
            var decision = handler(car, action);
            if (decision is not null) return decision.Value;
        }

        // The completed result is false by default. The bool reports only whether a handler acted;
        // the action's outcome on the car is not inspected here.
        return false;
    }

    /// <summary>
    /// 嘗試執行即時失敗結果。
    /// </summary>
    /// <param name="car">目標小車物件。</param>
    /// <param name="action">即時動作</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryCarInstantActionFaulted(Car car, CarInstantAction action)
    {
        var handler = OnTryCarInstantActionFaulted;
        if (handler is not null)
        {
            var decision = handler(car, action);
            if (decision is not null) return decision.Value;
        }

        // The faulted result follows the same rule: false without a non-null handler verdict.
        return false;
    }

    /// <summary>
    /// 嘗試執行即時取消結果。
    /// </summary>
    /// <param name="car">目標小車物件。</param>
    /// <param name="action">即時動作</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryCarInstantActionCanceled(Car car, CarInstantAction action)
    {
        var handler = OnTryCarInstantActionCanceled;
        if (handler is not null)
        {
            var decision = handler(car, action);
            if (decision is not null) return decision.Value;
        }

        // The canceled result is the last instant-action hook and, like the rest, defaults to
        // false.
        return false;
    }

    #endregion CarInstantAction

    #region TaskInstance

    /// <summary>
    /// 嘗試執行任務實例處理請求。
    /// </summary>
    /// <param name="car">目標小車物件。</param>
    /// <param name="task">執行的任務物件。</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryTaskInstanceExecute(Car car, TaskInstance task)
    {
        var handler = OnTryTaskInstanceExecute;
        if (handler is not null)
        {
            // Task-level hooks receive the whole TaskInstance, while the process and action hooks
            // below receive their own finer-grained objects.
            var decision = handler(car, task);
            if (decision is not null) return decision.Value;
        }

        // The execute request for a task is false unless a subscriber returns true.
        return false;
    }

    /// <summary>
    /// 嘗試執行任務實例分派請求。
    /// </summary>
    /// <param name="car">目標小車物件。</param>
    /// <param name="task">執行的任務物件。</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryTaskInstanceDistributed(Car car, TaskInstance task)
    {
        var handler = OnTryTaskInstanceDistributed;
        if (handler is not null)
        {
            var decision = handler(car, task);
            if (decision is not null) return decision.Value;
        }

        // The distributed hook defaults to false, and nothing here changes the task or the car.
        return false;
    }

    /// <summary>
    /// 嘗試執行任務實例執行請求。
    /// </summary>
    /// <param name="car">目標小車物件。</param>
    /// <param name="task">執行的任務物件。</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryTaskInstanceRunning(Car car, TaskInstance task)
    {
        var handler = OnTryTaskInstanceRunning;
        if (handler is not null)
        {
            var decision = handler(car, task);
            if (decision is not null) return decision.Value;
        }

        // The running request is false by default.
        return false;
    }

    /// <summary>
    /// 嘗試執行任務實例暫停請求。
    /// </summary>
    /// <param name="car">目標小車物件。</param>
    /// <param name="task">執行的任務物件。</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryTaskInstancePausing(Car car, TaskInstance task)
    {
        var handler = OnTryTaskInstancePausing;
        if (handler is not null)
        {
            var decision = handler(car, task);
            if (decision is not null) return decision.Value;
        }

        // The pausing request and the Paused result below are separate events, so raising one
        // never raises the other.
        return false;
    }

    /// <summary>
    /// 嘗試執行任務實例暫停結果。
    /// </summary>
    /// <param name="car">目標小車物件。</param>
    /// <param name="task">執行的任務物件。</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryTaskInstancePaused(Car car, TaskInstance task)
    {
        var handler = OnTryTaskInstancePaused;
        if (handler is not null)
        {
            var decision = handler(car, task);
            if (decision is not null) return decision.Value;
        }

        // The paused result defaults to false.
        return false;
    }

    /// <summary>
    /// 嘗試執行任務實例恢復請求。
    /// </summary>
    /// <param name="car">目標小車物件。</param>
    /// <param name="task">執行的任務物件。</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryTaskInstanceResuming(Car car, TaskInstance task)
    {
        var handler = OnTryTaskInstanceResuming;
        if (handler is not null)
        {
            var decision = handler(car, task);
            if (decision is not null) return decision.Value;
        }

        // The resuming request defaults to false when no handler decides.
        return false;
    }

    /// <summary>
    /// 嘗試執行任務實例恢復結果。
    /// </summary>
    /// <param name="car">目標小車物件。</param>
    /// <param name="task">執行的任務物件。</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryTaskInstanceResumed(Car car, TaskInstance task)
    {
        var handler = OnTryTaskInstanceResumed;
        if (handler is not null)
        {
            var decision = handler(car, task);
            if (decision is not null) return decision.Value;
        }

        // The resumed result is false by default, like its request counterpart.
        return false;
    }

    /// <summary>
    /// 嘗試執行任務實例完成請求。
    /// </summary>
    /// <param name="car">目標小車物件。</param>
    /// <param name="task">執行的任務物件。</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryTaskInstanceCompleting(Car car, TaskInstance task)
    {
        var handler = OnTryTaskInstanceCompleting;
        if (handler is not null)
        {
            var decision = handler(car, task);
            if (decision is not null) return decision.Value;
        }

        // The completing request is false without a handler verdict.
        return false;
    }

    /// <summary>
    /// 嘗試執行任務實例取消請求。
    /// </summary>
    /// <param name="car">目標小車物件。</param>
    /// <param name="task">執行的任務物件。</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryTaskInstanceCanceling(Car car, TaskInstance task)
    {
        var handler = OnTryTaskInstanceCanceling;
        if (handler is not null)
        {
            var decision = handler(car, task);
            if (decision is not null) return decision.Value;
        }

        // The canceling request defaults to false.
        return false;
    }

    /// <summary>
    /// 嘗試執行任務實例失敗請求。
    /// </summary>
    /// <param name="car">目標小車物件。</param>
    /// <param name="task">執行的任務物件。</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryTaskInstanceFaulting(Car car, TaskInstance task)
    {
        var handler = OnTryTaskInstanceFaulting;
        if (handler is not null)
        {
            var decision = handler(car, task);
            if (decision is not null) return decision.Value;
        }

        // The faulting request defaults to false, and an exception from its handler would
        // propagate to the caller.
        return false;
    }

    /// <summary>
    /// 嘗試執行任務實例停止請求。
    /// </summary>
    /// <param name="car">目標小車物件。</param>
    /// <param name="task">執行的任務物件。</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryTaskInstanceStop(Car car, TaskInstance task)
    {
        var handler = OnTryTaskInstanceStop;
        if (handler is not null)
        {
            var decision = handler(car, task);
            if (decision is not null) return decision.Value;
        }

        // The stop request is false unless a subscriber answers; there is no Stopped result hook
        // in this set.
        return false;
    }

    /// <summary>
    /// 嘗試執行任務實例完成結果。
    /// </summary>
    /// <param name="car">目標小車物件。</param>
    /// <param name="task">執行的任務物件。</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryTaskInstanceCompleted(Car car, TaskInstance task)
    {
        var handler = OnTryTaskInstanceCompleted;
        if (handler is not null)
        {
            var decision = handler(car, task);
            if (decision is not null) return decision.Value;
        }

        // The completed result for a task defaults to false.
        return false;
    }

    /// <summary>
    /// 嘗試執行任務實例失敗結果。
    /// </summary>
    /// <param name="car">目標小車物件。</param>
    /// <param name="task">執行的任務物件。</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryTaskInstanceFaulted(Car car, TaskInstance task)
    {
        var handler = OnTryTaskInstanceFaulted;
        if (handler is not null)
        {
            var decision = handler(car, task);
            if (decision is not null) return decision.Value;
        }

        // The faulted result defaults to false.
        return false;
    }

    /// <summary>
    /// 嘗試執行任務實例取消結果。
    /// </summary>
    /// <param name="car">目標小車物件。</param>
    /// <param name="task">執行的任務物件。</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryTaskInstanceCanceled(Car car, TaskInstance task)
    {
        var handler = OnTryTaskInstanceCanceled;
        if (handler is not null)
        {
            var decision = handler(car, task);
            if (decision is not null) return decision.Value;
        }

        // The canceled result defaults to false, ending the task-level hooks.
        return false;
    }

    /// <summary>
    /// 嘗試執行任務實例過程處理請求。
    /// </summary>
    /// <param name="car">目標小車物件。</param>
    /// <param name="process">執行的任務物件。</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryTaskInstanceProcessExecute(Car car, TaskInstanceProcess process)
    {
        var handler = OnTryTaskInstanceProcessExecute;
        if (handler is not null)
        {
            // Process hooks mirror the task hooks one for one but use their own events, so a
            // task-level subscriber does not see process steps.
            var decision = handler(car, process);
            if (decision is not null) return decision.Value;
        }

        // The execute request for a process is false unless a handler answers true.
        return false;
    }

    /// <summary>
    /// 嘗試執行任務實例過程分派請求。
    /// </summary>
    /// <param name="car">目標小車物件。</param>
    /// <param name="process">執行的任務物件。</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryTaskInstanceProcessDistributed(Car car, TaskInstanceProcess process)
    {
        var handler = OnTryTaskInstanceProcessDistributed;
        if (handler is not null)
        {
            var decision = handler(car, process);
            if (decision is not null) return decision.Value;
        }

        // The distributed hook for a process defaults to false.
        return false;
    }

    /// <summary>
    /// 嘗試執行任務實例過程執行請求。
    /// </summary>
    /// <param name="car">目標小車物件。</param>
    /// <param name="process">執行的任務物件。</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryTaskInstanceProcessRunning(Car car, TaskInstanceProcess process)
    {
        var handler = OnTryTaskInstanceProcessRunning;
        if (handler is not null)
        {
            var decision = handler(car, process);
            if (decision is not null) return decision.Value;
        }

        // The running request for a process is false by default.
        return false;
    }

    /// <summary>
    /// 嘗試執行任務實例過程暫停請求。
    /// </summary>
    /// <param name="car">目標小車物件。</param>
    /// <param name="process">執行的任務物件。</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryTaskInstanceProcessPausing(Car car, TaskInstanceProcess process)
    {
        var handler = OnTryTaskInstanceProcessPausing;
        if (handler is not null)
        {
            var decision = handler(car, process);
            if (decision is not null) return decision.Value;
        }

        // The pausing request for a process defaults to false.
        return false;
    }

    /// <summary>
    /// 嘗試執行任務實例過程暫停結果。
    /// </summary>
    /// <param name="car">目標小車物件。</param>
    /// <param name="process">執行的任務物件。</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryTaskInstanceProcessPaused(Car car, TaskInstanceProcess process)
    {
        var handler = OnTryTaskInstanceProcessPaused;
        if (handler is not null)
        {
            var decision = handler(car, process);
            if (decision is not null) return decision.Value;
        }

        // The paused result for a process defaults to false.
        return false;
    }

    /// <summary>
    /// 嘗試執行任務實例過程恢復請求。
    /// </summary>
    /// <param name="car">目標小車物件。</param>
    /// <param name="process">執行的任務物件。</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryTaskInstanceProcessResuming(Car car, TaskInstanceProcess process)
    {
        var handler = OnTryTaskInstanceProcessResuming;
        if (handler is not null)
        {
            var decision = handler(car, process);
            if (decision is not null) return decision.Value;
        }

        // The resuming request for a process is false without a verdict.
        return false;
    }

    /// <summary>
    /// 嘗試執行任務實例過程恢復結果。
    /// </summary>
    /// <param name="car">目標小車物件。</param>
    /// <param name="process">執行的任務物件。</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryTaskInstanceProcessResumed(Car car, TaskInstanceProcess process)
    {
        var handler = OnTryTaskInstanceProcessResumed;
        if (handler is not null)
        {
            var decision = handler(car, process);
            if (decision is not null) return decision.Value;
        }

        // The resumed result for a process defaults to false.
        return false;
    }

    /// <summary>
    /// 嘗試執行任務實例過程完成請求。
    /// </summary>
    /// <param name="car">目標小車物件。</param>
    /// <param name="process">執行的任務物件。</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryTaskInstanceProcessCompleting(Car car, TaskInstanceProcess process)
    {
        var handler = OnTryTaskInstanceProcessCompleting;
        if (handler is not null)
        {
            var decision = handler(car, process);
            if (decision is not null) return decision.Value;
        }

        // The completing request for a process defaults to false.
        return false;
    }

    /// <summary>
    /// 嘗試執行任務實例過程取消請求。
    /// </summary>
    /// <param name="car">目標小車物件。</param>
    /// <param name="process">執行的任務物件。</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryTaskInstanceProcessCanceling(Car car, TaskInstanceProcess process)
    {
        var handler = OnTryTaskInstanceProcessCanceling;
        if (handler is not null)
        {
            var decision = handler(car, process);
            if (decision is not null) return decision.Value;
        }

        // The canceling request for a process defaults to false.
        return false;
    }

    /// <summary>
    /// 嘗試執行任務實例過程失敗請求。
    /// </summary>
    /// <param name="car">目標小車物件。</param>
    /// <param name="process">執行的任務物件。</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryTaskInstanceProcessFaulting(Car car, TaskInstanceProcess process)
    {
        var handler = OnTryTaskInstanceProcessFaulting;
        if (handler is not null)
        {
            var decision = handler(car, process);
            if (decision is not null) return decision.Value;
        }

        // The faulting request for a process defaults to false.
        return false;
    }

    /// <summary>
    /// 嘗試執行任務實例過程停止請求。
    /// </summary>
    /// <param name="car">目標小車物件。</param>
    /// <param name="process">執行的任務物件。</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryTaskInstanceProcessStop(Car car, TaskInstanceProcess process)
    {
        var handler = OnTryTaskInstanceProcessStop;
        if (handler is not null)
        {
            var decision = handler(car, process);
            if (decision is not null) return decision.Value;
        }

        // The stop request for a process is false unless handled.
        return false;
    }

    /// <summary>
    /// 嘗試執行任務實例過程完成結果。
    /// </summary>
    /// <param name="car">目標小車物件。</param>
    /// <param name="process">執行的任務物件。</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryTaskInstanceProcessCompleted(Car car, TaskInstanceProcess process)
    {
        var handler = OnTryTaskInstanceProcessCompleted;
        if (handler is not null)
        {
            var decision = handler(car, process);
            if (decision is not null) return decision.Value;
        }

        // The completed result for a process defaults to false.
        return false;
    }

    /// <summary>
    /// 嘗試執行任務實例過程失敗結果。
    /// </summary>
    /// <param name="car">目標小車物件。</param>
    /// <param name="process">執行的任務物件。</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryTaskInstanceProcessFaulted(Car car, TaskInstanceProcess process)
    {
        var handler = OnTryTaskInstanceProcessFaulted;
        if (handler is not null)
        {
            var decision = handler(car, process);
            if (decision is not null) return decision.Value;
        }

        // The faulted result for a process defaults to false.
        return false;
    }

    /// <summary>
    /// 嘗試執行任務實例過程取消結果。
    /// </summary>
    /// <param name="car">目標小車物件。</param>
    /// <param name="process">執行的任務物件。</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryTaskInstanceProcessCanceled(Car car, TaskInstanceProcess process)
    {
        var handler = OnTryTaskInstanceProcessCanceled;
        if (handler is not null)
        {
            var decision = handler(car, process);
            if (decision is not null) return decision.Value;
        }

        // The canceled result for a process defaults to false.
        return false;
    }

    /// <summary>
    /// 嘗試執行任務實例行為處理請求。
    /// </summary>
    /// <param name="car">目標小車物件。</param>
    /// <param name="action">執行的任務物件。</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryTaskInstanceActionExecute(Car car, TaskInstanceAction action)
    {
        var handler = OnTryTaskInstanceActionExecute;
        if (handler is not null)
        {
            // Action hooks form a third parallel set with their own events, receiving a
            // TaskInstanceAction instead of a task or process.
            var decision = handler(car, action);
            if (decision is not null) return decision.Value;
        }

        // The execute request for an action is false unless a subscriber returns true.
        return false;
    }

    /// <summary>
    /// 嘗試執行任務實例行為分派請求。
    /// </summary>
    /// <param name="car">目標小車物件。</param>
    /// <param name="action">執行的任務物件。</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryTaskInstanceActionDistributed(Car car, TaskInstanceAction action)
    {
        var handler = OnTryTaskInstanceActionDistributed;
        if (handler is not null)
        {
            var decision = handler(car, action);
            if (decision is not null) return decision.Value;
        }

        // The distributed hook for an action defaults to false.
        return false;
    }

    /// <summary>
    /// 嘗試執行任務實例行為執行請求。
    /// </summary>
    /// <param name="car">目標小車物件。</param>
    /// <param name="action">執行的任務物件。</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryTaskInstanceActionRunning(Car car, TaskInstanceAction action)
    {
        var handler = OnTryTaskInstanceActionRunning;
        if (handler is not null)
        {
            var decision = handler(car, action);
            if (decision is not null) return decision.Value;
        }

        // The running request for an action defaults to false.
        return false;
    }

    /// <summary>
    /// 嘗試執行任務實例行為暫停請求。
    /// </summary>
    /// <param name="car">目標小車物件。</param>
    /// <param name="action">執行的任務物件。</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryTaskInstanceActionPausing(Car car, TaskInstanceAction action)
    {
        var handler = OnTryTaskInstanceActionPausing;
        if (handler is not null)
        {
            var decision = handler(car, action);
            if (decision is not null) return decision.Value;
        }

        // The pausing request for an action is false by default.
        return false;
    }

    /// <summary>
    /// 嘗試執行任務實例行為暫停結果。
    /// </summary>
    /// <param name="car">目標小車物件。</param>
    /// <param name="action">執行的任務物件。</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryTaskInstanceActionPaused(Car car, TaskInstanceAction action)
    {
        var handler = OnTryTaskInstanceActionPaused;
        if (handler is not null)
        {
            var decision = handler(car, action);
            if (decision is not null) return decision.Value;
        }

        // The paused result for an action defaults to false.
        return false;
    }

    /// <summary>
    /// 嘗試執行任務實例行為恢復請求。
    /// </summary>
    /// <param name="car">目標小車物件。</param>
    /// <param name="action">執行的任務物件。</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryTaskInstanceActionResuming(Car car, TaskInstanceAction action)
    {
        var handler = OnTryTaskInstanceActionResuming;
        if (handler is not null)
        {
            var decision = handler(car, action);
            if (decision is not null) return decision.Value;
        }

        // The resuming request for an action defaults to false.
        return false;
    }

    /// <summary>
    /// 嘗試執行任務實例行為恢復結果。
    /// </summary>
    /// <param name="car">目標小車物件。</param>
    /// <param name="action">執行的任務物件。</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryTaskInstanceActionResumed(Car car, TaskInstanceAction action)
    {
        var handler = OnTryTaskInstanceActionResumed;
        if (handler is not null)
        {
            var decision = handler(car, action);
            if (decision is not null) return decision.Value;
        }

        // The resumed result for an action is false without a handler verdict.
        return false;
    }

    /// <summary>
    /// 嘗試執行任務實例行為完成請求。
    /// </summary>
    /// <param name="car">目標小車物件。</param>
    /// <param name="action">執行的任務物件。</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryTaskInstanceActionCompleting(Car car, TaskInstanceAction action)
    {
        var handler = OnTryTaskInstanceActionCompleting;
        if (handler is not null)
        {
            var decision = handler(car, action);
            if (decision is not null) return decision.Value;
        }

        // The completing request for an action defaults to false.
        return false;
    }

    /// <summary>
    /// 嘗試執行任務實例行為取消請求。
    /// </summary>
    /// <param name="car">目標小車物件。</param>
    /// <param name="action">執行的任務物件。</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryTaskInstanceActionCanceling(Car car, TaskInstanceAction action)
    {
        var handler = OnTryTaskInstanceActionCanceling;
        if (handler is not null)
        {
            var decision = handler(car, action);
            if (decision is not null) return decision.Value;
        }

        // The canceling request for an action defaults to false.
        return false;
    }

    /// <summary>
    /// 嘗試執行任務實例行為失敗請求。
    /// </summary>
    /// <param name="car">目標小車物件。</param>
    /// <param name="action">執行的任務物件。</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryTaskInstanceActionFaulting(Car car, TaskInstanceAction action)
    {
        var handler = OnTryTaskInstanceActionFaulting;
        if (handler is not null)
        {
            var decision = handler(car, action);
            if (decision is not null) return decision.Value;
        }

        // The faulting request for an action defaults to false.
        return false;
    }

    /// <summary>
    /// 嘗試執行任務實例行為停止請求。
    /// </summary>
    /// <param name="car">目標小車物件。</param>
    /// <param name="action">執行的任務物件。</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryTaskInstanceActionStop(Car car, TaskInstanceAction action)
    {
        var handler = OnTryTaskInstanceActionStop;
        if (handler is not null)
        {
            var decision = handler(car, action);
            if (decision is not null) return decision.Value;
        }

        // The stop request for an action is false unless handled.
        return false;
    }

    /// <summary>
    /// 嘗試執行任務實例行為完成結果。
    /// </summary>
    /// <param name="car">目標小車物件。</param>
    /// <param name="action">執行的任務物件。</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryTaskInstanceActionCompleted(Car car, TaskInstanceAction action)
    {
        var handler = OnTryTaskInstanceActionCompleted;
        if (handler is not null)
        {
            var decision = handler(car, action);
            if (decision is not null) return decision.Value;
        }

        // The completed result for an action defaults to false.
        return false;
    }

    /// <summary>
    /// 嘗試執行任務實例行為失敗結果。
    /// </summary>
    /// <param name="car">目標小車物件。</param>
    /// <param name="action">執行的任務物件。</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryTaskInstanceActionFaulted(Car car, TaskInstanceAction action)
    {
        var handler = OnTryTaskInstanceActionFaulted;
        if (handler is not null)
        {
            var decision = handler(car, action);
            if (decision is not null) return decision.Value;
        }

        // The faulted result for an action defaults to false.
        return false;
    }

    /// <summary>
    /// 嘗試執行任務實例行為取消結果。
    /// </summary>
    /// <param name="car">目標小車物件。</param>
    /// <param name="action">執行的任務物件。</param>
    /// <returns>是否成功執行處理器。</returns>
    public bool TryTaskInstanceActionCanceled(Car car, TaskInstanceAction action)
    {
        var handler = OnTryTaskInstanceActionCanceled;
        if (handler is not null)
        {
            var decision = handler(car, action);
            if (decision is not null) return decision.Value;
        }

        // The canceled result for an action defaults to false, closing the last of the lifecycle
        // hooks.
        return false;
    }

    #endregion TaskInstance

    #endregion Method

    #region Event

    /// <summary>
    /// 嘗試取得路線規劃處理請求。
    /// </summary>
    public event TryGetPlanRouteExecuteHandler? OnTryGetPlanRoute;

    /// <summary>
    /// 嘗試取得小車規劃的下一個容許移動的路線。
    /// </summary>
    public event TryGetPlanNextEdgesExecuteHandler? OnTryGetPlanNextEdges;

    /// <summary>
    /// 嘗試取得小車規劃的下一個容許移動的路線。
    /// </summary>
    public event TryGetPlanNextEdgeExecuteHandler? OnTryGetPlanNextEdge;

    /// <summary>
    /// 嘗試取得下一個容許移動的節點。
    /// </summary>
    public event TryGetPlanNextNodeExecuteHandler? OnTryGetPlanNextNode;

    /// <summary>
    /// 嘗試取得下一個容許移動的相連路線。
    /// </summary>
    public event TryGetPlanNextEnvelopeExecuteHandler? OnTryGetPlanNextEnvelope;

    /// <summary>
    /// 嘗試重新取得路線规划，包含禁用路段。
    /// </summary>
    public event TryGetAvoidPlanRouteExecuteHandler? OnTryGetAvoidPlanRoute;

    /// <summary>
    /// 嘗試取得小車規劃的下一個容許移動的路線。
    /// </summary>
    public event TryGetAvoidPlanNextEdgesExecuteHandler? OnTryGetAvoidPlanNextEdges;

    /// <summary>
    /// 嘗試取得小車規劃的下一個容許移動的路線。
    /// </summary>
    public event TryGetAvoidPlanNextEdgeExecuteHandler? OnTryGetAvoidPlanNextEdge;

    /// <summary>
    /// 嘗試取得下一個容許移動的節點。
    /// </summary>
    public event TryGetAvoidPlanNextNodeExecuteHandler? OnTryGetAvoidPlanNextNode;

    /// <summary>
    /// 嘗試取得下一個容許移動的相連路線。
    /// </summary>
    public event TryGetAvoidPlanNextEnvelopeExecuteHandler? OnTryGetAvoidPlanNextEnvelope;

    /// <summary>
    /// 嘗試取得兩點之間的路線(A)。
    /// </summary>
    public event TryGetRouteExecuteHandler? OnTryGetRoute;

    /// <summary>
    /// 嘗試取得兩點之間的路線，可避開特定邊。
    /// </summary>
    public event TryGetAvoidRouteExecuteHandler? OnTryGetAvoidRoute;

    /// <summary>
    /// 嘗試取得兩點之間的路線(B)。
    /// </summary>
    public event TryGetRoute2ExecuteHandler? OnTryGetRoute2;

    /// <summary>
    /// 嘗試取得兩點之間的路線，可避開特定邊(B)。
    /// </summary>
    public event TryGetAvoidRoute2ExecuteHandler? OnTryGetAvoidRoute2;

    /// <summary>
    /// 嘗試取得兩點之間的路線(C)。
    /// </summary>
    public event TryGetRoute3ExecuteHandler? OnTryGetRoute3;

    /// <summary>
    /// 嘗試取得兩點之間的路線，可避開特定邊(C)。
    /// </summary>
    public event TryGetAvoidRoute3ExecuteHandler? OnTryGetAvoidRoute3;

    /// <summary>
    /// 嘗試依要求取得目標小車。
    /// </summary>
    public event TryGetCarExecuteHandler? OnTryGetCar;

    /// <summary>
    /// 嘗試依要求取得目標待命點。
    /// </summary>
    public event TryGetStandbyExecuteHandler? OnTryGetStandby;

    /// <summary>
    /// 嘗試依要求取得目標充電器。
    /// </summary>
    public event TryGetChargeExecuteHandler? OnTryGetCharge;

    /// <summary>
    /// 嘗試依要求取得目標避車點。
    /// </summary>
    public event TryGetAvoidExecuteHandler? OnTryGetAvoid;

    /// <summary>
    /// 嘗試初始化任務實例的起始節點。
    /// </summary>
    public event TryTaskInstanceFindStartHandler? OnTryTaskInstanceFindStart;

    /// <summary>
    /// 嘗試尋找任務對應的小車。
    /// </summary>
    public event TryTaskInstanceFindCarHandler? OnTryTaskInstanceFindCar;

    /// <summary>
    /// 嘗試執行任務分派驗證。
    /// </summary>
    public event TryValidateTaskInstanceDispatchHandler? OnTryValidateTaskInstanceDispatch;

    /// <summary>
    /// 嘗試獲取任務實例所需的資源限制。
    /// </summary>
    public event TryGetTaskConstraintResourcesHandler? OnTryGetTaskConstraintResources;

    /// <summary>
    /// 嘗試排序組合任務。
    /// </summary>
    public event TryOrderDistributeTaskInstancesHandler? OnTryOrderDistributeTaskInstances;

    /// <summary>
    /// 嘗試進行任務添加驗證。
    /// </summary>
    public event TryValidateTaskInstanceAddHandler? OnTryValidateTaskInstanceAdd;

    /// <summary>
    /// 嘗試執行交通影響的處理器。
    /// </summary>
    public event TryTrafficAvoidsExecuteHandler? OnTryTrafficAvoids;

    /// <summary>
    /// 嘗試執行交通影響的處理器。
    /// </summary>
    public event TryTrafficAvoidExecuteHandler? OnTryTrafficAvoid;

    /// <summary>
    /// 嘗試執行交通影響(單向)的處理器。
    /// </summary>
    public event TryTrafficAvoidUnilateralExecuteHandler? OnTryTrafficAvoidUnilateral;

    /// <summary>
    /// 嘗試執行交通影響(互相)的處理器。
    /// </summary>
    public event TryTrafficAvoidMutualExecuteHandler? OnTryTrafficAvoidMutual;

    /// <summary>
    /// 嘗試配置小車的交通避讓參數。
    /// </summary>
    public event TryConfigureTrafficAvoidOptionsHandler? OnTryConfigureTrafficAvoidOptions;

    /// <summary>
    /// 嘗試執行即時影響請求
    /// </summary>
    public event TryCarInstantActionExecuteHandler? OnTryCarInstantActionExecute;

    /// <summary>
    /// 嘗試執行即時動作處理請求。
    /// </summary>
    public event TryCarInstantActionRunningHandler? OnTryCarInstantActionRunning;

    /// <summary>
    /// 嘗試執行即時完成請求。
    /// </summary>
    public event TryCarInstantActionCompletingHandler? OnTryCarInstantActionCompleting;

    /// <summary>
    /// 嘗試執行即時取消請求。
    /// </summary>
    public event TryCarInstantActionCancelingHandler? OnTryCarInstantActionCanceling;

    /// <summary>
    /// 嘗試執行即時失敗請求。
    /// </summary>
    public event TryCarInstantActionFaultingHandler? OnTryCarInstantActionFaulting;

    /// <summary>
    /// 嘗試執行即時停止請求。
    /// </summary>
    public event TryCarInstantActionStopHandler? OnTryCarInstantActionStop;

    /// <summary>
    /// 嘗試執行即時完成結果。
    /// </summary>
    public event TryCarInstantActionCompletedHandler? OnTryCarInstantActionCompleted;

    /// <summary>
    /// 嘗試執行即時失敗結果。
    /// </summary>
    public event TryCarInstantActionFaultedHandler? OnTryCarInstantActionFaulted;

    /// <summary>
    /// 嘗試執行即時取消結果。
    /// </summary>
    public event TryCarInstantActionCanceledHandler? OnTryCarInstantActionCanceled;

    /// <summary>
    /// 嘗試執行任務實例處理請求。
    /// </summary>
    public event TryTaskInstanceExecuteHandler? OnTryTaskInstanceExecute;

    /// <summary>
    /// 嘗試執行任務實例分派請求。
    /// </summary>
    public event TryTaskInstanceDistributedHandler? OnTryTaskInstanceDistributed;

    /// <summary>
    /// 嘗試執行任務實例執行請求。
    /// </summary>
    public event TryTaskInstanceRunningHandler? OnTryTaskInstanceRunning;

    /// <summary>
    /// 嘗試執行任務實例暫停請求。
    /// </summary>
    public event TryTaskInstancePausingHandler? OnTryTaskInstancePausing;

    /// <summary>
    /// 嘗試執行任務實例暫停結果。
    /// </summary>
    public event TryTaskInstancePausedHandler? OnTryTaskInstancePaused;

    /// <summary>
    /// 嘗試執行任務實例恢復請求。
    /// </summary>
    public event TryTaskInstanceResumingHandler? OnTryTaskInstanceResuming;

    /// <summary>
    /// 嘗試執行任務實例恢復結果。
    /// </summary>
    public event TryTaskInstanceResumedHandler? OnTryTaskInstanceResumed;

    /// <summary>
    /// 嘗試執行任務實例完成請求。
    /// </summary>
    public event TryTaskInstanceCompletingHandler? OnTryTaskInstanceCompleting;

    /// <summary>
    /// 嘗試執行任務實例取消請求。
    /// </summary>
    public event TryTaskInstanceCancelingHandler? OnTryTaskInstanceCanceling;

    /// <summary>
    /// 嘗試執行任務實例失敗請求。
    /// </summary>
    public event TryTaskInstanceFaultingHandler? OnTryTaskInstanceFaulting;

    /// <summary>
    /// 嘗試執行任務實例停止請求。
    /// </summary>
    public event TryTaskInstanceStopHandler? OnTryTaskInstanceStop;

    /// <summary>
    /// 嘗試執行任務實例完成結果。
    /// </summary>
    public event TryTaskInstanceCompletedHandler? OnTryTaskInstanceCompleted;

    /// <summary>
    /// 嘗試執行任務實例失敗結果。
    /// </summary>
    public event TryTaskInstanceFaultedHandler? OnTryTaskInstanceFaulted;

    /// <summary>
    /// 嘗試執行任務實例取消結果。
    /// </summary>
    public event TryTaskInstanceCanceledHandler? OnTryTaskInstanceCanceled;

    /// <summary>
    /// 嘗試執行任務實例過程處理請求。
    /// </summary>
    public event TryTaskInstanceProcessExecuteHandler? OnTryTaskInstanceProcessExecute;

    /// <summary>
    /// 嘗試執行任務實例過程分派請求。
    /// </summary>
    public event TryTaskInstanceProcessDistributedHandler? OnTryTaskInstanceProcessDistributed;

    /// <summary>
    /// 嘗試執行任務實例過程執行請求。
    /// </summary>
    public event TryTaskInstanceProcessRunningHandler? OnTryTaskInstanceProcessRunning;

    /// <summary>
    /// 嘗試執行任務實例過程暫停請求。
    /// </summary>
    public event TryTaskInstanceProcessPausingHandler? OnTryTaskInstanceProcessPausing;

    /// <summary>
    /// 嘗試執行任務實例過程暫停結果。
    /// </summary>
    public event TryTaskInstanceProcessPausedHandler? OnTryTaskInstanceProcessPaused;

    /// <summary>
    /// 嘗試執行任務實例過程恢復請求。
    /// </summary>
    public event TryTaskInstanceProcessResumingHandler? OnTryTaskInstanceProcessResuming;

    /// <summary>
    /// 嘗試執行任務實例過程恢復結果。
    /// </summary>
    public event TryTaskInstanceProcessResumedHandler? OnTryTaskInstanceProcessResumed;

    /// <summary>
    /// 嘗試執行任務實例過程完成請求。
    /// </summary>
    public event TryTaskInstanceProcessCompletingHandler? OnTryTaskInstanceProcessCompleting;

    /// <summary>
    /// 嘗試執行任務實例過程取消請求。
    /// </summary>
    public event TryTaskInstanceProcessCancelingHandler? OnTryTaskInstanceProcessCanceling;

    /// <summary>
    /// 嘗試執行任務實例過程失敗請求。
    /// </summary>
    public event TryTaskInstanceProcessFaultingHandler? OnTryTaskInstanceProcessFaulting;

    /// <summary>
    /// 嘗試執行任務實例過程停止請求。
    /// </summary>
    public event TryTaskInstanceProcessStopHandler? OnTryTaskInstanceProcessStop;

    /// <summary>
    /// 嘗試執行任務實例過程完成結果。
    /// </summary>
    public event TryTaskInstanceProcessCompletedHandler? OnTryTaskInstanceProcessCompleted;

    /// <summary>
    /// 嘗試執行任務實例過程失敗結果。
    /// </summary>
    public event TryTaskInstanceProcessFaultedHandler? OnTryTaskInstanceProcessFaulted;

    /// <summary>
    /// 嘗試執行任務實例過程取消結果。
    /// </summary>
    public event TryTaskInstanceProcessCanceledHandler? OnTryTaskInstanceProcessCanceled;

    /// <summary>
    /// 嘗試執行任務實例行為處理請求。
    /// </summary>
    public event TryTaskInstanceActionExecuteHandler? OnTryTaskInstanceActionExecute;

    /// <summary>
    /// 嘗試執行任務實例行為分派請求。
    /// </summary>
    public event TryTaskInstanceActionDistributedHandler? OnTryTaskInstanceActionDistributed;

    /// <summary>
    /// 嘗試執行任務實例行為執行請求。
    /// </summary>
    public event TryTaskInstanceActionRunningHandler? OnTryTaskInstanceActionRunning;

    /// <summary>
    /// 嘗試執行任務實例行為暫停請求。
    /// </summary>
    public event TryTaskInstanceActionPausingHandler? OnTryTaskInstanceActionPausing;

    /// <summary>
    /// 嘗試執行任務實例行為暫停結果。
    /// </summary>
    public event TryTaskInstanceActionPausedHandler? OnTryTaskInstanceActionPaused;

    /// <summary>
    /// 嘗試執行任務實例行為恢復請求。
    /// </summary>
    public event TryTaskInstanceActionResumingHandler? OnTryTaskInstanceActionResuming;

    /// <summary>
    /// 嘗試執行任務實例行為恢復結果。
    /// </summary>
    public event TryTaskInstanceActionResumedHandler? OnTryTaskInstanceActionResumed;

    /// <summary>
    /// 嘗試執行任務實例行為完成請求。
    /// </summary>
    public event TryTaskInstanceActionCompletingHandler? OnTryTaskInstanceActionCompleting;

    /// <summary>
    /// 嘗試執行任務實例行為取消請求。
    /// </summary>
    public event TryTaskInstanceActionCancelingHandler? OnTryTaskInstanceActionCanceling;

    /// <summary>
    /// 嘗試執行任務實例行為失敗請求。
    /// </summary>
    public event TryTaskInstanceActionFaultingHandler? OnTryTaskInstanceActionFaulting;

    /// <summary>
    /// 嘗試執行任務實例行為停止請求。
    /// </summary>
    public event TryTaskInstanceActionStopHandler? OnTryTaskInstanceActionStop;

    /// <summary>
    /// 嘗試執行任務實例行為完成結果。
    /// </summary>
    public event TryTaskInstanceActionCompletedHandler? OnTryTaskInstanceActionCompleted;

    /// <summary>
    /// 嘗試執行任務實例行為失敗結果。
    /// </summary>
    public event TryTaskInstanceActionFaultedHandler? OnTryTaskInstanceActionFaulted;

    /// <summary>
    /// 嘗試執行任務實例行為取消結果。
    /// </summary>
    public event TryTaskInstanceActionCanceledHandler? OnTryTaskInstanceActionCanceled;

    #endregion Event
}
