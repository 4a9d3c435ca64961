/*
 * Gates cars entering and leaving nodes, edges and zones while the CoreService write lock is held.
 * Each attempt first goes through Allows, which builds a value-type OccupyRequest and runs the
 * external decision handlers on a background task. The result is cached per car, operation and
 * resource, so the first attempt returns false and a later retry reads the finished answer.
 * Runtime facts such as enable, lock, occupancy and zone capacity are checked next. TryAdmit then
 * applies a per-resource waiting queue ordered by task priority plus waiting-time aging, then
 * arrival order. The locking wrappers finish with CompleteEnterNoLock, and the NoLock variants
 * require the caller to already hold the lock.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Common.NETCore.Timing;
using WELBEZO.Core.Extensions;
using WELBEZO.Core.Helpers;
using WELBEZO.Core.Utility;
using WELBEZO.Data.Models.Base;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Flow;

namespace WELBEZO.Core.Services.Occupies;

/// <summary>
/// 持有 CoreService 写锁时的占用控制器。
/// </summary>
internal sealed class OccupyControlService(OccupyService occupyService) {
  /// <summary>
  /// One external decision, running or finished, for a single car, operation and resource. Epoch
  /// ties it to the car's current epoch object, and ExpiresAt is StartedAt plus five seconds of
  /// Stopwatch ticks.
  /// </summary>
  private sealed record Decision(
    OccupyRequest Request,
    OccupyDecisionHandler Handler,
    Car Car,
    object Resource,
    object Epoch,
    Task<(bool Allowed, long CompletedAt)> Result,
    long StartedAt,
    long ExpiresAt);

  // 三值外接只读取 Copy 后的数据，等待点不能把 CoreService 锁放出，所以这里限制少量后台执行容量。
  private static readonly int DecisionCapacity = Math.Clamp(Environment.ProcessorCount * 2, 4, 64);
  /// <summary>
  /// Per-car token. Removing a car's entry makes GetOrCreateValue hand out a new object, so cached
  /// decisions holding the old epoch stop matching.
  /// </summary>
  private readonly ConditionalWeakTable<Car, object> _epochs = [];
  /// <summary>
  /// Decision cache keyed by car id, operation and resource id. Allows refuses new keys once it
  /// holds 65536 entries.
  /// </summary>
  private readonly Dictionary<(string carId, OccupyOperation operation, string resourceId), Decision> _decisions = [];
  /// <summary>
  /// Holds each cache key once, in insertion order. The trim pass rotates through it to find
  /// expired entries without scanning the whole dictionary.
  /// </summary>
  private readonly Queue<(string carId, OccupyOperation operation, string resourceId)> _decisionKeys = [];
  /// <summary>
  /// Cars with a handler call in flight, mapped to that call's start timestamp. The task's finally
  /// block removes the entry, and the health snapshot reads the oldest start.
  /// </summary>
  private readonly ConcurrentDictionary<string, long> _pendingCars = new(StringComparer.Ordinal);
  /// <summary>
  /// Caps concurrent background handler calls at DecisionCapacity. For example, 4 processors give 8
  /// slots, 1 processor is clamped up to 4, and 64 processors give 128, which is clamped down to
  /// 64.
  /// </summary>
  private readonly SemaphoreSlim _decisionSlots = new(DecisionCapacity);
  /// <summary>
  /// Stopwatch timestamp before which the cache trim pass is skipped. Each pass moves it about 10
  /// ms ahead.
  /// </summary>
  private long _nextDecisionTrim;

  /// <summary>
  /// Kind is 'Z', 'N' or 'E', for zone, node or edge.
  /// </summary>
  private readonly record struct ResourceKey(char Kind, string Id);
  /// <summary>
  /// A car's queue position on one resource, plus a snapshot of its route and task state.
  /// IsCurrentWaiter compares that snapshot against the live car to decide whether the entry is
  /// still valid.
  /// </summary>
  private sealed record Waiter(
    Car Car,
    ResourceKey Resource,
    long Order,
    long StartedAt,
    List<CarNode> Nodes,
    List<CarEdge> Edges,
    long RouteVersion,
    string? CurrNodeId,
    string? EndNodeId,
    string? TaskId,
    string? ProcessId) {
    /// <summary>
    /// Set by TryAdmit when this waiter's own resource is available. CompleteEnterNoLock removes
    /// the waiter only if the entry actually succeeded and this flag is set; otherwise it resets
    /// the flag.
    /// </summary>
    internal bool Granted { get; set; }
    // 本轮外接决策；非空时每轮先以本轮 Copy 重试当前条件，失败后才等待当前决策。
    internal Decision? Policy { get; set; }
  }
  /// <summary>
  /// Waiting cars for each resource, keyed by car id. A resource's entry is removed when its last
  /// waiter leaves.
  /// </summary>
  private readonly Dictionary<ResourceKey, Dictionary<string, Waiter>> _waiters = [];
  /// <summary>
  /// Reverse index of _waiters. A car waits on at most one resource at a time.
  /// </summary>
  private readonly Dictionary<string, Waiter> _waitByCar = new(StringComparer.Ordinal);
  /// <summary>
  /// Increasing arrival counter used to break priority ties. It is reset only by
  /// ClearWaitersNoLock.
  /// </summary>
  private long _waitOrder;

  internal OccupyService OccupyService { get; } = occupyService;

  /// <summary>读取占用等待器只读运行指标快照。</summary>
  internal OccupyDecisionHealthSnapshot GetHealthSnapshot() => OccupyService.CoreService.ReadLock<OccupyDecisionHealthSnapshot>(() => {
    // With no pending calls, oldest stays equal to now, so the reported oldest wait is 0 ms.
    var now = Stopwatch.GetTimestamp();
    var oldest = now;
    foreach (var started in _pendingCars.Values) {
      oldest = Math.Min(oldest, started);
    }
    return new(DecisionCapacity, _pendingCars.Count, _decisions.Count, _waitByCar.Count, Stopwatch.GetElapsedTime(oldest, now).TotalMilliseconds);
  });

  /// <summary>在 CoreService 写锁内执行。</summary>
  internal bool TryEnterControlZone(Car car, Zone zone, out Zone? result) {
    Zone? localResult = null;
    // Out parameters cannot be captured by the lambda, so the result goes through a local and is
    // copied out after the lock is released.
    var entered = OccupyService.CoreService.WriteLock(() => CompleteEnterNoLock(car, TryEnterControlZoneNoLock(car, zone, out localResult)));
    result = localResult;
    return entered;
  }

  /// <summary>在 CoreService 写锁内执行。</summary>
  internal bool TryEnterControlNode(Car car, Node node, out Node? result) {
    Node? localResult = null;
    var entered = OccupyService.CoreService.WriteLock(() => CompleteEnterNoLock(car, TryEnterControlNodeNoLock(car, node, out localResult)));
    result = localResult;
    return entered;
  }

  /// <summary>在 CoreService 写锁内执行。</summary>
  internal bool TryLeaveControlNode(Car car, Node node, out Node? result) {
    Node? localResult = null;
    var left = OccupyService.CoreService.WriteLock(() => TryLeaveControlNodeNoLock(car, node, out localResult));
    result = localResult;
    return left;
  }

  internal bool TryEnterControlZoneNoLock(Car car, Zone zone, out Zone? result) {
    result = null;
    // 请求在此只读快照内构造并 Copy 传往处理器。
    if (!Allows(car, zone, OccupyOperation.EnterZone, zone.Id, zone.Code)) {
      return false;
    }
    // 区域影响路线可通行性；未启用/锁定的目标无论是否已在区域内都属于运行时错误。
    if (!zone.IsEnable) {
      car.WaitReason = $"区域 {zone.Code} 已禁用";
      TryAdmit(car, new('Z', zone.Id), false);
      return false;
    }
    // A locked zone still lets through a car that is already inside it.
    if (zone.IsLock && !CarStateHelper.IsInside(car, zone)) {
      car.WaitReason = $"等待区域 {zone.Code} 解锁";
      TryAdmit(car, new('Z', zone.Id), false);
      return false;
    }
    // reserved is true when the car is already inside the zone, or already owns a node or edge in
    // it within capacity. Such a car skips the queue entirely.
    var have = CanEnterZone(car, zone, out var reserved);
    if (!have) {
      car.WaitReason = $"等待区域 {zone.Code} 容量（上限 {zone.MaxCar}）";
    }
    if (!reserved && !TryAdmit(car, new('Z', zone.Id), have)) {
      return false;
    }
    result = zone;
    return true;
  }

  /// <summary>调用方已持有 CoreService 写锁。</summary>
  internal bool TryEnterControlNodeNoLock(Car car, Node node, out Node? result) {
    result = null;
    // The node's occupancy and owner id are copied into the request, so handlers see who holds it.
    if (!Allows(car, node, OccupyOperation.EnterNode, node.Id, node.Code, node.IsOccupy, node.OccupyCarId ?? node.OccupyCar?.Id)) {
      return false;
    }
    // Car-wide motion blocks take precedence over node entry blocks.
    var block = CarStateHelper.GetMotionBlock(car) ?? CarStateHelper.GetEntryBlock(car, node);
    if (block != null) {
      // 锁/故障/禁用/等待方向/等待轮廓/同车已占/他车占用是订阅者结论；
      // 区域容量与路线队头是运行时账本事实；等待器始终注册。
      car.WaitReason = block;
      TryAdmit(car, new('N', node.Id), false);
      return false;
    }

    // 同车已在站点内时是当前占位的身份补录，不能以资源容量拒绝。
    if (!CarStateHelper.IsOccupiedBy(node, car) && !TryAdmit(car, new('N', node.Id), node.IsEnable && !node.IsLock && !node.IsOccupy)) {
      return false;
    }
    // Re-entering a node the car already holds keeps the original CarEnterTime.
    EnsureNodeOccupy(node, car, Clock.Now);
    result = node;
    return true;
  }

  /// <summary>调用方已持有 CoreService 写锁。</summary>
  internal bool TryLeaveControlNodeNoLock(Car car, Node node, out Node? result) {
    result = null;
    // Leave requests only require the car to be current in the data service; CanWait is not
    // checked.
    if (!Allows(car, node, OccupyOperation.LeaveNode, node.Id, node.Code, node.IsOccupy, node.OccupyCarId ?? node.OccupyCar?.Id)) {
      return false;
    }
    // Fails without changing anything when another car holds the node.
    if (!CanUseOccupy(car, node.IsOccupy, node.OccupyCarId, node.OccupyCar)) {
      return false;
    }
    // A node that is already free still returns success, and its CarLeaveTime is left untouched.
    if (node.IsOccupy) {
      node.IsOccupy = false;
      node.OccupyCarId = null;
      node.OccupyCar = null;
      node.CarLeaveTime = Clock.Now;
    }
    result = node;
    return true;
  }

  /// <summary>调用方已持有 CoreService 写锁。</summary>
  internal bool TryEnterControlEdgeNoLock(Car car, Edge edge, out Edge? result) {
    result = null;
    if (!Allows(car, edge, OccupyOperation.EnterEdge, edge.Id, edge.Code, edge.IsOccupy, edge.OccupyCarId ?? edge.OccupyCar?.Id)) {
      return false;
    }
    // 进入路线时穿过的区域只按容量事实占位，不追加路线或区域语义判断。
    foreach (var zone in edge.Zones) {
      // Zones the car has already passed are skipped. The first zone that refuses stops the edge
      // entry, and zones before it are not rolled back.
      if (!CarStateHelper.HasPassedZone(car, edge, zone) && !TryEnterControlZoneNoLock(car, zone, out _)) {
        return false;
      }
    }

    // 已占用路线按订阅者队头结论申请；占用同车视为本次只是补录身份，不再阻塞。
    var alreadyOccupied = edge.Id == car.CurrEdgeId && CarStateHelper.IsOccupiedBy(edge, car);

    // 订阅者按路线语义判断是否通行；路线禁用、锁定、他车占用时直接返回该结论
    var currNode = edge.StartNode;
    // The first non-null reason wins. A missing start or end node produces a fixed reason instead
    // of a null check.
    var block = CarStateHelper.GetMotionBlock(car)
      ?? (alreadyOccupied ? null : currNode is not null ? CarStateHelper.GetEntryBlock(car, currNode) : "路线起点无效")
      ?? (edge.EndNode is { } endNode ? CarStateHelper.GetEntryBlock(car, endNode) : "路线终点无效");
    // A disabled or locked edge is still passable for the car that already occupies it.
    if (block != null || ((!edge.IsEnable || edge.IsLock) && !CarStateHelper.IsOccupiedBy(edge, car))) {
      car.WaitReason = block ?? (edge.IsLock ? $"等待路线 {edge.Code} 解锁" : $"路线 {edge.Code} 已禁用");
      TryAdmit(car, new('E', edge.Id), false);
      return false;
    }

    // 规范事实归 CarStateHelper：空闲队头连续推进，承载队头停住时把本方向队头等待车放行；订阅者结论之后才参与排队。
    if (edge.IsOccupy && !CarStateHelper.IsOccupiedBy(edge, car)) {
      car.WaitReason = $"等待车辆 {edge.OccupyCar?.Code ?? edge.OccupyCarId ?? "未知"} 释放路线 {edge.Code}";
    }
    if (!CarStateHelper.IsOccupiedBy(edge, car) && !TryAdmit(car, new('E', edge.Id), edge.IsEnable && !edge.IsLock && !edge.IsOccupy)) {
      return false;
    }
    // Also runs for an edge the car already owns, re-recording the owner fields without resetting
    // CarEnterTime.
    EnsureEdgeOccupy(edge, car, Clock.Now);
    result = edge;
    return true;
  }

  /// <summary>调用方已持有 CoreService 写锁。</summary>
  internal bool TryLeaveControlEdgeNoLock(Car car, Edge edge, out Edge? result) {
    result = null;
    if (!Allows(car, edge, OccupyOperation.LeaveEdge, edge.Id, edge.Code, edge.IsOccupy, edge.OccupyCarId ?? edge.OccupyCar?.Id)) {
      return false;
    }
    // Leaving an edge held by another car fails without changes.
    if (!CanUseOccupy(car, edge.IsOccupy, edge.OccupyCarId, edge.OccupyCar)) {
      return false;
    }
    if (edge.IsOccupy) {
      edge.IsOccupy = false;
      edge.OccupyCarId = null;
      edge.OccupyCar = null;
      edge.CarLeaveTime = Clock.Now;
    }
    result = edge;
    return true;
  }

  /// <summary>
  /// True when the resource is free, or when it is held by this same car.
  /// </summary>
  private static bool CanUseOccupy(Car car, bool isOccupy, string? occupyCarId, Car? occupyCar) =>
    !isOccupy || CarStateHelper.IsSameCar(car, occupyCarId, occupyCar);

  /// <summary>
  /// Returns true only when no handlers are registered, or when a matching cached decision
  /// completed with Allowed. Every other path returns false, and may start a background handler
  /// call for a later retry.
  /// </summary>
  private bool Allows(Car car, object resource, OccupyOperation operation, string id, string code,
    bool occupied = false, string? owner = null) {
    var core = OccupyService.CoreService;

    // --- 只读检查：持锁时确认归属与资源实例；离开请求始终进入订阅者判断 ---
    if ((operation is OccupyOperation.LeaveNode or OccupyOperation.LeaveEdge
      ? core.DataService.IsCurrentCarNoLock(car)
      : CanWait(car))
      && resource switch {
        Node node => core.DataService.NodeById.TryGetValue(id, out var n) && ReferenceEquals(n, node),
        Edge edge => core.DataService.EdgeById.TryGetValue(id, out var e) && ReferenceEquals(e, edge),
        Zone zone => core.DataService.ZoneById.TryGetValue(id, out var z) && ReferenceEquals(z, zone),
        _ => true
      }) {
      // --- 请求显式构造为原值类型 Copy，不携带运行时对象实例 ---
      var handler = core.OccupyDecisionHandlers;
      // Without handlers the cache is stale, so it is dropped and the operation is allowed.
      if (handler is null) {
        InvalidateDecisionsNoLock();
        return true;
      }
      // OccupyRequest is compared by value below, so any change in a copied field, such as
      // RouteVersion or the task state, misses the cache.
      var request = new OccupyRequest(operation, car.Id, car.Code, car.RouteVersion, car.CurrTaskInstance?.Id,
        car.CurrTaskInstance?.State, car.CurrTaskInstanceProcess?.Id, car.CurrTaskInstance.GetPriority(),
        car.CurrNodeId, car.EndNodeId, car.IsEnable, car.IsOnline, car.IsNormal, car.IsLock,
        car.RecoveryState, id, code, occupied, owner);
      var cacheKey = (car.Id, operation, id);
      var epoch = _epochs.GetOrCreateValue(car);
      var now = Stopwatch.GetTimestamp();
      // A cache hit needs the same request, handler delegate, car instance, resource instance and
      // epoch. The entry must also be unexpired, or still running, or a debugger must be attached.
      if (_decisions.TryGetValue(cacheKey, out var cached) && cached.Request == request &&
          ReferenceEquals(cached.Handler, handler) && ReferenceEquals(cached.Car, car) &&
          ReferenceEquals(cached.Resource, resource) &&
          cached.Epoch == epoch &&
          // 调试器中断属于单步期间真实延长，而不是外接决策过期。
          (Debugger.IsAttached || now < cached.ExpiresAt || !cached.Result.IsCompleted)) {
        // A running, faulted or canceled task counts as not allowed.
        var cachedAllowed = cached.Result.IsCompletedSuccessfully && cached.Result.Result.Allowed;
        TrackDecisionWait(car, operation, id, cached, cachedAllowed);
        return cachedAllowed;
      }
      // 同一车辆一次只发起一个 Copy 决策。
      if (!_pendingCars.TryAdd(car.Id, now)) {
        car.WaitReason = "等待占用扩展决策完成";
        return false;
      }
      // Wait(0) never blocks under the lock. On failure the pending marker just added is undone.
      if (!_decisionSlots.Wait(0)) {
        _pendingCars.TryRemove(car.Id, out _);
        car.WaitReason = "等待占用扩展决策容量";
        return false;
      }
      if (now >= _nextDecisionTrim) {
        // 常规插入路径不做全量扫描；到期后只轮转固定预算，压缩过期缓存与容量快照。
        for (var trimCount = Math.Min(256, _decisionKeys.Count); trimCount > 0; trimCount--) {
          var key = _decisionKeys.Dequeue();
          var stale = _decisions[key];
          if (stale.Result.IsCompleted && stale.ExpiresAt <= now) {
            _decisions.Remove(key);
          } else {
            _decisionKeys.Enqueue(key);
          }
        }
        _nextDecisionTrim = now + Stopwatch.Frequency / 100;
      }
      // 缓存只保存已发出的外接请求；容量满时拒绝新键，避免历史资源形成环绕式重复。
      if (_decisions.Count >= 65536 && !_decisions.ContainsKey(cacheKey)) {
        _decisionSlots.Release();
        _pendingCars.TryRemove(car.Id, out _);
        return false;
      }
      // Stops AsyncLocal state of the locked caller from flowing into the task, unless flow is
      // already suppressed. The using restores flow when the method returns.
      using var flowControl = ExecutionContext.IsFlowSuppressed() ? (AsyncFlowControl?)null : ExecutionContext.SuppressFlow();
      var result = Task.Run(() => {
        try {
          var defaultResult = false;
          // The default result is false. Anything other than an explicit false is treated as
          // allowed.
          var allowed = EventInvoker.InvokeDecision<OccupyDecisionHandler, OccupyRequest, bool>(core.Logger, handler, request,
            ref defaultResult, "OccupyDecision",
            static (OccupyDecisionHandler subscriber, OccupyRequest value, ref bool _) => subscriber(value), false, false);
          return (allowed != false, Stopwatch.GetTimestamp());
        } finally {
          _pendingCars.TryRemove(car.Id, out _);
          _decisionSlots.Release();
        }
      });
      var decision = new Decision(request, handler, car, resource, epoch, result, now, now + Stopwatch.Frequency * 5);
      // The key is enqueued only when first added, so _decisionKeys never holds duplicates.
      if (!_decisions.ContainsKey(cacheKey)) {
        _decisionKeys.Enqueue(cacheKey);
      }
      _decisions[cacheKey] = decision;
      // A fresh decision always returns false this round. The car keeps its queue place while the
      // handler runs.
      TrackDecisionWait(car, operation, id, decision, false);
      return false;
    }
    return false;
  }

  /// <summary>
  /// Links the car's waiter to an external decision: it keeps a place while the decision runs and
  /// drops the waiter when the decision rejects.
  /// </summary>
  private void TrackDecisionWait(Car car, OccupyOperation operation, string id, Decision decision, bool allowed) {
    var kind = operation switch {
      OccupyOperation.EnterZone => 'Z',
      OccupyOperation.EnterNode => 'N',
      OccupyOperation.EnterEdge => 'E',
      _ => '\0'
    };
    // Leave operations never queue.
    if (kind == 0) {
      return;
    }
    if (allowed) {
      // Copy 已接受时本轮外接决策为空，后续轮次只由资源账本结论入队。
      if (_waitByCar.TryGetValue(car.Id, out var current) && ReferenceEquals(current.Policy, decision)) {
        if (!IsCurrentWaiter(current)) {
          RemoveWaiter(current);
        } else {
          current.Policy = null;
        }
      }
      return;
    }
    // A decision that completed with a denial or a failure removes the car's waiter, whatever
    // resource it was on, so the car loses its place.
    if (decision.Result.IsCompleted) {
      if (_waitByCar.TryGetValue(car.Id, out var current)) {
        RemoveWaiter(current);
      }
      return;
    }
    // The Policy is attached only if TryAdmit actually left the car waiting on this same resource.
    _ = TryAdmit(car, new(kind, id), false);
    if (_waitByCar.TryGetValue(car.Id, out var waiter) && waiter.Resource == new ResourceKey(kind, id)) {
      waiter.Policy = decision;
    }
  }

  /// <summary>拓扑、优先级或表达式变化后清空外接队头决策；已登记等待器按新策略重新竞争。</summary>
  internal void InvalidateDecisionsNoLock() {
    _decisions.Clear();
    _decisionKeys.Clear();
  }

  /// <summary>车辆退出或离线后让 Copy 中滞后的外接决策即时失效；后台调用最终被丢弃。</summary>
  internal void InvalidateCarNoLock(Car car, bool retireWaiter = true) {
    // The next Allows call creates a new epoch, so decisions still running for the old one never
    // match the cache again.
    _epochs.Remove(car);
    if (retireWaiter && _waitByCar.TryGetValue(car.Id, out var waiter)) {
      RemoveWaiter(waiter);
    }
  }

  /// <summary>已持有 CoreService 写锁：清空占用等待队列与决策缓存，供恢复重排任务使用。</summary>
  internal void ClearWaitersNoLock() {
    _waiters.Clear();
    _waitByCar.Clear();
    _waitOrder = 0;
    _epochs.Clear();
    InvalidateDecisionsNoLock();
  }

  /// <summary>进入尝试结束后更新车辆等待器的授予状态。</summary>
  internal bool CompleteEnterNoLock(Car car, bool entered) {
    // A failed attempt, or a success without a grant, keeps the waiter but resets Granted for the
    // next round.
    if (_waitByCar.TryGetValue(car.Id, out var waiter)) {
      if (entered && waiter.Granted) {
        RemoveWaiter(waiter);
      } else {
        waiter.Granted = false;
      }
    }
    return entered;
  }

  internal void TrimWaitersNoLock() {
    // Removes every waiter whose snapshot no longer matches its car or whose decision is no longer
    // current.
    foreach (var waiter in _waitByCar.Values) {
      if (!IsCurrentWaiter(waiter)) {
        RemoveWaiter(waiter);
      }
    }
  }

  /// <summary>订阅者看到的请求快照必须与实际可等待状态一致。</summary>
  private bool CanWait(Car car) => car.CanRunRuntimeFlow() &&
    !car.IsLock &&
    car.CurrTaskInstance is null or { State: "Distributed" or "Running" or "Resumed" or "Completing" } &&
    OccupyService.CoreService.DataService.IsCurrentCarNoLock(car);

  /// <summary>
  /// Route lists are compared by reference, so replacing CarNodes or CarEdges invalidates the
  /// waiter even if the contents are equal.
  /// </summary>
  private bool IsCurrentWaiter(Waiter waiter) =>
    // 订阅者看到的请求快照必须仍等于车辆当前流程与路线状态；否则队头永远无法真正进入。
    CanWait(waiter.Car) && // 拓扑/表达式变化会换集合引用；它们只能由恢复重排清空并重新竞争。
    ReferenceEquals(waiter.Nodes, waiter.Car.CarNodes) &&
    ReferenceEquals(waiter.Edges, waiter.Car.CarEdges) &&
    waiter.RouteVersion == waiter.Car.RouteVersion &&
    waiter.CurrNodeId == waiter.Car.CurrNodeId &&
    waiter.EndNodeId == waiter.Car.EndNodeId &&
    waiter.TaskId == waiter.Car.CurrTaskInstance?.Id &&
    waiter.ProcessId == waiter.Car.CurrTaskInstanceProcess?.Id &&
    (waiter.Policy is null || IsCurrentWaitDecision(waiter.Policy));

  /// <summary>
  /// The decision must come from the current handler delegate. A pending call stays current for 250
  /// ms, and a finished one must be allowed and have completed within 250 ms of its start; a slower
  /// handler makes the waiter stale.
  /// </summary>
  private bool IsCurrentWaitDecision(Decision decision) =>
    ReferenceEquals(decision.Handler, OccupyService.CoreService.OccupyDecisionHandlers) &&
    (!decision.Result.IsCompleted
      ? Debugger.IsAttached || Stopwatch.GetElapsedTime(decision.StartedAt).TotalMilliseconds <= 250
      : decision.Result.IsCompletedSuccessfully && decision.Result.Result.Allowed &&
        (Debugger.IsAttached || Stopwatch.GetElapsedTime(decision.StartedAt, decision.Result.Result.CompletedAt) <= TimeSpan.FromMilliseconds(250)));

  /// <summary>
  /// Returns true only when the resource is available and no valid waiter outranks this car.
  /// Otherwise the car is registered as waiting on the resource.
  /// </summary>
  private bool TryAdmit(Car car, ResourceKey resource, bool available) {
    _waitByCar.TryGetValue(car.Id, out var waiter);
    if (waiter is not null && !IsCurrentWaiter(waiter)) {
      RemoveWaiter(waiter);
      waiter = null;
    }
    // The queue is consulted only when the resource itself is free; an unavailable resource skips
    // straight to registration.
    if (available && _waiters.TryGetValue(resource, out var resourceWaiters)) {
      var now = Stopwatch.GetTimestamp();
      var step = OccupyService.CoreService.RuntimeConfig.ResourceWaitPriorityStepMilliseconds;
      // 设计优先级在步进内固定；达到下一步时读取最新值。退出等待后回到车辆基础优先级。
      double Priority(Car candidate, long startedAt) =>
        candidate.CurrTaskInstance.GetPriority() + (step == 0 ? 0 :
          Math.Floor(Stopwatch.GetElapsedTime(startedAt, now).TotalMilliseconds / step));
      // A car with no waiter counts as just started, with order long.MaxValue. For example, with a
      // 1000 ms step, a queued car of priority 5 that has waited 2500 ms scores 7 and outranks a
      // new car of priority 6.
      var currentPriority = Priority(car, waiter?.StartedAt ?? now);
      var currentOrder = waiter?.Order ?? long.MaxValue;
      foreach (var queued in resourceWaiters.Values) {
        if (!IsCurrentWaiter(queued)) {
          RemoveWaiter(queued);
          continue;
        }
        var queuedPriority = Priority(queued.Car, queued.StartedAt);
        // The car's own entry is ignored. Equal priority falls back to the earlier arrival.
        if (queued.Car.Id != car.Id && (queuedPriority > currentPriority || (queuedPriority == currentPriority && queued.Order < currentOrder))) {
          var kind = resource.Kind switch { 'E' => "路线", 'N' => "站点", _ => "区域" };
          // The indexer lookups expect the resource id to still be registered.
          var name = resource.Kind switch {
            'E' => OccupyService.CoreService.DataService.EdgeById[resource.Id].Code,
            'N' => OccupyService.CoreService.DataService.NodeById[resource.Id].Code,
            _ => OccupyService.CoreService.DataService.ZoneById[resource.Id].Code
          };
          car.WaitReason = $"等待{kind} {name} 排队（前序车辆 {queued.Car.Code}）";
          available = false;
          break;
        }
      }
    }
    if (available) {
      // Granted is set only when the waiter is on this exact resource.
      if (waiter?.Resource == resource) {
        waiter.Granted = true;
      }
      return true;
    }
    // A car already waiting on this resource keeps its entry. Moving to another resource carries
    // over Order and StartedAt, because waiter is only nulled when it was stale.
    if (CanWait(car) && (waiter?.Resource != resource)) {
      if (waiter is not null) {
        RemoveWaiter(waiter);
      }
      // 订阅者只看到 Copied RouteVersion：该值增长会丢弃原快照，随后必须以更新路线重新通过全量推进判断。
      waiter = new(car, resource, waiter?.Order ?? ++_waitOrder, waiter?.StartedAt ?? Stopwatch.GetTimestamp(),
        car.CarNodes, car.CarEdges, car.RouteVersion, car.CurrNodeId, car.EndNodeId, car.CurrTaskInstance?.Id, car.CurrTaskInstanceProcess?.Id);
      if (!_waiters.TryGetValue(resource, out var queue)) {
        _waiters[resource] = queue = new(StringComparer.Ordinal);
      }
      queue.Add(car.Id, waiter);
      _waitByCar[car.Id] = waiter;
    }
    return false;
  }

  /// <summary>
  /// Removes the car from both indexes and drops an emptied resource queue.
  /// </summary>
  private void RemoveWaiter(Waiter waiter) {
    _waitByCar.Remove(waiter.Car.Id);
    if (_waiters.TryGetValue(waiter.Resource, out var queue)) {
      queue.Remove(waiter.Car.Id);
      if (queue.Count == 0) {
        _waiters.Remove(waiter.Resource);
      }
    }
  }

  /// <summary>
  /// The enter time is preserved when the same occupancy is recorded again.
  /// </summary>
  private static void EnsureNodeOccupy(Node node, Car car, DateTime now) {
    if (!node.IsOccupy) {
      node.IsOccupy = true;
      node.CarEnterTime = now;
      node.CarLeaveTime = null;
    }
    node.OccupyCarId = car.Id;
    node.OccupyCar = car;
  }

  private static void EnsureEdgeOccupy(Edge edge, Car car, DateTime now) {
    if (!edge.IsOccupy) {
      edge.IsOccupy = true;
      edge.CarEnterTime = now;
      edge.CarLeaveTime = null;
    }
    edge.OccupyCarId = car.Id;
    edge.OccupyCar = car;
  }

  /// <summary>
  /// MaxCar &lt;= 0 means unlimited. Example with MaxCar 2: two other cars give count 2, not
  /// reserved, so the car is refused. The car holding one node plus one other car gives count 2 and
  /// reserved, so it is admitted because 2 &gt; 2 is false.
  /// </summary>
  private static bool CanEnterZone(Car car, Zone zone, out bool admitted) {
    admitted = CarStateHelper.IsInside(car, zone);
    if (admitted || zone.MaxCar <= 0) {
      return true;
    }
    var count = GetZoneOccupancy(zone, car, out var reserved);
    admitted = reserved && !(count > zone.MaxCar);
    return admitted || count < zone.MaxCar;
  }

  /// <summary>
  /// 按区域内实际占位的车辆数量统计，同一辆车申请同一区域仅占一个容量。
  /// 落日遗留 Zone.CurrCarCount、车辆离线推拽等不可信字段绝不参与容量判断。
  /// Zone 只是运行时图：这里读取的全部字段都归现场来源所有。
  /// <paramref name="reserved"/> 为 true 表示当前车辆自身占用了该区域资源。
  /// </summary>
  internal static int GetZoneOccupancy(Zone zone, Car? car, out bool reserved) {
    // Counts distinct owner ids across occupied nodes and edges, and each occupied resource with
    // no id counts separately. For example, nodes owned by A, A and B plus an ownerless edge give
    // 1 + 0 + 1 + 1 = 3. The set is allocated only once a second distinct id appears.
    string? firstCarId = null;
    HashSet<string>? zoneCarIdSet = null;
    var occupyCarCount = 0;
    var ownsResource = false;
    void Append(string? id, Car? owner) {
      var currentId = !string.IsNullOrWhiteSpace(id) ? id : owner?.Id;
      if (string.IsNullOrWhiteSpace(currentId)) {
        occupyCarCount++;
        return;
      }
      if (car is not null && CarStateHelper.IsSameCar(car, currentId, owner)) {
        ownsResource = true;
      }
      if (firstCarId is null) {
        firstCarId = currentId;
        occupyCarCount++;
        return;
      }
      if (currentId != firstCarId && (zoneCarIdSet ??= [firstCarId]).Add(currentId)) {
        occupyCarCount++;
      }
    }
    foreach (var node in zone.Nodes) {
      if (node is { IsOccupy: true }) {
        Append(node.OccupyCarId, node.OccupyCar);
      }
    }
    foreach (var edge in zone.Edges) {
      if (edge.IsOccupy) {
        Append(edge.OccupyCarId, edge.OccupyCar);
      }
    }
    reserved = ownsResource;
    return occupyCarCount;
  }
}
