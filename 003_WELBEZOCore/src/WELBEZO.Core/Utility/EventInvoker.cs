/*
 * Runs each subscriber of a multicast delegate one at a time, so an exception or slow call from
 * one subscriber is caught, counted and logged without stopping the event. Invoke packs its
 * arguments into a state tuple and hands them to InvokeCore. InvokeCore builds a SubscriberKey per
 * subscriber, skips any subscriber whose shared SubscriberErrorState holds an unexpired
 * suppression deadline, and times each call. The InvokeDecision overloads pass the arguments and
 * ref results in a tuple by ref to InvokeDecisionCore, which stops at the first subscriber that
 * returns a decision; the results are then copied back to the caller. Errors and slow calls update
 * the three process-wide CallbackCounter instances and the SubscriberErrors dictionary, which is
 * trimmed at most once a minute and capped at 2048 entries, and GetHealthSnapshot reads the
 * counters.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using Microsoft.Extensions.Logging;

namespace WELBEZO.Core.Utility;

/// <summary>
/// 安全执行事件调用
/// </summary>
public static class EventInvoker
{
    #region 字段

    /// <summary>
    /// Calls lasting at least this many milliseconds count as slow; the value is also reported as
    /// the threshold in the slow-call summary warning.
    /// </summary>
    private const int SlowCallbackWarningMilliseconds = 50;
    /// <summary>
    /// Window length shared by all three CallbackCounter instances: each returns a non-zero summary
    /// at most once per interval, and its snapshot window count resets after it.
    /// </summary>
    private const int SummaryIntervalMilliseconds = 5000;
    /// <summary>
    /// After a subscriber's first three errors, its exception is logged in detail at most once per
    /// this interval.
    /// </summary>
    private const int ErrorCallbackDetailIntervalMilliseconds = 30000;
    private const int InitialDetailedErrorLogCount = 3;
    /// <summary>
    /// Five consecutive errors from one subscriber set a 30-second suppression deadline; only
    /// InvokeCore consults that deadline.
    /// </summary>
    private const int SubscriberErrorSuppressThreshold = 5;
    private const int SubscriberErrorSuppressMilliseconds = 30000;
    /// <summary>
    /// Three slow calls counted in SlowCount set a 5-second deadline; in InvokeCore a fast call
    /// resets SlowCount, so there the slow calls must be consecutive.
    /// </summary>
    private const int SlowCallbackSuppressThreshold = 3;
    private const int SlowCallbackSuppressMilliseconds = 5000;
    /// <summary>
    /// Minimum gap between passes that drop idle entries from SubscriberErrors.
    /// </summary>
    private const int CallbackStateTrimIntervalMilliseconds = 60000;
    /// <summary>
    /// Entries whose last error or slow call is older than five minutes are dropped; every deadline
    /// is set at most 30 seconds after that same timestamp, so a subscriber still under suppression
    /// is never trimmed.
    /// </summary>
    private const int SubscriberErrorIdleTrimMilliseconds = 300000;
    /// <summary>
    /// Cap on SubscriberErrors; at the cap GetSubscriberState evicts one entry before adding a new
    /// one.
    /// </summary>
    private const int MaxTrackedSubscriberErrors = 2048;

    /// <summary>
    /// Stopwatch timestamps count Stopwatch.Frequency ticks per second, not TimeSpan ticks, so each
    /// millisecond limit is converted once; with a frequency of 10,000,000 the 50 ms threshold
    /// becomes 500,000 ticks.
    /// </summary>
    private static readonly long SlowCallbackWarningTicks =
        (long)(SlowCallbackWarningMilliseconds * (Stopwatch.Frequency / 1000.0));
    private static readonly long SummaryIntervalTicks =
        (long)(SummaryIntervalMilliseconds * (Stopwatch.Frequency / 1000.0));
    private static readonly long ErrorCallbackDetailIntervalTicks =
        (long)(ErrorCallbackDetailIntervalMilliseconds * (Stopwatch.Frequency / 1000.0));
    private static readonly long SubscriberErrorSuppressTicks =
        (long)(SubscriberErrorSuppressMilliseconds * (Stopwatch.Frequency / 1000.0));
    private static readonly long SlowCallbackSuppressTicks =
        (long)(SlowCallbackSuppressMilliseconds * (Stopwatch.Frequency / 1000.0));
    private static readonly long CallbackStateTrimIntervalTicks =
        (long)(CallbackStateTrimIntervalMilliseconds * (Stopwatch.Frequency / 1000.0));
    private static readonly long SubscriberErrorIdleTrimTicks =
        (long)(SubscriberErrorIdleTrimMilliseconds * (Stopwatch.Frequency / 1000.0));
    /// <summary>
    /// Per-subscriber error, slow-call and suppression state, read without locking and created
    /// under a lock on the dictionary itself.
    /// </summary>
    private static readonly ConcurrentDictionary<SubscriberKey, SubscriberErrorState> SubscriberErrors = new();
    /// <summary>
    /// Gives each object used as owner, argument or delegate target a numeric id without keeping it
    /// alive; keys compare by reference, so two equal but distinct objects get different ids.
    /// </summary>
    private static readonly ConditionalWeakTable<object, ScopeId> Scopes = new();
    /// <summary>
    /// Incremented before use, so ids start at 1 and 0 is left for a null scope.
    /// </summary>
    private static long _nextScopeId;
    /// <summary>
    /// Starts at 0, so the first TrimCallbackStateIfDue call runs a pass and schedules the next one
    /// a minute later.
    /// </summary>
    private static long _nextCallbackStateTrimTicks;
    /// <summary>
    /// Global counters for errors, slow calls and skipped suppressed calls; they feed the summary
    /// warnings and GetHealthSnapshot and are never trimmed with SubscriberErrors.
    /// </summary>
    private static readonly CallbackCounter Errors = new();
    private static readonly CallbackCounter Slow = new();
    private static readonly CallbackCounter Suppressed = new();

    /// <summary>
    /// 周期性记录器
    /// </summary>
    internal sealed class CallbackCounter
    {
        /// <summary>
        /// One lock guards all five fields, so Record and Snapshot see consistent values across
        /// threads.
        /// </summary>
        private readonly Lock _gate = new();
        /// <summary>
        /// _total never resets; _window counts events since _windowUntil last moved; _summary
        /// counts events since Record last returned non-zero; _nextLog is when it may next do so.
        /// </summary>
        private long _total;
        private long _window;
        private long _summary;
        private long _windowUntil;
        private long _nextLog;

        /// <summary>
        /// Counts one event and returns the events gathered since the last report once the interval
        /// has passed, otherwise 0. Example: events at 0 s, 1 s, 3 s and 6 s return 1, 0, 0, 3,
        /// because the first call finds _nextLog at 0 and the call at 6 s is past the 5 s deadline
        /// the first one set.
        /// </summary>
        internal long Record(long now)
        {
            using Lock.Scope _ = _gate.EnterScope();
            _total++;
            // The window is a fixed interval opened by the first event after the previous window
            // expired, not a sliding one; it is cleared before this event is added.
            if (now >= _windowUntil)
            {
                _window = 0;
                _windowUntil = now + SummaryIntervalTicks;
            }

            _window++;
            _summary++;
            // Callers treat 0 as "stay quiet"; _summary keeps growing until the next report.
            if (now < _nextLog)
            {
                return 0;
            }

            _nextLog = now + SummaryIntervalTicks;
            long summary = _summary;
            _summary = 0;
            return summary;
        }

        /// <summary>
        /// Returns the lifetime total and the current window count, reporting 0 for an expired
        /// window even though _window keeps its old value until the next Record.
        /// </summary>
        internal (long Total, long Window) Snapshot(long now)
        {
            using Lock.Scope _ = _gate.EnterScope();
            return (_total, now < _windowUntil ? _window : 0);
        }
    }

    /// <summary>
    /// 作用域标识
    /// </summary>
    private sealed class ScopeId
    {
        /// <summary>
        /// Assigned once, when the table first creates the entry for an object; Interlocked keeps
        /// ids unique across threads.
        /// </summary>
        internal readonly long Value = Interlocked.Increment(ref _nextScopeId);
    }
    #endregion 字段

    #region 方法

    /// <summary>
    /// Returns 0 for null, otherwise the stable id of that instance for as long as it lives.
    /// </summary>
    private static long GetScopeId(object? scope)
    {
        return scope is null ? 0 : Scopes.GetValue(scope, _ => new ScopeId()).Value;
    }

    /// <summary>
    /// 获取事件体系回调异常、慢调用和临时降级观测快照
    /// </summary>
    public static EventCallbackHealthSnapshot GetHealthSnapshot()
    {
        // All three counters are read with one timestamp so their window counts refer to the same
        // moment, though each is read under its own lock.
        long now = Stopwatch.GetTimestamp();
        var errors = Errors.Snapshot(now);
        var slow = Slow.Snapshot(now);
        var suppressed = Suppressed.Snapshot(now);
        return new EventCallbackHealthSnapshot(
            errors.Total,
            slow.Total,
            errors.Window,
            slow.Window,
            suppressed.Total,
            suppressed.Window);
    }

    /// <summary>
    /// 事件带单个参数并捕获异常
    /// </summary>
    public static void Invoke<THandler, TArg>(
        ILogger logger,
        THandler? handler,
        TArg arg,
        string eventName,
        Action<THandler, TArg> invoker,
        object? owner = null,
        bool allowSuppression = true) where THandler : Delegate
    {
        // A null delegate means no subscribers; nothing is timed or counted. The owner id falls
        // back to the logger instance, and the scope id uses the argument only when TArg is a
        // reference type; a value-type argument has no identity and reuses the owner, and a null
        // reference argument gives scope 0.
        if (handler is null) return;

        // 使用强类型状态调用订阅器，避免委托订阅列表中的每个订阅器都创建闭包。
        InvokeCore(
            logger,
            handler,
            eventName,
            GetScopeId(owner ?? logger),
            GetScopeId(typeof(TArg).IsValueType ? owner ?? logger : arg),
            static (typedHandler, state) => state.invoker(typedHandler, state.arg),
            (invoker, arg),
            allowSuppression);
    }

    /// <summary>
    /// 事件带两个参数并捕获异常
    /// </summary>
    public static void Invoke<THandler, TArg1, TArg2>(
        ILogger logger,
        THandler? handler,
        TArg1 arg1,
        TArg2 arg2,
        string eventName,
        Action<THandler, TArg1, TArg2> invoker,
        object? owner = null) where THandler : Delegate
    {
        // Keyed like the single-argument overload, scoped by arg1 only; arg2 never affects the
        // key, and suppression is always allowed here.
        if (handler is null) return;

        // 使用强类型状态调用订阅器，避免委托订阅列表中的每个订阅器都创建闭包。
        InvokeCore(
            logger,
            handler,
            eventName,
            GetScopeId(owner ?? logger),
            GetScopeId(typeof(TArg1).IsValueType ? owner ?? logger : arg1),
            static (typedHandler, state) => state.invoker(typedHandler, state.arg1, state.arg2),
            (invoker, arg1, arg2));
    }

    /// <summary>
    /// 记录被拒绝的生命周期补丁（调用方按汇总窗口限频）/ warn that lifecycle patches returned by decision handlers were rejected
    /// (the caller rate-limits through <see cref="CallbackCounter.Record"/> and passes the count of the window).
    /// </summary>
    internal static void LogRejectedLifecyclePatch(ILogger logger, string eventName, string? id, long rejectedCount)
    {
        // Returns before formatting when Warning is disabled; the count comes from the caller, and
        // the reported window is the summary interval.
        if (!logger.IsEnabled(LogLevel.Warning)) return;
        logger.LogWarning(
            "生命周期补丁已拒绝：窗口[{Window}ms] 拒绝[{RejectedCount}] 最近事件[{EventName}] 最近实体[{Id}]。",
            SummaryIntervalMilliseconds, rejectedCount, eventName, id);
    }

    #endregion 方法

    #region 可拦截决策事件

    /// <summary>
    /// 带引用结果与一个参数的决策调用签名
    /// </summary>
    public delegate bool? Decision1<THandler, TArg, TRef>(
        THandler handler,
        TArg arg,
        ref TRef result);

    /// <summary>
    /// 带引用结果与两个参数的决策调用签名
    /// </summary>
    public delegate bool? Decision2<THandler, TArg1, TArg2, TRef>(
        THandler handler,
        TArg1 arg1,
        TArg2 arg2,
        ref TRef result);

    /// <summary>
    /// 带引用结果与三个参数的决策调用签名
    /// </summary>
    public delegate bool? Decision3<THandler, TArg1, TArg2, TArg3, TRef>(
        THandler handler,
        TArg1 arg1,
        TArg2 arg2,
        TArg3 arg3,
        ref TRef result);

    /// <summary>
    /// 带引用结果与四个参数的决策调用签名
    /// </summary>
    public delegate bool? Decision4<THandler, TArg1, TArg2, TArg3, TArg4, TRef>(
        THandler handler,
        TArg1 arg1,
        TArg2 arg2,
        TArg3 arg3,
        TArg4 arg4,
        ref TRef result);

    /// <summary>
    /// The state tuple is passed by ref so each subscriber reads and writes the same result fields
    /// in the caller's local, without copying or boxing.
    /// </summary>
    private delegate bool? DecisionInvoker<THandler, TState>(
        THandler handler,
        ref TState state);

    /// <summary>
    /// 带两个引用结果的决策调用签名（用于 HandlingClosingContext.IsCancel / HandlingRestartContext.IsSwitch）
    /// </summary>
    public delegate bool? DecisionRef2<THandler, TArg1, TArg2, TRef1, TRef2>(
        THandler handler,
        TArg1 arg1,
        TArg2 arg2,
        ref TRef1 result1,
        ref TRef2 result2);

    /// <summary>
    /// 带三个引用结果的决策调用签名（用于 HandlingStartContext.Success/Message/Code）
    /// </summary>
    public delegate bool? DecisionRef3<THandler, TArg1, TArg2, TRef1, TRef2, TRef3>(
        THandler handler,
        TArg1 arg1,
        TArg2 arg2,
        ref TRef1 result1,
        ref TRef2 result2,
        ref TRef3 result3);

    /// <summary>
    /// 调用返回 bool? 的事件。返回首个非空值；所有订阅器返回 null 时返回 null；
    /// 异常时返回 false（视为不取消）。
    /// </summary>
    /// <typeparam name="THandler">订阅器委托类型</typeparam>
    /// <typeparam name="TArg">单个事件参数类型</typeparam>
    /// <typeparam name="TRef">订阅器可原地写入的引用结果类型</typeparam>
    /// <param name="logger">日志记录器</param>
    /// <param name="handler">订阅器委托实例，可为空</param>
    /// <param name="arg">事件参数，固定 1 个</param>
    /// <param name="result">由订阅器原地写入的事件结果，在本 override 中没有默认值而只有指定的（建议包装进 record 内）</param>
    /// <param name="eventName">用于日志的事件名称</param>
    /// <param name="invoker">决策调用委托</param>
    /// <param name="propagateException">是否重新抛出异常（用于需要传播异常到上层调用方的场景）</param>
    /// <param name="requireResult">是否强制要求事件处理结果不能为 null，如果为 null 则抛出异常（用于需要严格要求事件处理结果的场景）</param>
    /// <param name="isRequired">结果是否必填（同 requireResult）/ the result must not be left null (same check as requireResult)</param>
    /// <param name="continueAfterResult">得到允许决策后继续调用后续订阅器，拒绝仍立即返回 / keep calling later subscribers after an allowing decision; a refusal still returns at once</param>
    /// <param name="ignoreMissingWriter">订阅器未写入结果（结果为 null）时视为弃权并恢复原结果，不视为异常 / a subscriber that leaves the result null abstains (the previous result is restored) instead of failing</param>
    /// <param name="allowReplacement">是否允许订阅器把传入的实体换成另一个对象，否则撤销替换并视为异常（只针对实体结果）/ whether a subscriber may swap the entity it was given for another object; otherwise the swap is undone and counts as an error (entity results only)</param>
    public static bool? InvokeDecision<THandler, TArg, TRef>(
        ILogger logger,
        THandler? handler,
        TArg arg,
        ref TRef result,
        string eventName,
        Decision1<THandler, TArg, TRef> invoker,
        bool propagateException = false,
        bool requireResult = false,
        bool isRequired = false,
        bool continueAfterResult = false,
        bool ignoreMissingWriter = false,
        bool allowReplacement = false) where THandler : Delegate
    {
        // Without subscribers the result stays untouched and null is returned, as if every
        // subscriber abstained.
        if (handler is null) return null;

        // 使用 ref 状态结构传递一次性结果，避免循环开始前为每个订阅器分配一个结果盒子。
        (Decision1<THandler, TArg, TRef> invoker, TArg arg, TRef result, bool requireResult, bool ignoreMissingWriter, bool allowReplacement) state =
            (invoker, arg, result, requireResult || isRequired, ignoreMissingWriter, allowReplacement);
        // requireResult and isRequired were merged into one flag above; the lambda checks each
        // subscriber's write so a null or swapped result can be rolled back.
        bool? value = InvokeDecisionCore(logger, handler, eventName, ref state,
            static (THandler typedSubscriber, ref (Decision1<THandler, TArg, TRef> invoker, TArg arg, TRef result, bool requireResult, bool ignoreMissingWriter, bool allowReplacement) state) =>
            {
                // The result as the previous subscriber left it; the checks below and the finally
                // block restore it.
                TRef previousResult = state.result;
                try
                {
                    bool? value = state.invoker(typedSubscriber, state.arg, ref state.result);
                    // Null is checked only when one of the two flags is set; for a non-nullable
                    // value-type TRef this test is never true.
                    if (state.result is null && (state.requireResult || state.ignoreMissingWriter))
                    {
                        // Abstaining: returning null lets the loop go on to the next subscriber,
                        // and the finally block puts previousResult back.
                        if (state.ignoreMissingWriter)
                        {
                            return null;
                        }
                        // The exception reaches InvokeDecisionCore's catch, which logs it and
                        // returns false unless propagateException is set; the finally block has
                        // already restored previousResult.
                        throw new InvalidOperationException("执行回调不能返回空对象。");
                    }
                    // A swap is detected only when the incoming result is a
                    // Common.Service.Models.SyncModel instance; other result types may be replaced
                    // freely, and writing null does not count as a swap.
                    if (!state.allowReplacement && previousResult is Common.Service.Models.SyncModel &&
                        state.result is not null && !ReferenceEquals(previousResult, state.result))
                    {
                        // The original reference goes back before throwing, so the caller never
                        // sees the swapped object, even when the error is rethrown.
                        state.result = previousResult;
                        throw new InvalidOperationException("执行回调不能替换结果对象。");
                    }
                    return value;
                }
                finally
                {
                    // Runs on every exit, including exceptions from the subscriber itself, so with
                    // either flag set a null never outlives one subscriber. Example: result A,
                    // subscriber writes null and throws; the result is A again before the error is
                    // logged.
                    if ((state.requireResult || state.ignoreMissingWriter) && state.result is null)
                    {
                        state.result = previousResult;
                    }
                }
            },
            propagateException,
            continueAfterResult);
        // If the exception is rethrown this line is skipped and the caller's variable keeps the
        // value it passed in, even if earlier subscribers wrote to the tuple.
        result = state.result;
        return value;
    }

    /// <summary>
    /// 调用返回 bool? 的事件（两个输入参数 + 一个引用结果）。返回首个非空值；所有订阅器返回 null 时返回 null；
    /// 异常时返回 false（视为不取消）。
    /// </summary>
    /// <typeparam name="THandler">订阅器委托类型</typeparam>
    /// <typeparam name="TArg1">首个事件参数类型</typeparam>
    /// <typeparam name="TArg2">第二个事件参数类型</typeparam>
    /// <typeparam name="TRef">订阅器可原地写入的引用结果类型</typeparam>
    /// <param name="logger">日志记录器</param>
    /// <param name="handler">订阅器委托实例，可为空</param>
    /// <param name="arg1">事件参数之一</param>
    /// <param name="arg2">事件参数之二</param>
    /// <param name="result">由订阅器原地写入的事件结果，在本 override 中没有默认值而只有指定的（建议包装进 record 内）</param>
    /// <param name="eventName">用于日志的事件名称</param>
    /// <param name="invoker">决策调用委托</param>
    public static bool? InvokeDecision<THandler, TArg1, TArg2, TRef>(
        ILogger logger,
        THandler? handler,
        TArg1 arg1,
        TArg2 arg2,
        ref TRef result,
        string eventName,
        Decision2<THandler, TArg1, TArg2, TRef> invoker) where THandler : Delegate
    {
        // Unlike the single-argument overload, there are no null or swap checks, exceptions are
        // never rethrown, and the first allowing decision ends the loop.
        if (handler is null) return null;

        // 使用 ref 状态结构传递一次性结果，避免循环开始前为每个订阅器分配一个结果盒子。
        (Decision2<THandler, TArg1, TArg2, TRef> invoker, TArg1 arg1, TArg2 arg2, TRef result) state =
            (invoker, arg1, arg2, result);
        // The static lambda captures nothing; it unpacks the tuple and forwards the ref field so
        // subscriber writes land in state.result.
        bool? value = InvokeDecisionCore(logger, handler, eventName, ref state,
            static (THandler typedSubscriber, ref (Decision2<THandler, TArg1, TArg2, TRef> invoker, TArg1 arg1, TArg2 arg2, TRef result) state) =>
                state.invoker(typedSubscriber, state.arg1, state.arg2, ref state.result));
        // Results are written back even when a subscriber threw, because InvokeDecisionCore
        // catches it; whatever that subscriber wrote before failing is kept.
        result = state.result;
        return value;
    }

    /// <summary>
    /// 调用返回 bool? 的事件（三个输入参数 + 一个引用结果）。返回首个非空值；所有订阅器返回 null 时返回 null；
    /// 异常时返回 false（视为不取消）。
    /// </summary>
    /// <typeparam name="THandler">订阅器委托类型</typeparam>
    /// <typeparam name="TArg1">首个事件参数类型</typeparam>
    /// <typeparam name="TArg2">第二个事件参数类型</typeparam>
    /// <typeparam name="TArg3">第三个事件参数类型</typeparam>
    /// <typeparam name="TRef">订阅器可原地写入的引用结果类型</typeparam>
    /// <param name="logger">日志记录器</param>
    /// <param name="handler">订阅器委托实例，可为空</param>
    /// <param name="arg1">事件参数之一</param>
    /// <param name="arg2">事件参数之二</param>
    /// <param name="arg3">事件参数之三</param>
    /// <param name="result">由订阅器原地写入的事件结果，在本 override 中没有默认值而只有指定的（建议包装进 record 内）</param>
    /// <param name="eventName">用于日志的事件名称</param>
    /// <param name="invoker">决策调用委托</param>
    public static bool? InvokeDecision<THandler, TArg1, TArg2, TArg3, TRef>(
        ILogger logger,
        THandler? handler,
        TArg1 arg1,
        TArg2 arg2,
        TArg3 arg3,
        ref TRef result,
        string eventName,
        Decision3<THandler, TArg1, TArg2, TArg3, TRef> invoker) where THandler : Delegate
    {
        // Same behaviour as the two-argument overload, with a third input argument.
        if (handler is null) return null;

        // 使用 ref 状态结构传递一次性结果，避免循环开始前为每个订阅器分配一个结果盒子。
        (Decision3<THandler, TArg1, TArg2, TArg3, TRef> invoker, TArg1 arg1, TArg2 arg2, TArg3 arg3, TRef result) state =
            (invoker, arg1, arg2, arg3, result);
        // The tuple is shared by ref across subscribers, so each one sees the result the previous
        // one wrote.
        bool? value = InvokeDecisionCore(logger, handler, eventName, ref state,
            static (THandler typedSubscriber, ref (Decision3<THandler, TArg1, TArg2, TArg3, TRef> invoker, TArg1 arg1, TArg2 arg2, TArg3 arg3, TRef result) state) =>
                state.invoker(typedSubscriber, state.arg1, state.arg2, state.arg3, ref state.result));
        result = state.result;
        return value;
    }

    /// <summary>
    /// 调用返回 bool? 的事件（四个输入参数 + 一个引用结果）。返回首个非空值；所有订阅器返回 null 时返回 null；
    /// 异常时返回 false（视为不取消）。
    /// </summary>
    /// <typeparam name="THandler">订阅器委托类型</typeparam>
    /// <typeparam name="TArg1">首个事件参数类型</typeparam>
    /// <typeparam name="TArg2">第二个事件参数类型</typeparam>
    /// <typeparam name="TArg3">第三个事件参数类型</typeparam>
    /// <typeparam name="TArg4">第四个事件参数类型</typeparam>
    /// <typeparam name="TRef">订阅器可原地写入的引用结果类型</typeparam>
    /// <param name="logger">日志记录器</param>
    /// <param name="handler">订阅器委托实例，可为空</param>
    /// <param name="arg1">事件参数之一</param>
    /// <param name="arg2">事件参数之二</param>
    /// <param name="arg3">事件参数之三</param>
    /// <param name="arg4">事件参数之四</param>
    /// <param name="result">由订阅器原地写入的事件结果，在本 override 中没有默认值而只有指定的（建议包装进 record 内）</param>
    /// <param name="eventName">用于日志的事件名称</param>
    /// <param name="invoker">决策调用委托</param>
    public static bool? InvokeDecision<THandler, TArg1, TArg2, TArg3, TArg4, TRef>(
        ILogger logger,
        THandler? handler,
        TArg1 arg1,
        TArg2 arg2,
        TArg3 arg3,
        TArg4 arg4,
        ref TRef result,
        string eventName,
        Decision4<THandler, TArg1, TArg2, TArg3, TArg4, TRef> invoker) where THandler : Delegate
    {
        // Same behaviour as the two-argument overload, with four input arguments.
        if (handler is null) return null;

        // 使用 ref 状态结构传递一次性结果，避免循环开始前为每个订阅器分配一个结果盒子。
        (Decision4<THandler, TArg1, TArg2, TArg3, TArg4, TRef> invoker, TArg1 arg1, TArg2 arg2, TArg3 arg3, TArg4 arg4, TRef result) state =
            (invoker, arg1, arg2, arg3, arg4, result);
        bool? value = InvokeDecisionCore(logger, handler, eventName, ref state,
            static (THandler typedSubscriber, ref (Decision4<THandler, TArg1, TArg2, TArg3, TArg4, TRef> invoker, TArg1 arg1, TArg2 arg2, TArg3 arg3, TArg4 arg4, TRef result) state) =>
                state.invoker(typedSubscriber, state.arg1, state.arg2, state.arg3, state.arg4, ref state.result));
        // Copied back after the loop, including writes by a subscriber that then threw.
        result = state.result;
        return value;
    }

    /// <summary>
    /// 调用返回 bool? 的事件（两个输入参数 + 两个引用结果）。返回首个非空值；所有订阅器返回 null 时返回 null；
    /// 异常时返回 false（视为不取消）。
    /// </summary>
    /// <typeparam name="THandler">订阅器委托类型</typeparam>
    /// <typeparam name="TArg1">首个事件参数类型</typeparam>
    /// <typeparam name="TArg2">第二个事件参数类型</typeparam>
    /// <typeparam name="TRef1">第一个可写事件结果类型</typeparam>
    /// <typeparam name="TRef2">第二个可写事件结果类型</typeparam>
    /// <param name="logger">日志记录器</param>
    /// <param name="handler">订阅器委托实例，可为空</param>
    /// <param name="arg1">事件参数之一</param>
    /// <param name="arg2">事件参数之二</param>
    /// <param name="result1">由订阅器原地写入的事件结果，在本 override 中没有默认值而只有指定的（建议包装进 record 内）</param>
    /// <param name="result2">由订阅器原地写入的事件结果，在本 override 中没有默认值而只有指定的（建议包装进 record 内）</param>
    /// <param name="eventName">用于日志的事件名称</param>
    /// <param name="invoker">决策调用委托</param>
    public static bool? InvokeDecision<THandler, TArg1, TArg2, TRef1, TRef2>(
        ILogger logger,
        THandler? handler,
        TArg1 arg1,
        TArg2 arg2,
        ref TRef1 result1,
        ref TRef2 result2,
        string eventName,
        DecisionRef2<THandler, TArg1, TArg2, TRef1, TRef2> invoker) where THandler : Delegate
    {
        // Both results live in one tuple, so a subscriber sees the values the previous subscriber
        // wrote to either of them.
        if (handler is null) return null;

        // 使用 ref 状态结构传递一次性结果，避免循环开始前为每个订阅器分配一个结果盒子。
        (DecisionRef2<THandler, TArg1, TArg2, TRef1, TRef2> invoker, TArg1 arg1, TArg2 arg2, TRef1 result1, TRef2 result2) state =
            (invoker, arg1, arg2, result1, result2);
        bool? value = InvokeDecisionCore(logger, handler, eventName, ref state,
            static (THandler typedSubscriber, ref (DecisionRef2<THandler, TArg1, TArg2, TRef1, TRef2> invoker, TArg1 arg1, TArg2 arg2, TRef1 result1, TRef2 result2) state) =>
                state.invoker(typedSubscriber, state.arg1, state.arg2, ref state.result1, ref state.result2));
        // Both values are copied back together, including writes made by a subscriber that then
        // threw.
        result1 = state.result1;
        result2 = state.result2;
        return value;
    }

    /// <summary>
    /// 调用返回 bool? 的事件（两个输入参数 + 三个引用结果）。返回首个非空值；所有订阅器返回 null 时返回 null；
    /// 异常时返回 false（视为不取消）。
    /// </summary>
    /// <typeparam name="THandler">订阅器委托类型</typeparam>
    /// <typeparam name="TArg1">首个事件参数类型</typeparam>
    /// <typeparam name="TArg2">第二个事件参数类型</typeparam>
    /// <typeparam name="TRef1">第一个可写事件结果类型</typeparam>
    /// <typeparam name="TRef2">第二个可写事件结果类型</typeparam>
    /// <typeparam name="TRef3">第三个可写事件结果类型</typeparam>
    /// <param name="logger">日志记录器</param>
    /// <param name="handler">订阅器委托实例，可为空</param>
    /// <param name="arg1">事件参数之一</param>
    /// <param name="arg2">事件参数之二</param>
    /// <param name="result1">由订阅器原地写入的事件结果，在本 override 中没有默认值而只有指定的（建议包装进 record 内）</param>
    /// <param name="result2">由订阅器原地写入的事件结果，在本 override 中没有默认值而只有指定的（建议包装进 record 内）</param>
    /// <param name="result3">由订阅器原地写入的事件结果，在本 override 中没有默认值而只有指定的（建议包装进 record 内）</param>
    /// <param name="eventName">用于日志的事件名称</param>
    /// <param name="invoker">决策调用委托</param>
    public static bool? InvokeDecision<THandler, TArg1, TArg2, TRef1, TRef2, TRef3>(
        ILogger logger,
        THandler? handler,
        TArg1 arg1,
        TArg2 arg2,
        ref TRef1 result1,
        ref TRef2 result2,
        ref TRef3 result3,
        string eventName,
        DecisionRef3<THandler, TArg1, TArg2, TRef1, TRef2, TRef3> invoker) where THandler : Delegate
    {
        // Same pattern with three ref results; each one carries over between subscribers
        // independently.
        if (handler is null) return null;

        // 使用 ref 状态结构传递一次性结果，避免循环开始前为每个订阅器分配一个结果盒子。
        (DecisionRef3<THandler, TArg1, TArg2, TRef1, TRef2, TRef3> invoker, TArg1 arg1, TArg2 arg2, TRef1 result1, TRef2 result2, TRef3 result3) state =
            (invoker, arg1, arg2, result1, result2, result3);
        bool? value = InvokeDecisionCore(logger, handler, eventName, ref state,
            static (THandler typedSubscriber, ref (DecisionRef3<THandler, TArg1, TArg2, TRef1, TRef2, TRef3> invoker, TArg1 arg1, TArg2 arg2, TRef1 result1, TRef2 result2, TRef3 result3) state) =>
                state.invoker(typedSubscriber, state.arg1, state.arg2, ref state.result1, ref state.result2, ref state.result3));
        // All three results are copied back together, with no null or rollback checks.
        result1 = state.result1;
        result2 = state.result2;
        result3 = state.result3;
        return value;
    }

    /// <summary>
    /// Calls subscribers in invocation-list order and returns the first non-null decision. With
    /// continueAfterResult, true is remembered and the loop continues, while false still returns at
    /// once. Example: subscribers return null, true, false; the result is true by default and false
    /// with continueAfterResult. No subscriber is skipped for suppression here.
    /// </summary>
    private static bool? InvokeDecisionCore<THandler, TState>(
        ILogger logger,
        THandler handler,
        string eventName,
        ref TState state,
        DecisionInvoker<THandler, TState> invoker,
        bool propagateException = false,
        bool continueAfterResult = false) where THandler : Delegate
    {
        // Decision calls never pass through ShouldSuppressSubscriber, so the periodic trim is
        // triggered here as well.
        TrimCallbackStateIfDue(Stopwatch.GetTimestamp());
        bool? allowed = null;
        // Walks the invocation list in order; a single-cast delegate yields itself once.
        foreach (THandler subscriber in Delegate.EnumerateInvocationList(handler))
        {
            long startTimestamp = Stopwatch.GetTimestamp();
            try
            {
                bool? v = invoker(subscriber, ref state);
                if (v == true && continueAfterResult)
                    allowed = true;
                else if (v.HasValue)
                    return v;
            }
            catch (Exception ex)
            {
                // Errors are keyed with owner and scope 0, so all decision calls of one event,
                // method and target share one state, separate from InvokeCore keys that carry a
                // non-zero owner or scope.
                LogEventError(
                    logger,
                    ex,
                    new SubscriberKey(0, 0, eventName, subscriber));
                if (propagateException)
                {
                    // Rethrowing with "throw;" keeps the original stack trace; the finally block
                    // below still records the elapsed time.
                    throw;
                }
                // A failing subscriber ends the loop: later subscribers are not called, and false
                // is returned even if an earlier subscriber had already allowed under
                // continueAfterResult.
                return false;
            }
            finally
            {
                // The pre-check avoids building a key for fast calls; since no state is passed, a
                // fast decision call never resets SlowCount. It also runs after a returned
                // decision or an exception.
                if (!Debugger.IsAttached && Stopwatch.GetTimestamp() - startTimestamp >= SlowCallbackWarningTicks)
                {
                    RecordCallbackElapsed(logger, new SubscriberKey(0, 0, eventName, subscriber), startTimestamp);
                }
            }
        }
        // Null when every subscriber abstained; true when at least one allowed under
        // continueAfterResult and none refused.
        return allowed;
    }

    /// <summary>
    /// Calls every subscriber no matter what the others do; an exception is logged and the loop
    /// continues. The key combines owner id, scope id, event name, target id, method and delegate
    /// type, so the same method bound to two instances, or raised for two arguments, is tracked and
    /// suppressed separately.
    /// </summary>
    private static void InvokeCore<THandler, TState>(
        ILogger logger,
        THandler handler,
        string eventName,
        long owner,
        long scope,
        Action<THandler, TState> invoker,
        TState state,
        bool allowSuppression = true) where THandler : Delegate
    {
        foreach (THandler subscriber in Delegate.EnumerateInvocationList(handler))
        {
            var key = new SubscriberKey(owner, scope, eventName, subscriber);
            SubscriberErrorState? suppressedState = null;
            // suppressedState receives the existing entry even when not suppressed, so a success
            // can reset its error streak and a fast call its slow streak; with allowSuppression
            // false it stays null and neither streak is reset here.
            if (allowSuppression && ShouldSuppressSubscriber(logger, key, out suppressedState))
            {
                // A skipped subscriber is neither timed nor counted as an error, only counted in
                // Suppressed.
                continue;
            }

            long startTimestamp = Stopwatch.GetTimestamp();
            try
            {
                invoker(subscriber, state);
                if (suppressedState is not null)
                {
                    // Only a success resets the streak, so error, error, success, error leaves
                    // ConsecutiveErrors at 1, far from the threshold of 5.
                    Interlocked.Exchange(ref suppressedState.ConsecutiveErrors, 0);
                }
            }
            catch (Exception ex)
            {
                // The exception is swallowed and the remaining subscribers still run.
                LogEventError(logger, ex, key);
            }
            finally
            {
                // Runs for failed calls too, so a slow failing call adds to both the error and the
                // slow counts.
                RecordCallbackElapsed(logger, key, startTimestamp, suppressedState);
            }
        }
    }

    /// <summary>
    /// Counts the error globally and per subscriber, logs the exception for a subscriber's first
    /// three errors and then at most every 30 seconds, and emits a global summary warning at most
    /// every 5 seconds.
    /// </summary>
    private static void LogEventError(
        ILogger logger,
        Exception ex,
        SubscriberKey key)
    {
        string eventName = key.EventName;
        long now = Stopwatch.GetTimestamp();
        // 先写入全局完整窗口，再决定是否输出异常详情。订阅器状态现在可以有界回收，
        // 不能再作为事件总数的权威来源。
        long globalErrors = Errors.Record(now);
        // May also set a suppression deadline when this is the fifth consecutive error.
        SubscriberErrorState errorState = RecordSubscriberError(key, now);
        long count = Volatile.Read(ref errorState.Count);
        // The Error-level check comes after ShouldLogDetailedError, so the throttle deadline moves
        // on even when Error logging is disabled.
        if (ShouldLogDetailedError(errorState, count, now) && logger.IsEnabled(LogLevel.Error))
        {
            logger.LogError(
                ex,
                "事件回调执行异常：事件[{EventName}]，订阅器[{Subscriber}]，异常累计[{ErrorCount}]。",
                eventName, key.Method.Name, count);
        }

        // Non-zero only when the global interval has passed; it then carries every error since the
        // last summary, and the event and subscriber named are just the latest ones.
        if (globalErrors > 0 && logger.IsEnabled(LogLevel.Warning))
        {
            logger.LogWarning(
                "事件回调异常汇总：窗口[{Window}ms] 异常[{ErrorCount}] 最近事件[{EventName}] 最近订阅器[{Subscriber}]。",
                SummaryIntervalMilliseconds, globalErrors, eventName, key.Method.Name);
        }
    }

    /// <summary>
    /// Returns true while the subscriber's deadline lies ahead; the existing state, if any, is
    /// handed back so InvokeCore can reset its streaks after the call.
    /// </summary>
    private static bool ShouldSuppressSubscriber(
        ILogger logger,
        SubscriberKey key,
        out SubscriberErrorState? state)
    {
        state = null;
        // With a debugger attached nothing is suppressed and state stays null, so stepping through
        // a subscriber, which makes its calls slow, never gets it skipped.
        if (Debugger.IsAttached)
            return false;

        long now = Stopwatch.GetTimestamp();
        // This is where InvokeCore calls trigger the periodic trim.
        TrimCallbackStateIfDue(now);
        if (!SubscriberErrors.TryGetValue(key, out state))
            return false;

        // 0 means no deadline was set or it has been cleared.
        long until = Volatile.Read(ref state.SuppressedUntilTicks);
        if (until <= now)
        {
            if (until > 0)
            {
                // 只有本线程真正把 deadline 从旧值换成 0 后才重置门限。慢调用门限继续
                // 复用 SlowCount，但降级到期的那一瞬间不能立即再次触发降级。
                if (Interlocked.CompareExchange(ref state.SuppressedUntilTicks, 0, until) == until)
                {
                    Interlocked.Exchange(ref state.SlowCount, 0);
                    Interlocked.Exchange(ref state.ConsecutiveErrors, 0);
                }
            }
            // An expired deadline lets the call through.
            return false;
        }

        // 默认门限为 5 秒，采用周期性完整窗口合并，而不是攒满样本才输出。
        long count = Suppressed.Record(now);
        // The remaining suppression is until minus now; e.g. a deadline set 30 s after the fifth
        // error, checked 12 s later, reports about 18000 ms.
        if (count > 0 && logger.IsEnabled(LogLevel.Warning))
        {
            logger.LogWarning(
                "事件回调订阅器已临时降级：窗口[{Window}ms] 跳过[{SuppressedCount}] 最近事件[{EventName}] 最近订阅器[{Subscriber}] 降级时长[{SuppressMs}ms]。",
                SummaryIntervalMilliseconds, count, key.EventName, key.Method.Name,
                (long)Stopwatch.GetElapsedTime(now, until).TotalMilliseconds);
        }
        return true;
    }

    /// <summary>
    /// Marks the subscriber active, counts the error and, from the fifth consecutive error on,
    /// pushes the deadline 30 seconds past each new error.
    /// </summary>
    private static SubscriberErrorState RecordSubscriberError(SubscriberKey key, long nowTicks)
    {
        TrimCallbackStateIfDue(nowTicks);
        SubscriberErrorState errorState = GetSubscriberState(key);
        Volatile.Write(ref errorState.LastErrorTicks, nowTicks);
        Interlocked.Increment(ref errorState.Count);
        if (Interlocked.Increment(ref errorState.ConsecutiveErrors) >= SubscriberErrorSuppressThreshold)
        {
            SuppressUntil(errorState, nowTicks + SubscriberErrorSuppressTicks);
        }
        return errorState;
    }

    /// <summary>
    /// Example: errors 1 to 3 are logged, and the third sets the next slot 30 s later; the fourth
    /// at +10 s is skipped; the fifth at +31 s wins the compare-exchange, is logged and moves the
    /// slot to +61 s. The compare-exchange lets only one of several threads crossing the deadline
    /// log.
    /// </summary>
    private static bool ShouldLogDetailedError(SubscriberErrorState state, long count, long nowTicks)
    {
        if (count <= InitialDetailedErrorLogCount)
        {
            if (count == InitialDetailedErrorLogCount)
            {
                Volatile.Write(ref state.NextErrorLogTicks, nowTicks + ErrorCallbackDetailIntervalTicks);
            }
            return true;
        }

        long nextLog = Volatile.Read(ref state.NextErrorLogTicks);
        return nowTicks >= nextLog
            && Interlocked.CompareExchange(
                ref state.NextErrorLogTicks,
                nowTicks + ErrorCallbackDetailIntervalTicks,
                nextLog) == nextLog;
    }

    /// <summary>
    /// The compare-exchange on the deadline lets only one thread per interval run the pass; others
    /// return at once.
    /// </summary>
    private static void TrimCallbackStateIfDue(long nowTicks)
    {
        long nextTrim = Volatile.Read(ref _nextCallbackStateTrimTicks);
        if (nowTicks < nextTrim ||
            Interlocked.CompareExchange(
                ref _nextCallbackStateTrimTicks,
                nowTicks + CallbackStateTrimIntervalTicks,
                nextTrim) != nextTrim)
        {
            return;
        }

        TrimSubscriberErrors(nowTicks);
    }

    /// <summary>
    /// Enumerating a ConcurrentDictionary while others add or remove is permitted, and entries
    /// changed mid-pass may or may not be seen. A removed state may still be updated by a caller
    /// holding it but is no longer found, so that subscriber's counts start over in a new entry.
    /// </summary>
    private static void TrimSubscriberErrors(long nowTicks)
    {
        long idleThreshold = nowTicks - SubscriberErrorIdleTrimTicks;
        foreach (KeyValuePair<SubscriberKey, SubscriberErrorState> entry in SubscriberErrors)
        {
            // LastErrorTicks changes only on errors and slow calls, so a subscriber that keeps
            // succeeding quickly is dropped five minutes after its last problem.
            if (Volatile.Read(ref entry.Value.LastErrorTicks) <= idleThreshold)
            {
                SubscriberErrors.TryRemove(entry.Key, out _);
            }
        }
    }

    /// <summary>
    /// Lock-free lookup for the usual case; creation is serialized under a lock on the dictionary
    /// so two threads cannot install different states for one key.
    /// </summary>
    private static SubscriberErrorState GetSubscriberState(SubscriberKey key)
    {
        if (SubscriberErrors.TryGetValue(key, out SubscriberErrorState? state))
        {
            return state;
        }

        lock (SubscriberErrors)
        {
            if (SubscriberErrors.TryGetValue(key, out state))
            {
                return state;
            }

            // At the cap, the first entry the enumeration yields is removed, which need not be the
            // oldest or an idle one; removing one keeps the count at the cap.
            if (SubscriberErrors.Count >= MaxTrackedSubscriberErrors)
            {
                foreach (KeyValuePair<SubscriberKey, SubscriberErrorState> candidate in SubscriberErrors)
                {
                    if (SubscriberErrors.TryRemove(candidate.Key, out _))
                    {
                        break;
                    }
                }
            }
            // The lock and the second lookup mean the key is absent here, so the indexer adds a
            // fresh entry.
            return SubscriberErrors[key] = new SubscriberErrorState();
        }
    }

    /// <summary>
    /// Only moves the deadline later, so a 5-second slow-call deadline never shortens a 30-second
    /// error deadline already set. On a lost race it retries with the value another thread wrote
    /// until the stored deadline is at least until.
    /// </summary>
    private static void SuppressUntil(SubscriberErrorState state, long until)
    {
        long current = Volatile.Read(ref state.SuppressedUntilTicks);
        while (until > current)
        {
            long observed = Interlocked.CompareExchange(ref state.SuppressedUntilTicks, until, current);
            if (observed == current)
            {
                return;
            }
            current = observed;
        }
    }

    /// <summary>
    /// Times a finished call: a fast call resets the slow streak of a known state, while a slow one
    /// counts globally and per subscriber and may set a 5-second deadline.
    /// </summary>
    private static void RecordCallbackElapsed(
        ILogger logger,
        SubscriberKey key,
        long startTimestamp,
        SubscriberErrorState? state = null)
    {
        long now = Stopwatch.GetTimestamp();
        // The timestamp is taken first, but with a debugger attached nothing is recorded, not even
        // a streak reset.
        if (Debugger.IsAttached) return;
        if (now - startTimestamp < SlowCallbackWarningTicks)
        {
            if (state is not null)
            {
                Interlocked.Exchange(ref state.SlowCount, 0);
            }
            return;
        }

        // 诊断慢调用仅用于单次监控快照，不再维持独立的 Top-K 集合或 CAS 热点。
        // 观察异常/慢调用总量只需一次聚合计数，避免事件回调高频执行时与其竞争同一缓存行。
        long slowCount = Slow.Record(now);
        // Creates state on demand, so a slow call alone adds the subscriber to SubscriberErrors.
        state ??= GetSubscriberState(key);
        // Slow calls refresh the idle timestamp used by trimming, just as errors do.
        Volatile.Write(ref state.LastErrorTicks, now);
        if (Interlocked.Increment(ref state.SlowCount) >= SlowCallbackSuppressThreshold)
        {
            SuppressUntil(state, now + SlowCallbackSuppressTicks);
        }

        // Warnings are rate-limited by the global Slow counter; the elapsed time and names
        // describe only this call.
        if (slowCount == 0 || !logger.IsEnabled(LogLevel.Warning)) return;
        logger.Log(LogLevel.Warning,
            "事件回调慢调用汇总：窗口[{Window}ms] 慢调用[{SlowCount}] 最近耗时[{Elapsed}ms] 最近事件[{EventName}] 最近订阅器[{Subscriber}] 阈值[{Threshold}ms]。",
            SummaryIntervalMilliseconds, slowCount, (long)Stopwatch.GetElapsedTime(startTimestamp, now).TotalMilliseconds,
            key.EventName, key.Method.Name, SlowCallbackWarningMilliseconds);
    }
    /// <summary>
    /// 基于时间片的订阅器失败状态
    /// </summary>
    private sealed class SubscriberErrorState
    {
        /// <summary>
        /// Total errors for this entry; it starts over only when the entry is trimmed or evicted.
        /// </summary>
        internal long Count;
        /// <summary>
        /// Errors since the last success or expired deadline; reaching five sets a deadline.
        /// </summary>
        internal long ConsecutiveErrors;
        /// <summary>
        /// Earliest time the next detailed error log is allowed once the first three have been
        /// written.
        /// </summary>
        internal long NextErrorLogTicks;
        /// <summary>
        /// Time of the latest error or slow call; idle trimming compares against it.
        /// </summary>
        internal long LastErrorTicks;
        /// <summary>
        /// Stopwatch timestamp until which InvokeCore skips the subscriber; 0 means none.
        /// </summary>
        internal long SuppressedUntilTicks;
        /// <summary>
        /// Slow calls since the last fast call seen with this state or the last expired deadline;
        /// three set a deadline.
        /// </summary>
        internal long SlowCount;
    }

    /// <summary>
    /// 订阅器标识
    /// </summary>
    private readonly record struct SubscriberKey(
        long Owner,
        long Scope,
        string EventName,
        long Target,
        MethodInfo Method,
        Type HandlerType)
    {
        /// <summary>
        /// The delegate target becomes its scope id (0 for a static method, whose Target is null),
        /// and Method and the delegate's runtime type complete the identity; record struct equality
        /// compares all six members.
        /// </summary>
        internal SubscriberKey(long owner, long scope, string eventName, Delegate subscriber)
            : this(owner, scope, eventName, GetScopeId(subscriber.Target), subscriber.Method, subscriber.GetType())
        {
        }
    }
#endregion
}
