/*
 * Runs traffic avoidance over car traffics, each linking a from-car with a to-car, and keeps
 * counters for a health snapshot. In a round, the batch hook on CoreService may decide everything
 * at once. Otherwise the round runs under a lock: it keeps traffics whose cars are active and
 * whose windows conflict, settles wait-for cycles of one-way traffics, then takes the rest with
 * mutual ones first and the longest waiting next, and hands each decision to TrafficAvoidService.
 * A car takes part in at most one decision per round. With throttling on, per-car cooldowns,
 * per-pair retry times and per-traffic attempt counts carry over between rounds and hold back
 * later decisions.
 */
using Common.NETCore.Timing;
using WELBEZO.Data.Consts.Data;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Flow;

namespace WELBEZO.Core.Services.Traffics;

/// <summary>
/// 交通避让服务：逐轮读取未完成的交通管制，按车辆选项执行环形、双向与单向避让，并统计预测健康指标。
/// Traffic service: reads the unfinished car traffics round by round, runs cycle, mutual and unilateral avoidance with per-car options, and counts the predict health figures.
/// </summary>
internal sealed class TrafficService
{
    #region 字段 / Fields

    /// <summary>
    /// When set, this replaces the RuntimeConfig values as the base for every options object
    /// CreateOptions builds; each build copies it, so the configure hook never edits this instance.
    /// </summary>
    private readonly TrafficAvoidOptions? _baseOptions;

    /// <summary>一次只执行一轮；节流表只在轮内访问 / one round at a time; the throttle tables are used inside a round only.</summary>
    private readonly Lock _roundGate = new();
    /// <summary>
    /// Car id to the time until which that car may not join a new decision; set for the car that
    /// received an avoid task.
    /// </summary>
    private readonly Dictionary<string, DateTime> _carCooldowns = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by the order-independent pair key from GetPairKey; holds the earliest time a pair may
    /// be tried again after a failed decision.
    /// </summary>
    private readonly Dictionary<string, DateTime> _pairRetries = new(StringComparer.Ordinal);
    /// <summary>
    /// Decision attempts per one-way traffic id, compared against UnilateralAvoidRepeatCount in
    /// CanDecide.
    /// </summary>
    private readonly Dictionary<string, int> _unilateralAttempts = new(StringComparer.Ordinal);

    /// <summary>
    /// Running totals that RecordRound adds to on every round and GetPredictHealthSnapshot reads
    /// with Interlocked.
    /// </summary>
    private long _conflictCount;
    private long _avoidTaskCount;
    private long _skippedConflictCount;
    /// <summary>
    /// Window counters are overwritten by each round, so they hold only the latest round's figures.
    /// </summary>
    private long _windowConflictCount;
    private long _windowAvoidTaskCount;
    private long _windowSkippedConflictCount;
    private long _resourceScanSkippedCount;
    private long _duplicateDecisionSkippedCount;

    #endregion

    #region 构造 / Construction

    /// <summary>
    /// 初始化交通服务 / creates the traffic service.
    /// </summary>
    /// <param name="coreService">核心服务 / core service.</param>
    /// <param name="options">基础选项；为空时每轮取 RuntimeConfig / base options; RuntimeConfig each round when null.</param>
    internal TrafficService(CoreService coreService, TrafficAvoidOptions? options)
    {
        CoreService = coreService;
        _baseOptions = options;
        TrafficAvoidService = new TrafficAvoidService(this);
    }

    internal CoreService CoreService { get; }

    internal TrafficAvoidService TrafficAvoidService { get; }

    #endregion

    #region 单条避让 / One traffic

    /// <summary>
    /// 对一条交通管制执行避让：先问外接决策，未决时双向锁走共同避让，否则走单向避让。
    /// Runs avoidance for one traffic: the external decision first, then mutual avoidance for a two-way lock, else unilateral.
    /// </summary>
    internal bool TryExecuteTrafficAvoid(CarTraffic carTraffic, out TaskInstance? result)
    {
        // This single-traffic entry gets a fresh window context, whereas a round shares one
        // context across all of its traffics.
        return TryExecuteTrafficAvoid(carTraffic, TrafficAvoidService.CreateWindowContext(), out result);
    }

    private bool TryExecuteTrafficAvoid(CarTraffic carTraffic, TrafficAvoidService.TrafficAvoidWindowContext windowContext, out TaskInstance? result)
    {
        result = null;
        // The hook gives a three-state answer: true means it handled the traffic, and success
        // depends on whether it supplied a task; false refuses avoidance; null falls through to
        // the default logic.
        var handled = CoreService.OnTryTrafficAvoidExecute(carTraffic, ref result);
        if (handled == true)
            return result is not null;
        // Reset so that a task set by a hook that did not answer true is never returned.
        result = null;
        if (handled == false)
            return false;

        return carTraffic.IsMutual
            ? TrafficAvoidService.TryExecuteTrafficAvoidMutualDefault(carTraffic, true, windowContext, out result)
            : TrafficAvoidService.TryExecuteTrafficAvoidUnilateralDefault(carTraffic, true, windowContext, out result);
    }

    #endregion

    #region 轮次 / Rounds

    /// <summary>
    /// 对当前全部未完成交通管制执行一轮（带节流）/ one throttled round over all unfinished traffics.
    /// </summary>
    internal int ProcessTrafficAvoids(out List<TaskInstance> result)
    {
        // Copies the unfinished list so the round works on a snapshot; throttling is always on for
        // this entry.
        return ProcessTrafficAvoids([.. CoreService.NotFinishCarTrafficList], out result, true);
    }

    /// <summary>
    /// 执行一轮避让，返回新建的避让任务（未提交）/ runs one avoidance round and returns the new (uncommitted) avoid tasks.
    /// </summary>
    /// <param name="carTraffics">交通管制 / car traffics.</param>
    /// <param name="result">新避让任务 / new avoid tasks.</param>
    /// <param name="throttle">是否应用车辆冷却、组合重试间隔与单向等待 / whether car cooldown, pair retry and unilateral wait apply.</param>
    /// <returns>新避让任务数 / number of new avoid tasks.</returns>
    internal int ProcessTrafficAvoids(List<CarTraffic> carTraffics, out List<TaskInstance> result, bool throttle)
    {
        // The result is an empty list, never null, even on the early returns.
        result = [];
        if (carTraffics is null || carTraffics.Count == 0)
            return 0;

        List<TaskInstance>? hooked = null;
        // False cancels the round and records nothing. True takes the hook's tasks, or an empty
        // list if it gave null, and records every given traffic as a conflict with no skips. Null
        // continues to the built-in round.
        var batchDecision = CoreService.OnTryTrafficAvoidsExecute(carTraffics, ref hooked);
        if (batchDecision == false)
            return 0;
        if (batchDecision == true)
        {
            result = hooked ?? [];
            RecordRound(carTraffics.Count, result.Count, 0, 0, 0);
            return result.Count;
        }

        // The gate keeps rounds one at a time, because the throttle dictionaries are plain
        // Dictionary instances and not thread-safe.
        lock (_roundGate)
        {
            return ProcessRoundNoGate(carTraffics, result, throttle);
        }
    }

    private int ProcessRoundNoGate(List<CarTraffic> carTraffics, List<TaskInstance> result, bool throttle)
    {
        // One instant serves for every throttle check and stamp in the round, so all cooldowns set
        // in a round start from the same time.
        var now = Clock.Now;
        // Shared by the scan and every decision in this round.
        var windowContext = TrafficAvoidService.CreateWindowContext();
        // Built without a car, so the configure hook is not consulted; only MaxTasksPerRound is
        // read from these options.
        var roundOptions = CreateOptions(null);

        // --- 资源扫描：只保留活动且窗口冲突的管制 / scan: keep the active traffics whose windows conflict ---
        var conflicts = CoreService.ReadLock(() =>
        {
            var list = new List<CarTraffic>(carTraffics.Count);
            foreach (var traffic in carTraffics)
            {
                // Runs inside CoreService's read lock; traffics without active cars or without a
                // conflicting window are dropped.
                if (TrafficAvoidGuard.TryGetActiveCars(traffic, out _, out _)
                    && TrafficAvoidService.HasConflictWindow(traffic, windowContext))
                {
                    list.Add(traffic);
                }
            }
            return list;
        });
        // For example, 10 given traffics with 7 kept gives 3 scan skips.
        var scanSkipped = carTraffics.Count - conflicts.Count;
        // Trimming sees only the kept traffics, so a traffic that drops out of the scan loses its
        // attempt count even if it returns later.
        if (throttle)
            TrimThrottles(conflicts, now);

        // --- 每车选项：RuntimeConfig + 外接配置 / per-car options: RuntimeConfig plus the configure hook ---
        var optionsByCar = new Dictionary<string, TrafficAvoidOptions>(StringComparer.Ordinal);
        // Options are cached by car id, so CreateOptions, and with it the configure hook, runs at
        // most once per car per round.
        TrafficAvoidOptions OptionsOf(Car car)
        {
            if (!optionsByCar.TryGetValue(car.Id, out var options))
                optionsByCar[car.Id] = options = CreateOptions(car);
            return options;
        }

        // Holds every car already part of a cycle or a decision this round; any later traffic
        // touching one of them counts as a duplicate.
        var handledCars = new HashSet<string>(StringComparer.Ordinal);
        long skipped = 0;
        long duplicates = 0;

        // --- 环形等待：三车及以上互相等待，由环内一车让行 / wait-for cycles: one car of the cycle gives way ---
        foreach (var cycle in FindWaitCycles(conflicts))
        {
            // The cap counts tasks already in result; with MaxTasksPerRound at 0, nothing is
            // processed.
            if (result.Count >= roundOptions.MaxTasksPerRound)
                break;
            if (cycle.Any(traffic => handledCars.Contains(traffic.FromCarId) || handledCars.Contains(traffic.ToCarId)))
            {
                duplicates++;
                continue;
            }

            // If any edge of the cycle is throttled, the whole cycle is skipped, yet its cars are
            // still marked as handled below, so none of them is tried on its own this round.
            if (throttle && cycle.Any(traffic => IsThrottled(traffic.FromCarId, traffic.ToCarId, GetPairKey(traffic), now)))
            {
                skipped++;
            }
            else if (TrafficAvoidService.TryExecuteTrafficAvoidCycle(cycle, out var avoidCar, out var task) && task is not null)
            {
                result.Add(task);
                if (throttle && avoidCar is not null)
                    _carCooldowns[avoidCar.Id] = now.AddMilliseconds(OptionsOf(avoidCar).CarCooldownMilliseconds);
            }
            else
            {
                skipped++;
            }

            // Cars of every visited cycle are marked, whether the cycle succeeded, failed or was
            // throttled.
            foreach (var traffic in cycle)
            {
                handledCars.Add(traffic.FromCarId);
                handledCars.Add(traffic.ToCarId);
            }
        }

        // --- 双向优先，再按等待先后处理单条管制 / mutual locks first, then by waiting order ---
        foreach (var traffic in conflicts.OrderByDescending(traffic => traffic.IsMutual).ThenBy(traffic => traffic.StartTime ?? traffic.CreateAt))
        {
            // The loop visits mutual traffics first, because descending order puts true before
            // false, then one-way traffics by StartTime (or CreateAt when unset), oldest first;
            // the task cap is checked before each one.
            if (result.Count >= roundOptions.MaxTasksPerRound)
                break;
            var fromCar = traffic.FromCar;
            var toCar = traffic.ToCar;
            if (handledCars.Contains(fromCar.Id) || handledCars.Contains(toCar.Id))
            {
                duplicates++;
                continue;
            }

            var pairKey = GetPairKey(traffic);
            // Traffics that are throttled or not yet due are skipped without marking their cars,
            // so another traffic with the same cars may still be decided this round.
            if (throttle && !CanDecide(traffic, pairKey, fromCar, toCar, OptionsOf(fromCar), OptionsOf(toCar), now))
            {
                skipped++;
                continue;
            }

            // Cars are marked before the decision, so a failed decision still blocks both cars for
            // the rest of the round.
            handledCars.Add(fromCar.Id);
            handledCars.Add(toCar.Id);
            // The count rises before the outcome is known, so failed and successful attempts both
            // count; with a repeat count of 3, counts 0, 1 and 2 pass CanDecide, allowing three
            // attempts.
            if (!traffic.IsMutual && throttle)
                _unilateralAttempts[traffic.Id] = _unilateralAttempts.GetValueOrDefault(traffic.Id) + 1;

            if (TryExecuteTrafficAvoid(traffic, windowContext, out var task) && task is not null)
            {
                result.Add(task);
                if (throttle)
                {
                    // The cooldown goes to the car the task belongs to: toCar when the task's
                    // CarId matches it, otherwise fromCar.
                    var avoidCar = string.Equals(task.CarId, toCar.Id, StringComparison.Ordinal) ? toCar : fromCar;
                    _carCooldowns[avoidCar.Id] = now.AddMilliseconds(OptionsOf(avoidCar).CarCooldownMilliseconds);
                }
            }
            else
            {
                skipped++;
                if (throttle)
                    _pairRetries[pairKey] = now.AddMilliseconds(Math.Max(OptionsOf(fromCar).PairRetryMilliseconds, OptionsOf(toCar).PairRetryMilliseconds));
            }
        }

        // Conflicts here are the traffics that passed the scan, not all that were given; skips and
        // duplicates are reported separately.
        RecordRound(conflicts.Count, result.Count, skipped, scanSkipped, duplicates);
        return result.Count;
    }

    /// <summary>
    /// 节流判断：车辆冷却、组合重试间隔；单向管制还需等满等待时长且未超过重复次数。
    /// Throttle check: car cooldown and pair retry; a one-way traffic must also have waited long enough and not exceeded its repeat count.
    /// </summary>
    private bool CanDecide(CarTraffic traffic, string pairKey, Car fromCar, Car toCar, TrafficAvoidOptions fromOptions, TrafficAvoidOptions toOptions, DateTime now)
    {
        if (IsThrottled(fromCar.Id, toCar.Id, pairKey, now))
        {
            return false;
        }

        // Mutual traffics are not subject to the wait or the repeat limit.
        if (traffic.IsMutual)
            return true;

        // Waiting is measured from StartTime, or CreateAt if it is unset, and both limits come
        // from the from-car's options; for example, a wait of 3000 ms with a traffic that started
        // 2500 ms ago gives false.
        var waited = (now - (traffic.StartTime ?? traffic.CreateAt)).TotalMilliseconds;
        return waited >= fromOptions.UnilateralAvoidWaitMilliseconds
            && _unilateralAttempts.GetValueOrDefault(traffic.Id) < fromOptions.UnilateralAvoidRepeatCount;
    }

    private bool IsThrottled(string fromCarId, string toCarId, string pairKey, DateTime now)
    {
        // Any one of three conditions blocks: either car still cooling down, or the pair's retry
        // time still ahead. Expiry is strict, so an entry equal to now no longer blocks.
        return _carCooldowns.TryGetValue(fromCarId, out var fromUntil) && fromUntil > now
            || _carCooldowns.TryGetValue(toCarId, out var toUntil) && toUntil > now
            || _pairRetries.TryGetValue(pairKey, out var retryAt) && retryAt > now;
    }

    /// <summary>
    /// 清掉已过期的冷却与重试，以及已消失管制的单向计数 / drops expired cooldowns and retries and the counts of vanished traffics.
    /// </summary>
    private void TrimThrottles(List<CarTraffic> activeTraffics, DateTime now)
    {
        // Expired keys are copied to a list before removal, because a Dictionary cannot change
        // while it is enumerated; an entry equal to now counts as expired, matching IsThrottled.
        foreach (var carId in _carCooldowns.Where(item => item.Value <= now).Select(item => item.Key).ToList())
            _carCooldowns.Remove(carId);
        foreach (var pairKey in _pairRetries.Where(item => item.Value <= now).Select(item => item.Key).ToList())
            _pairRetries.Remove(pairKey);

        var activeIds = activeTraffics.Select(traffic => traffic.Id).ToHashSet(StringComparer.Ordinal);
        foreach (var trafficId in _unilateralAttempts.Keys.Where(id => !activeIds.Contains(id)).ToList())
            _unilateralAttempts.Remove(trafficId);
    }

    /// <summary>
    /// 车辆避让选项：RuntimeConfig（或构造时的基础选项）为底，再交外接配置修改。
    /// Car avoid options: RuntimeConfig (or the base options given at construction), then the configure hook.
    /// </summary>
    private TrafficAvoidOptions CreateOptions(Car? car)
    {
        var config = CoreService.RuntimeConfig;
        // With base options, every field is copied into a new instance. Without them, values come
        // from RuntimeConfig, predict is on only when the mode is HybridPredict, and the predict
        // limits not listed keep the TrafficAvoidOptions defaults.
        TrafficAvoidOptions? options = _baseOptions is { } baseOptions
            ? new TrafficAvoidOptions
            {
                EnablePredict = baseOptions.EnablePredict,
                PredictLookaheadMilliseconds = baseOptions.PredictLookaheadMilliseconds,
                PredictMinOverlapMilliseconds = baseOptions.PredictMinOverlapMilliseconds,
                PredictMaxClaims = baseOptions.PredictMaxClaims,
                PredictMaxConflicts = baseOptions.PredictMaxConflicts,
                PredictResourceCompareLimit = baseOptions.PredictResourceCompareLimit,
                UnilateralAvoidWaitMilliseconds = baseOptions.UnilateralAvoidWaitMilliseconds,
                UnilateralAvoidRepeatCount = baseOptions.UnilateralAvoidRepeatCount,
                MaxTasksPerRound = baseOptions.MaxTasksPerRound,
                CarCooldownMilliseconds = baseOptions.CarCooldownMilliseconds,
                PairRetryMilliseconds = baseOptions.PairRetryMilliseconds
            }
            : new TrafficAvoidOptions
            {
                EnablePredict = config.Source.TrafficAvoidMode == TrafficAvoidConst.HybridPredict,
                PredictLookaheadMilliseconds = config.PredictLookaheadMilliseconds,
                PredictMinOverlapMilliseconds = config.PredictMinOverlapMilliseconds,
                UnilateralAvoidWaitMilliseconds = config.UnilateralAvoidWaitMilliseconds,
                UnilateralAvoidRepeatCount = config.UnilateralAvoidRepeatCount,
                MaxTasksPerRound = config.MaxTasksPerRound,
                CarCooldownMilliseconds = config.CarCooldownMilliseconds,
                PairRetryMilliseconds = config.PairRetryMilliseconds
            };

        // The hook is asked only for a specific car when CoreService reports a decision exists; it
        // receives the fresh copy, and its result is used only when it answers true with a
        // non-null object.
        if (car is not null && CoreService.HasTrafficOptionsDecision)
        {
            var configured = options;
            if (CoreService.OnTryConfigureTrafficAvoidOptions(car, ref configured) == true && configured is not null)
                options = configured;
        }

        return options;
    }

    /// <summary>
    /// 在单向等待图中找等待环（车辆 → 其等待的车辆）/ finds wait-for cycles in the one-way traffic graph (car → the car it waits for).
    /// </summary>
    private static List<List<CarTraffic>> FindWaitCycles(List<CarTraffic> traffics)
    {
        // Builds the adjacency from one-way traffics only: each from-car maps to the traffics in
        // which it waits; mutual traffics are left to the pairwise pass.
        var outgoing = new Dictionary<string, List<CarTraffic>>(StringComparer.Ordinal);
        foreach (var traffic in traffics)
        {
            if (traffic.IsMutual)
                continue;
            if (!outgoing.TryGetValue(traffic.FromCarId, out var list))
                outgoing[traffic.FromCarId] = list = [];
            list.Add(traffic);
        }

        var cycles = new List<List<CarTraffic>>();
        var states = new Dictionary<string, int>(StringComparer.Ordinal); // 1 = 在路径上 / on the path, 2 = 已完成 / done
        var path = new List<CarTraffic>();
        // Depth-first search from every from-car not yet visited; each car is expanded once.
        foreach (var carId in outgoing.Keys.ToList())
        {
            if (!states.ContainsKey(carId))
                Visit(carId);
        }

        return cycles;

        void Visit(string carId)
        {
            states[carId] = 1;
            if (outgoing.TryGetValue(carId, out var edges))
            {
                foreach (var traffic in edges)
                {
                    var state = states.GetValueOrDefault(traffic.ToCarId);
                    // Reaching a car still on the current path closes a cycle. For example, with
                    // A→B, B→C, C→A, when C→A is seen the path is [A→B, B→C], start is 0, and the
                    // cycle has all three edges. Edges into finished cars (state 2) are ignored.
                    if (state == 1)
                    {
                        var start = path.FindIndex(item => string.Equals(item.FromCarId, traffic.ToCarId, StringComparison.Ordinal));
                        // Start is negative only when the edge points back to the car being
                        // expanded, a self-wait; that one-edge cycle is dropped by the size check,
                        // while a two-car cycle is kept.
                        var cycle = start < 0 ? [] : path.GetRange(start, path.Count - start);
                        cycle.Add(traffic);
                        if (cycle.Count >= 2)
                            cycles.Add(cycle);
                    }
                    else if (state == 0)
                    {
                        // Pushing before the descent and popping after keeps path equal to the
                        // edges from the root down to the current car.
                        path.Add(traffic);
                        Visit(traffic.ToCarId);
                        path.RemoveAt(path.Count - 1);
                    }
                }
            }

            states[carId] = 2;
        }
    }

    private static string GetPairKey(CarTraffic traffic)
    {
        // Orders the two ids ordinally, so A→B and B→A share one retry entry; cars "B" and "A"
        // both give "A|B".
        return string.CompareOrdinal(traffic.FromCarId, traffic.ToCarId) <= 0
            ? traffic.FromCarId + "|" + traffic.ToCarId
            : traffic.ToCarId + "|" + traffic.FromCarId;
    }

    #endregion

    #region 健康快照 / Health snapshot

    /// <summary>
    /// Called once per round: totals grow, the three window counters are replaced, and scan-skip
    /// and duplicate counts exist only as totals.
    /// </summary>
    private void RecordRound(long conflicts, long avoidTasks, long skipped, long scanSkipped, long duplicates)
    {
        Interlocked.Add(ref _conflictCount, conflicts);
        Interlocked.Add(ref _avoidTaskCount, avoidTasks);
        Interlocked.Add(ref _skippedConflictCount, skipped);
        Interlocked.Add(ref _resourceScanSkippedCount, scanSkipped);
        Interlocked.Add(ref _duplicateDecisionSkippedCount, duplicates);
        Interlocked.Exchange(ref _windowConflictCount, conflicts);
        Interlocked.Exchange(ref _windowAvoidTaskCount, avoidTasks);
        Interlocked.Exchange(ref _windowSkippedConflictCount, skipped);
    }

    /// <summary>
    /// 交通预测健康快照：累计值与最近一轮（窗口）值 / traffic predict health: totals and the values of the latest round (window).
    /// </summary>
    internal TrafficPredictHealthSnapshot GetPredictHealthSnapshot()
    {
        // Each counter is read atomically on its own, so a snapshot taken during RecordRound can
        // mix figures from two rounds.
        return new TrafficPredictHealthSnapshot(
            Interlocked.Read(ref _conflictCount),
            Interlocked.Read(ref _avoidTaskCount),
            Interlocked.Read(ref _skippedConflictCount),
            Interlocked.Read(ref _windowConflictCount),
            Interlocked.Read(ref _windowAvoidTaskCount),
            Interlocked.Read(ref _windowSkippedConflictCount),
            Interlocked.Read(ref _resourceScanSkippedCount),
            Interlocked.Read(ref _duplicateDecisionSkippedCount));
    }

    #endregion
}
