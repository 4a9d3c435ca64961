/*
 * Layered readiness checks on a Car, each built on the one before it. IsOperational needs the car
 * enabled, online and normal. CanRunRuntimeFlow adds a recovery state of Runnable. IsDispatchable
 * further needs the car unlocked and placed on a current node.
 */
using WELBEZO.Data.Models.Data;
using System;

namespace WELBEZO.Core.Extensions
{
    /// <summary>
    /// 小车运行状态扩展
    /// </summary>
    public static class CarRuntimeExtension
    {

        #region 扩展方法

        /// <summary>
        /// 获取小车是否允许进入调度运行的恢复证明状态
        /// </summary>
        /// <param name="car">当前小车</param>
        /// <returns>是否允许调度执行</returns>
        public static bool IsRecoveryRunnable(this Car car)
        {
            // The comparison is ordinal and case-sensitive, so "runnable" or a null RecoveryState
            // gives false.
            return string.Equals(car.RecoveryState, "Runnable", StringComparison.Ordinal);
        }

        /// <summary>
        /// 获取小车是否处于可供调度服务访问的基础运行状态
        /// </summary>
        /// <param name="car">当前操作的小车</param>
        /// <returns>是否处于可被调度服务使用的基础运行状态</returns>
        public static bool IsOperational(this Car car)
        {
            return car.IsEnable && car.IsOnline && car.IsNormal;
        }

        /// <summary>
        /// 获取小车是否允许推进运行时流程
        /// </summary>
        /// <param name="car">当前操作的小车</param>
        /// <returns>是否允许推进运行时流程</returns>
        public static bool CanRunRuntimeFlow(this Car car)
        {
            return IsOperational(car) && IsRecoveryRunnable(car);
        }

        /// <summary>
        /// 获取小车是否可被调度
        /// </summary>
        /// <param name="car">当前操作的小车</param>
        /// <returns>是否可被调度</returns>
        public static bool IsDispatchable(this Car car)
        {
            // A car without a CurrNode is never dispatchable, even when every flag check passes.
            return CanRunRuntimeFlow(car) && !car.IsLock && car.CurrNode is not null;
        }

        #endregion

    }
}
