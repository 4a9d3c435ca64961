/*
 * Registers CoreService as the ICoreService implementation, as a singleton unless another lifetime
 * is passed. TryAdd leaves any existing ICoreService registration in place, so repeated calls add
 * nothing.
 */
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using WELBEZO.Core.Services;

namespace WELBEZO.Core.Extensions
{
    /// <summary>
    /// 服务注解
    /// </summary>
    public static class ServiceExtension
    {
        /// <summary>
        /// 注册FASS核心微服务实例
        /// </summary>
        /// <param name="services">微服务集合</param>
        /// <param name="lifetime">服务生命周期</param>
        public static IServiceCollection AddService(this IServiceCollection services, ServiceLifetime lifetime = ServiceLifetime.Singleton)
        {
            // 确保核心调度入口的服务契约始终指向CoreService。
            services.TryAdd(new ServiceDescriptor(typeof(ICoreService), typeof(CoreService), lifetime));


            // Returns the same collection so that registrations can be chained.
            return services;
        }


    }
}
