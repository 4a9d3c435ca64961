using WELBEZO.Core.Extensions;
using WELBEZO.Core.Services.Cars;
using WELBEZO.Core.Services.Data;
using WELBEZO.Core.Utility;
using WELBEZO.Data.Models.Base;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Flow;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Text.Json;
using Car = WELBEZO.Data.Models.Data.Car;

namespace WELBEZO.Core.Services
{
    /// <summary>
    /// WELBEZO Core 服務，負責管理車輛、任務及其相關操作。
    /// </summary>
    public partial class CoreService : ICoreService, IAsyncDisposable
    {
        /// <summary>
        /// 嘗試完成任務實例前的事件通知。
        /// 返回 true 表示允許操作，返回 false 表示拒絕操作，並忽略任何後續 handler 的結果。
        /// </summary>
        /// <param name="car">操作車輛</param>
        /// <param name="result">操作結果</param>
        /// <returns>允許/拒絕，若無 handler 則回傳 null</returns>
        /// <remarks>
        /// 此方法由 CoreService 內部調用，不對外暴露。
        /// </remarks>
        internal bool? OnTryTaskInstanceProcessCompleting(Car car, ref TaskInstanceProcess result)
        {
            // The adapter is static, so it captures nothing and no closure is allocated per call.
            // It only forwards the car and the result by reference. Because result travels by ref
            // through the helper into each handler, a handler can replace the TaskInstanceProcess,
            // and the caller sees the replaced value after this returns. The event field is read
            // once when it is passed. Delegates are immutable, so subscribers added or removed
            // while handlers run take effect only on the next call.
            return InvokeExecutionDecision(
                TryTaskInstanceProcessCompleting, car, ref result,
                nameof(TryTaskInstanceProcessCompleting),
                static (h, a, ref r) => h(a, ref r),
                continueOnAllow: false); // 只關心最終結果
        }

        /// <summary>
        /// 嘗試取消任務實例前的事件通知。
        /// 返回 true 表示允許操作，返回 false 表示拒絕操作，並忽略任何後續 handler 的結果。
        /// </summary>
        /// <param name="car">操作車輛</param>
        /// <param name="result">操作結果</param>
        /// <returns>允許/拒絕，若無 handler 則回傳 null</returns>
        /// <remarks>
        /// 此方法由 CoreService 內部調用，不對外暴露。
        /// </remarks>
        internal bool? OnTryTaskInstanceProcessCanceling(Car car, ref TaskInstanceProcess result)
        {
            // The event field and the nameof argument must name the same event. Otherwise the
            // handlers of one event are invoked while the name passed describes another. The same
            // holds for every wrapper in this file.
            return InvokeExecutionDecision(
                TryTaskInstanceProcessCanceling, car, ref result,
                nameof(TryTaskInstanceProcessCanceling),
                static (h, a, ref r) => h(a, ref r),
                continueOnAllow: false); // 只關心最終結果
        }

        /// <summary>
        /// 嘗試使任務實例故障前的事件通知。
        /// 返回 true 表示允許操作，返回 false 表示拒絕操作，並忽略任何後續 handler 的結果。
        /// </summary>
        /// <param name="car">操作車輛</param>
        /// <param name="result">操作結果</param>
        /// <returns>允許/拒絕，若無 handler 則回傳 null</returns>
        /// <remarks>
        /// 此方法由 CoreService 內部調用，不對外暴露。
        /// </remarks>
        internal bool? OnTryTaskInstanceProcessFaulting(Car car, ref TaskInstanceProcess result)
        {
            return InvokeExecutionDecision(
                TryTaskInstanceProcessFaulting, car, ref result,
                nameof(TryTaskInstanceProcessFaulting),
                static (h, a, ref r) => h(a, ref r),
                continueOnAllow: false); // 只關心最終結果
        }

        /// <summary>
        /// 嘗試停止任務實例前的事件通知。
        /// 返回 true 表示允許操作，返回 false 表示拒絕操作，並忽略任何後續 handler 的結果。
        /// </summary>
        /// <param name="car">操作車輛</param>
        /// <param name="result">操作結果</param>
        /// <returns>允許/拒絕，若無 handler 則回傳 null</returns>
        /// <remarks>
        /// 此方法由 CoreService 內部調用，不對外暴露。
        /// </remarks>
        internal bool? OnTryTaskInstanceProcessStop(Car car, ref TaskInstanceProcess result)
        {
            return InvokeExecutionDecision(
                TryTaskInstanceProcessStop, car, ref result,
                nameof(TryTaskInstanceProcessStop),
                static (h, a, ref r) => h(a, ref r),
                continueOnAllow: false); // 只關心最終結果
        }

        /// <summary>
        /// 任務實例已完成的決策事件通知。
        /// 返回 true 表示允許操作，返回 false 表示拒絕操作，並忽略任何後續 handler 的結果。
        /// </summary>
        /// <param name="car">操作車輛</param>
        /// <param name="result">操作結果</param>
        /// <returns>允許/拒絕，若無 handler 則回傳 null</returns>
        /// <remarks>
        /// 此方法由 CoreService 內部調用，不對外暴露。
        /// </remarks>
        internal bool? OnTryTaskInstanceProcessCompleted(Car car, ref TaskInstanceProcess result)
        {
            // The Completed, Faulted and Canceled variants are named for states already reached.
            // They still return a decision and still hand result by ref, so a handler can both
            // refuse and rewrite the result at this point. The caller's handling of a false here
            // is not decided by this method.
            return InvokeExecutionDecision(
                TryTaskInstanceProcessCompleted, car, ref result,
                nameof(TryTaskInstanceProcessCompleted),
                static (h, a, ref r) => h(a, ref r),
                continueOnAllow: false); // 只關心最終結果
        }

        /// <summary>
        /// 任務實例已故障的決策事件通知。
        /// 返回 true 表示允許操作，返回 false 表示拒絕操作，並忽略任何後續 handler 的結果。
        /// </summary>
        /// <param name="car">操作車輛</param>
        /// <param name="result">操作結果</param>
        /// <returns>允許/拒絕，若無 handler 則回傳 null</returns>
        /// <remarks>
        /// 此方法由 CoreService 內部調用，不對外暴露。
        /// </remarks>
        internal bool? OnTryTaskInstanceProcessFaulted(Car car, ref TaskInstanceProcess result)
        {
            return InvokeExecutionDecision(
                TryTaskInstanceProcessFaulted, car, ref result,
                nameof(TryTaskInstanceProcessFaulted),
                static (h, a, ref r) => h(a, ref r),
                continueOnAllow: false); // 只關心最終結果
        }

        /// <summary>
        /// 任務實例已取消的決策事件通知。
        /// 返回 true 表示允許操作，返回 false 表示拒絕操作，並忽略任何後續 handler 的結果。
        /// </summary>
        /// <param name="car">操作車輛</param>
        /// <param name="result">操作結果</param>
        /// <returns>允許/拒絕，若無 handler 則回傳 null</returns>
        /// <remarks>
        /// 此方法由 CoreService 內部調用，不對外暴露。
        /// </remarks>
        internal bool? OnTryTaskInstanceProcessCanceled(Car car, ref TaskInstanceProcess result)
        {
            return InvokeExecutionDecision(
                TryTaskInstanceProcessCanceled, car, ref result,
                nameof(TryTaskInstanceProcessCanceled),
                static (h, a, ref r) => h(a, ref r),
                continueOnAllow: false); // 只關心最終結果
        }

        /// <summary>
        /// 嘗試執行動作前的事件通知。
        /// 返回 true 表示允許操作，返回 false 表示拒絕操作，並忽略任何後續 handler 的結果。
        /// </summary>
        /// <param name="car">操作車輛</param>
        /// <param name="result">操作結果</param>
        /// <returns>允許/拒絕，若無 handler 則回傳 null</returns>
        /// <remarks>
        /// 此方法由 CoreService 內部調用，不對外暴露。
        /// </remarks>
        internal bool? OnTryTaskInstanceActionExecute(Car car, ref TaskInstanceAction result)
        {
            // This is the only decision in this file that passes continueOnAllow: true; every
            // other Try* notification passes false. The flag decides whether handlers after an
            // allowing one are still consulted, so flipping it changes the outcome whenever more
            // than one handler is subscribed. The same helper serves TaskInstanceAction here and
            // TaskInstanceProcess in the methods above, so it is shared across both result types.
            return InvokeExecutionDecision(
                TryTaskInstanceActionExecute, car, ref result,
                nameof(TryTaskInstanceActionExecute),
                static (h, a, ref r) => h(a, ref r),
                continueOnAllow: true); // default：可疊加政策流程
        }

        /// <summary>
        /// 嘗試派發動作前的事件通知。
        /// 返回 true 表示允許操作，返回 false 表示拒絕操作，並忽略任何後續 handler 的結果。
        /// </summary>
        /// <param name="car">操作車輛</param>
        /// <param name="result">操作結果</param>
        /// <returns>允許/拒絕，若無 handler 則回傳 null</returns>
        /// <remarks>
        /// 此方法由 CoreService 內部調用，不對外暴露。
        /// </remarks>
        internal bool? OnTryTaskInstanceActionDistributed(Car car, ref TaskInstanceAction result)
        {
            // Distributed passes false even though Execute just above passes true. They are
            // separate events with separate subscriber lists, so a policy handler attached to
            // Execute is not consulted here.
            return InvokeExecutionDecision(
                TryTaskInstanceActionDistributed, car, ref result,
                nameof(TryTaskInstanceActionDistributed),
                static (h, a, ref r) => h(a, ref r),
                continueOnAllow: false); // 只關心最終結果
        }

        /// <summary>
        /// 動作執行中的決策事件通知。
        /// 返回 true 表示允許操作，返回 false 表示拒絕操作，並忽略任何後續 handler 的結果。
        /// </summary>
        /// <param name="car">操作車輛</param>
        /// <param name="result">操作結果</param>
        /// <returns>允許/拒絕，若無 handler 則回傳 null</returns>
        /// <remarks>
        /// 此方法由 CoreService 內部調用，不對外暴露。
        /// </remarks>
        internal bool? OnTryTaskInstanceActionRunning(Car car, ref TaskInstanceAction result)
        {
            return InvokeExecutionDecision(
                TryTaskInstanceActionRunning, car, ref result,
                nameof(TryTaskInstanceActionRunning),
                static (h, a, ref r) => h(a, ref r),
                continueOnAllow: false); // 只關心最終結果
        }

        /// <summary>
        /// 嘗試暫停動作前的事件通知。
        /// 返回 true 表示允許操作，返回 false 表示拒絕操作，並忽略任何後續 handler 的結果。
        /// </summary>
        /// <param name="car">操作車輛</param>
        /// <param name="result">操作結果</param>
        /// <returns>允許/拒絕，若無 handler 則回傳 null</returns>
        /// <remarks>
        /// 此方法由 CoreService 內部調用，不對外暴露。
        /// </remarks>
        internal bool? OnTryTaskInstanceActionPausing(Car car, ref TaskInstanceAction result)
        {
            return InvokeExecutionDecision(
                TryTaskInstanceActionPausing, car, ref result,
                nameof(TryTaskInstanceActionPausing),
                static (h, a, ref r) => h(a, ref r),
                continueOnAllow: false); // 只關心最終結果
        }

        /// <summary>
        /// 動作已暫停的決策事件通知。
        /// 返回 true 表示允許操作，返回 false 表示拒絕操作，並忽略任何後續 handler 的結果。
        /// </summary>
        /// <param name="car">操作車輛</param>
        /// <param name="result">操作結果</param>
        /// <returns>允許/拒絕，若無 handler 則回傳 null</returns>
        /// <remarks>
        /// 此方法由 CoreService 內部調用，不對外暴露。
        /// </remarks>
        internal bool? OnTryTaskInstanceActionPaused(Car car, ref TaskInstanceAction result)
        {
            return InvokeExecutionDecision(
                TryTaskInstanceActionPaused, car, ref result,
                nameof(TryTaskInstanceActionPaused),
                static (h, a, ref r) => h(a, ref r),
                continueOnAllow: false); // 只關心最終結果
        }

        /// <summary>
        /// 嘗試恢復動作前的事件通知。
        /// 返回 true 表示允許操作，返回 false 表示拒絕操作，並忽略任何後續 handler 的結果。
        /// </summary>
        /// <param name="car">操作車輛</param>
        /// <param name="result">操作結果</param>
        /// <returns>允許/拒絕，若無 handler 則回傳 null</returns>
        /// <remarks>
        /// 此方法由 CoreService 內部調用，不對外暴露。
        /// </remarks>
        internal bool? OnTryTaskInstanceActionResuming(Car car, ref TaskInstanceAction result)
        {
            return InvokeExecutionDecision(
                TryTaskInstanceActionResuming, car, ref result,
                nameof(TryTaskInstanceActionResuming),
                static (h, a, ref r) => h(a, ref r),
                continueOnAllow: false); // 只關心最終結果
        }

        /// <summary>
        /// 動作已恢復的決策事件通知。
        /// 返回 true 表示允許操作，返回 false 表示拒絕操作，並忽略任何後續 handler 的結果。
        /// </summary>
        /// <param name="car">操作車輛</param>
        /// <param name="result">操作結果</param>
        /// <returns>允許/拒絕，若無 handler 則回傳 null</returns>
        /// <remarks>
        /// 此方法由 CoreService 內部調用，不對外暴露。
        /// </remarks>
        internal bool? OnTryTaskInstanceActionResumed(Car car, ref TaskInstanceAction result)
        {
            return InvokeExecutionDecision(
                TryTaskInstanceActionResumed, car, ref result,
                nameof(TryTaskInstanceActionResumed),
                static (h, a, ref r) => h(a, ref r),
                continueOnAllow: false); // 只關心最終結果
        }

        /// <summary>
        /// 嘗試完成動作前的事件通知。
        /// 返回 true 表示允許操作，返回 false 表示拒絕操作，並忽略任何後續 handler 的結果。
        /// </summary>
        /// <param name="car">操作車輛</param>
        /// <param name="result">操作結果</param>
        /// <returns>允許/拒絕，若無 handler 則回傳 null</returns>
        /// <remarks>
        /// 此方法由 CoreService 內部調用，不對外暴露。
        /// </remarks>
        internal bool? OnTryTaskInstanceActionCompleting(Car car, ref TaskInstanceAction result)
        {
            return InvokeExecutionDecision(
                TryTaskInstanceActionCompleting, car, ref result,
                nameof(TryTaskInstanceActionCompleting),
                static (h, a, ref r) => h(a, ref r),
                continueOnAllow: false); // 只關心最終結果
        }

        /// <summary>
        /// 嘗試取消動作前的事件通知。
        /// 返回 true 表示允許操作，返回 false 表示拒絕操作，並忽略任何後續 handler 的結果。
        /// </summary>
        /// <param name="car">操作車輛</param>
        /// <param name="result">操作結果</param>
        /// <returns>允許/拒絕，若無 handler 則回傳 null</returns>
        /// <remarks>
        /// 此方法由 CoreService 內部調用，不對外暴露。
        /// </remarks>
        internal bool? OnTryTaskInstanceActionCanceling(Car car, ref TaskInstanceAction result)
        {
            return InvokeExecutionDecision(
                TryTaskInstanceActionCanceling, car, ref result,
                nameof(TryTaskInstanceActionCanceling),
                static (h, a, ref r) => h(a, ref r),
                continueOnAllow: false); // 只關心最終結果
        }

        /// <summary>
        /// 嘗試使動作故障前的事件通知。
        /// 返回 true 表示允許操作，返回 false 表示拒絕操作，並忽略任何後續 handler 的結果。
        /// </summary>
        /// <param name="car">操作車輛</param>
        /// <param name="result">操作結果</param>
        /// <returns>允許/拒絕，若無 handler 則回傳 null</returns>
        /// <remarks>
        /// 此方法由 CoreService 內部調用，不對外暴露。
        /// </remarks>
        internal bool? OnTryTaskInstanceActionFaulting(Car car, ref TaskInstanceAction result)
        {
            return InvokeExecutionDecision(
                TryTaskInstanceActionFaulting, car, ref result,
                nameof(TryTaskInstanceActionFaulting),
                static (h, a, ref r) => h(a, ref r),
                continueOnAllow: false); // 只關心最終結果
        }

        /// <summary>
        /// 嘗試停止動作前的事件通知。
        /// 返回 true 表示允許操作，返回 false 表示拒絕操作，並忽略任何後續 handler 的結果。
        /// </summary>
        /// <param name="car">操作車輛</param>
        /// <param name="result">操作結果</param>
        /// <returns>允許/拒絕，若無 handler 則回傳 null</returns>
        /// <remarks>
        /// 此方法由 CoreService 內部調用，不對外暴露。
        /// </remarks>
        internal bool? OnTryTaskInstanceActionStop(Car car, ref TaskInstanceAction result)
        {
            return InvokeExecutionDecision(
                TryTaskInstanceActionStop, car, ref result,
                nameof(TryTaskInstanceActionStop),
                static (h, a, ref r) => h(a, ref r),
                continueOnAllow: false); // 只關心最終結果
        }

        /// <summary>
        /// 動作已完成的決策事件通知。
        /// 返回 true 表示允許操作，返回 false 表示拒絕操作，並忽略任何後續 handler 的結果。
        /// </summary>
        /// <param name="car">操作車輛</param>
        /// <param name="result">操作結果</param>
        /// <returns>允許/拒絕，若無 handler 則回傳 null</returns>
        /// <remarks>
        /// 此方法由 CoreService 內部調用，不對外暴露。
        /// </remarks>
        internal bool? OnTryTaskInstanceActionCompleted(Car car, ref TaskInstanceAction result)
        {
            return InvokeExecutionDecision(
                TryTaskInstanceActionCompleted, car, ref result,
                nameof(TryTaskInstanceActionCompleted),
                static (h, a, ref r) => h(a, ref r),
                continueOnAllow: false); // 只關心最終結果
        }

        /// <summary>
        /// 動作已故障的決策事件通知。
        /// 返回 true 表示允許操作，返回 false 表示拒絕操作，並忽略任何後續 handler 的結果。
        /// </summary>
        /// <param name="car">操作車輛</param>
        /// <param name="result">操作結果</param>
        /// <returns>允許/拒絕，若無 handler 則回傳 null</returns>
        /// <remarks>
        /// 此方法由 CoreService 內部調用，不對外暴露。
        /// </remarks>
        internal bool? OnTryTaskInstanceActionFaulted(Car car, ref TaskInstanceAction result)
        {
            return InvokeExecutionDecision(
                TryTaskInstanceActionFaulted, car, ref result,
                nameof(TryTaskInstanceActionFaulted),
                static (h, a, ref r) => h(a, ref r),
                continueOnAllow: false); // 只關心最終結果
        }

        /// <summary>
        /// 動作已取消的決策事件通知。
        /// 返回 true 表示允許操作，返回 false 表示拒絕操作，並忽略任何後續 handler 的結果。
        /// </summary>
        /// <param name="car">操作車輛</param>
        /// <param name="result">操作結果</param>
        /// <returns>允許/拒絕，若無 handler 則回傳 null</returns>
        /// <remarks>
        /// 此方法由 CoreService 內部調用，不對外暴露。
        /// </remarks>
        internal bool? OnTryTaskInstanceActionCanceled(Car car, ref TaskInstanceAction result)
        {
            return InvokeExecutionDecision(
                TryTaskInstanceActionCanceled, car, ref result,
                nameof(TryTaskInstanceActionCanceled),
                static (h, a, ref r) => h(a, ref r),
                continueOnAllow: false); // 只關心最終結果
        }

        /// <summary>
        /// 小車計時事件通知。
        /// </summary>
        /// <param name="currCar">當前車輛</param>
        /// <param name="prevCar">前一個車輛事件狀態</param>
        /// <remarks>
        /// 此方法由 CoreService 內部調用，不對外暴露。
        /// </remarks>
        internal void OnCarTimerTick(Car currCar, CarEventState prevCar)
        {
            // NotifyCarEvent returns nothing, so these car notifications only inform handlers and
            // never block a change. prevCar is a CarEventState rather than a Car, which lets
            // handlers compare earlier values against the current car. The event field is read
            // once here, so a handler that unsubscribes during the call is still invoked for this
            // tick.
            NotifyCarEvent(CarTimerTick, nameof(CarTimerTick),
                currCar, prevCar,
                static (h, curr, prev) =>
                {
                    // The adapter forwards current then previous, unchanged and in that order.
                    // Swapping them would give handlers reversed before and after values, with no
                    // type error, if both share a type in the handler signature. It is static, so
                    // no closure is allocated on each tick.
                    h(curr, prev);
                });
        }

        /// <summary>
        /// 小車前一個站點改變事件通知。
        /// </summary>
        /// <param name="currCar">當前車輛</param>
        /// <param name="prevCar">前一個車輛事件狀態</param>
        /// <remarks>
        /// 此方法由 CoreService 內部調用，不對外暴露。
        /// </remarks>
        internal void OnCarPrevNodeChanged(Car currCar, CarEventState prevCar)
        {
            // The node, edge and state notifications below share this shape and differ only in the
            // event field and its name. A change to one applies to all of them, and each keeps its
            // own subscriber list.
            NotifyCarEvent(CarPrevNodeChanged, nameof(CarPrevNodeChanged),
                currCar, prevCar,
                static (h, curr, prev) =>
                {
                    h(curr, prev);
                });
        }

        /// <summary>
        /// 小車當前站點改變事件通知。
        /// </summary>
        /// <param name="currCar">當前車輛</param>
        /// <param name="prevCar">前一個車輛事件狀態</param>
        /// <remarks>
        /// 此方法由 CoreService 內部調用，不對外暴露。
        /// </remarks>
        internal void OnCarCurrNodeChanged(Car currCar, CarEventState prevCar)
        {
            NotifyCarEvent(CarCurrNodeChanged, nameof(CarCurrNodeChanged),
                currCar, prevCar,
                static (h, curr, prev) =>
                {
                    h(curr, prev);
                });
        }

        /// <summary>
        /// 小車下一個站點改變事件通知。
        /// </summary>
        /// <param name="currCar">當前車輛</param>
        /// <param name="prevCar">前一個車輛事件狀態</param>
        /// <remarks>
        /// 此方法由 CoreService 內部調用，不對外暴露。
        /// </remarks>
        internal void OnCarNextNodeChanged(Car currCar, CarEventState prevCar)
        {
            NotifyCarEvent(CarNextNodeChanged, nameof(CarNextNodeChanged),
                currCar, prevCar,
                static (h, curr, prev) =>
                {
                    h(curr, prev);
                });
        }

        /// <summary>
        /// 小車起點站點改變事件通知。
        /// </summary>
        /// <param name="currCar">當前車輛</param>
        /// <param name="prevCar">前一個車輛事件狀態</param>
        /// <remarks>
        /// 此方法由 CoreService 內部調用，不對外暴露。
        /// </remarks>
        internal void OnCarStartNodeChanged(Car currCar, CarEventState prevCar)
        {
            NotifyCarEvent(CarStartNodeChanged, nameof(CarStartNodeChanged),
                currCar, prevCar,
                static (h, curr, prev) =>
                {
                    h(curr, prev);
                });
        }

        /// <summary>
        /// 小車終點站點改變事件通知。
        /// </summary>
        /// <param name="currCar">當前車輛</param>
        /// <param name="prevCar">前一個車輛事件狀態</param>
        /// <remarks>
        /// 此方法由 CoreService 內部調用，不對外暴露。
        /// </remarks>
        internal void OnCarEndNodeChanged(Car currCar, CarEventState prevCar)
        {
            NotifyCarEvent(CarEndNodeChanged, nameof(CarEndNodeChanged),
                currCar, prevCar,
                static (h, curr, prev) =>
                {
                    h(curr, prev);
                });
        }

        /// <summary>
        /// 小車前一個路徑改變事件通知。
        /// </summary>
        /// <param name="currCar">當前車輛</param>
        /// <param name="prevCar">前一個車輛事件狀態</param>
        /// <remarks>
        /// 此方法由 CoreService 內部調用，不對外暴露。
        /// </remarks>
        internal void OnCarPrevEdgeChanged(Car currCar, CarEventState prevCar)
        {
            NotifyCarEvent(CarPrevEdgeChanged, nameof(CarPrevEdgeChanged),
                currCar, prevCar,
                static (h, curr, prev) =>
                {
                    h(curr, prev);
                });
        }

        /// <summary>
        /// 小車當前路徑改變事件通知。
        /// </summary>
        /// <param name="currCar">當前車輛</param>
        /// <param name="prevCar">前一個車輛事件狀態</param>
        /// <remarks>
        /// 此方法由 CoreService 內部調用，不對外暴露。
        /// </remarks>
        internal void OnCarCurrEdgeChanged(Car currCar, CarEventState prevCar)
        {
            NotifyCarEvent(CarCurrEdgeChanged, nameof(CarCurrEdgeChanged),
                currCar, prevCar,
                static (h, curr, prev) =>
                {
                    h(curr, prev);
                });
        }

        /// <summary>
        /// 小車下一個路徑改變事件通知。
        /// </summary>
        /// <param name="currCar">當前車輛</param>
        /// <param name="prevCar">前一個車輛事件狀態</param>
        /// <remarks>
        /// 此方法由 CoreService 內部調用，不對外暴露。
        /// </remarks>
        internal void OnCarNextEdgeChanged(Car currCar, CarEventState prevCar)
        {
            NotifyCarEvent(CarNextEdgeChanged, nameof(CarNextEdgeChanged),
                currCar, prevCar,
                static (h, curr, prev) =>
                {
                    h(curr, prev);
                });
        }

        /// <summary>
        /// 小車起點路徑改變事件通知。
        /// </summary>
        /// <param name="currCar">當前車輛</param>
        /// <param name="prevCar">前一個車輛事件狀態</param>
        /// <remarks>
        /// 此方法由 CoreService 內部調用，不對外暴露。
        /// </remarks>
        internal void OnCarStartEdgeChanged(Car currCar, CarEventState prevCar)
        {
            NotifyCarEvent(CarStartEdgeChanged, nameof(CarStartEdgeChanged),
                currCar, prevCar,
                static (h, curr, prev) =>
                {
                    h(curr, prev);
                });
        }

        /// <summary>
        /// 小車終點路徑改變事件通知。
        /// </summary>
        /// <param name="currCar">當前車輛</param>
        /// <param name="prevCar">前一個車輛事件狀態</param>
        /// <remarks>
        /// 此方法由 CoreService 內部調用，不對外暴露。
        /// </remarks>
        internal void OnCarEndEdgeChanged(Car currCar, CarEventState prevCar)
        {
            NotifyCarEvent(CarEndEdgeChanged, nameof(CarEndEdgeChanged),
                currCar, prevCar,
                static (h, curr, prev) =>
                {
                    h(curr, prev);
                });
        }

        /// <summary>
        /// 小車前一個狀態改變事件通知。
        /// </summary>
        /// <param name="currCar">當前車輛</param>
        /// <param name="prevCar">前一個車輛事件狀態</param>
        /// <remarks>
        /// 此方法由 CoreService 內部調用，不對外暴露。
        /// </remarks>
        internal void OnCarPrevStateChanged(Car currCar, CarEventState prevCar)
        {
            NotifyCarEvent(CarPrevStateChanged, nameof(CarPrevStateChanged),
                currCar, prevCar,
                static (h, curr, prev) =>
                {
                    h(curr, prev);
                });
        }

        /// <summary>
        /// 小車當前狀態改變事件通知。
        /// </summary>
        /// <param name="currCar">當前車輛</param>
        /// <param name="prevCar">前一個車輛事件狀態</param>
        /// <remarks>
        /// 此方法由 CoreService 內部調用，不對外暴露。
        /// </remarks>
        internal void OnCarCurrStateChanged(Car currCar, CarEventState prevCar)
        {
            NotifyCarEvent(CarCurrStateChanged, nameof(CarCurrStateChanged),
                currCar, prevCar,
                static (h, curr, prev) =>
                {
                    h(curr, prev);
                });
        }

        /// <summary>
        /// 小車下一個狀態改變事件通知。
        /// </summary>
        /// <param name="currCar">當前車輛</param>
        /// <param name="prevCar">前一個車輛事件狀態</param>
        /// <remarks>
        /// 此方法由 CoreService 內部調用，不對外暴露。
        /// </remarks>
        internal void OnCarNextStateChanged(Car currCar, CarEventState prevCar)
        {
            NotifyCarEvent(CarNextStateChanged, nameof(CarNextStateChanged),
                currCar, prevCar,
                static (h, curr, prev) =>
                {
                    h(curr, prev);
                });
        }

        /// <summary>
        /// 小車電量改變事件通知。
        /// </summary>
        /// <param name="currCar">當前車輛</param>
        /// <param name="prevCar">前一個車輛事件狀態</param>
        /// <remarks>
        /// 此方法由 CoreService 內部調用，不對外暴露。
        /// </remarks>
        internal void OnCarBatteryChanged(Car currCar, CarEventState prevCar)
        {
            NotifyCarEvent(CarBatteryChanged, nameof(CarBatteryChanged),
                currCar, prevCar,
                static (h, curr, prev) =>
                {
                    h(curr, prev);
                });
        }

        /// <summary>
        /// 小車速度改變事件通知。
        /// </summary>
        /// <param name="currCar">當前車輛</param>
        /// <param name="prevCar">前一個車輛事件狀態</param>
        /// <remarks>
        /// 此方法由 CoreService 內部調用，不對外暴露。
        /// </remarks>
        internal void OnCarSpeedChanged(Car currCar, CarEventState prevCar)
        {
            NotifyCarEvent(CarSpeedChanged, nameof(CarSpeedChanged),
                currCar, prevCar,
                static (h, curr, prev) =>
                {
                    h(curr, prev);
                });
        }

        /// <summary>
        /// 小車 X 座標改變事件通知。
        /// </summary>
        /// <param name="currCar">當前車輛</param>
        /// <param name="prevCar">前一個車輛事件狀態</param>
        /// <remarks>
        /// 此方法由 CoreService 內部調用，不對外暴露。
        /// </remarks>
        internal void OnCarXChanged(Car currCar, CarEventState prevCar)
        {
            // X and Y are separate events. A handler that needs both coordinates of one move has
            // to read them from currCar rather than expect them together in one notification.
            NotifyCarEvent(CarXChanged, nameof(CarXChanged),
                currCar, prevCar,
                static (h, curr, prev) =>
                {
                    h(curr, prev);
                });
        }

        /// <summary>
        /// 小車 Y 座標改變事件通知。
        /// </summary>
        /// <param name="currCar">當前車輛</param>
        /// <param name="prevCar">前一個車輛事件狀態</param>
        /// <remarks>
        /// 此方法由 CoreService 內部調用，不對外暴露。
        /// </remarks>
        internal void OnCarYChanged(Car currCar, CarEventState prevCar)
        {
            NotifyCarEvent(CarYChanged, nameof(CarYChanged),
                currCar, prevCar,
                static (h, curr, prev) =>
                {
                    h(curr, prev);
                });
        }

        /// <summary>
        /// 小車 Theta 改變事件通知。
        /// </summary>
        /// <param name="currCar">當前車輛</param>
        /// <param name="prevCar">前一個車輛事件狀態</param>
        /// <remarks>
        /// 此方法由 CoreService 內部調用，不對外暴露。
        /// </remarks>
        internal void OnCarThetaChanged(Car currCar, CarEventState prevCar)
        {
            // Theta has its own event apart from X and Y. A pure rotation can raise this
            // notification without either coordinate event.
            NotifyCarEvent(CarThetaChanged, nameof(CarThetaChanged),
                currCar, prevCar,
                static (h, curr, prev) =>
                {
                    h(curr, prev);
                });
        }

        /// <inheritdoc/>
        public Edge? FindEdgeByKey(string key)
        {
            // The selectors are static and receive the snapshot from FindByKey, so they index
            // whatever snapshot that helper supplies. The ! on EdgeById only silences nullable
            // analysis and adds no runtime check, while EdgeByCode is passed as is. The Edge?
            // return means callers must handle the case where neither map holds the key.
            return FindByKey(
                key,
                static snapshot => snapshot.EdgeById!,
                static snapshot => snapshot.EdgeByCode);
        }
    }
}
