using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using WELBEZO.Boot.Services;
using WELBEZO.Boot.Services.Cars;
using WELBEZO.Boot.Services.Cars.Interfaces;
using WELBEZO.Data.Consts.Data;
using WELBEZO.Data.Extensions;

namespace WELBEZO.Boot;

/// <summary>
/// 程序：组合数据服务、启动服务与默认车辆链路（VDA5050/MQTT），启动 IBootService，Ctrl+C / SIGTERM 时停止。
/// The program: composes the data services, the boot service and the "Default" vehicle link, starts IBootService and
/// stops it on Ctrl+C / SIGTERM. The example and the tests reuse <see cref="Compose(IConfiguration, Action{ILoggingBuilder}?)"/>.
/// </summary>
public static class Program
{
    #region 入口

    public static async Task Main(string[] args)
    {
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { Args = args, ContentRootPath = AppContext.BaseDirectory });
        AddServices(builder.Services, builder.Configuration);

        using var host = builder.Build();
        host.Services.UseData();
        await host.StartAsync();

        var boot = host.Services.GetRequiredService<IBootService>();
        await boot.StartAsync();
        await host.WaitForShutdownAsync();   // Ctrl+C / SIGTERM
        await boot.StopAsync();
    }

    #endregion

    #region 组合

    /// <summary>
    /// 组合程序的服务并执行 UseData，供示例与测试复用 / compose the program's services and run UseData
    /// </summary>
    /// <param name="configuration">配置（ConnectionStrings:WELBEZO, ActivationCode, Logging）</param>
    /// <param name="logging">日志设置，默认无输出 / logging setup, none by default</param>
    public static IServiceProvider Compose(IConfiguration configuration, Action<ILoggingBuilder>? logging = null)
    {
        var services = new ServiceCollection();
        services.AddSingleton(configuration);
        services.AddLogging(builder => logging?.Invoke(builder));
        AddServices(services, configuration);

        var provider = services.BuildServiceProvider();
        provider.UseData();
        return provider;
    }

    /// <summary>
    /// 注册数据服务、启动服务（IBootService 与 ICoreService 同一实例）与 "Default" 车辆链路服务
    /// / register the data services, the boot service and the "Default" link services
    /// </summary>
    public static IServiceCollection AddServices(IServiceCollection services, IConfiguration configuration)
    {
        services.AddData(configuration, configuration["ActivationCode"] ?? string.Empty);
        WELBEZO.Boot.Extensions.ServiceExtension.AddService(services);

        // 每辆车各自一组（瞬态） / one set per car (transient)
        services.AddKeyedTransient<ICarSessionService, CarSessionService>(CarConst.Service.Default);
        services.AddKeyedTransient<ICarRequestService, CarRequestService>(CarConst.Service.Default);
        services.AddKeyedTransient<ICarResponseService, CarResponseService>(CarConst.Service.Default);
        return services;
    }

    #endregion
}
