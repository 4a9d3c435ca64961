/*
 * Registers BootService once under its own type and exposes that same instance through
 * IBootService and ICoreService, so all three resolve to one object within the chosen lifetime.
 * Because TryAdd is used, any earlier registration of one of these service types is left in place.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using WELBEZO.Boot.Services;
using WELBEZO.Core.Services;

namespace WELBEZO.Boot.Extensions;

/// <summary>
/// 服务扩展
/// </summary>
public static class ServiceExtension
{
    /// <summary>
    /// 添加服务
    /// </summary>
    /// <param name="services"></param>
    /// <param name="lifetime">服务生命周期</param>
    /// <returns></returns>
    public static IServiceCollection AddService(this IServiceCollection services, ServiceLifetime lifetime = ServiceLifetime.Singleton)
    {
        services.TryAdd(new ServiceDescriptor(typeof(BootService), typeof(BootService), lifetime));
        services.TryAdd(new ServiceDescriptor(typeof(IBootService), provider => provider.GetRequiredService<BootService>(), lifetime));
        services.TryAdd(new ServiceDescriptor(typeof(ICoreService), provider => provider.GetRequiredService<BootService>(), lifetime));
        return services;
    }
}
