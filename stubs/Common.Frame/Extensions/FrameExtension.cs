// 替身: 代替制造商的 Common.Frame 框架中的注册与启动扩展 / stand-in for the maker's Common.Frame framework: AddFrame / UseFrame
using System.Reflection;
using System.Runtime.CompilerServices;
using AutoMapper;
using Common.EntityFramework.Services;
using Common.EntityFramework.Services.Interfaces;
using Common.Frame.Contexts;
using Common.Frame.Options;
using Common.Frame.Services.Trace;
using Common.Frame.Services.Trace.Interfaces;
using Common.Frame.Validators;
using Common.Service.Interceptors;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Mapper = Common.Mapping.Mapper;

namespace Common.Frame.Extensions;

/// <summary>
/// 框架注册与启动 / registers and starts the frame
/// </summary>
public static class FrameExtension
{
    #region Method

    /// <summary>
    /// 注册框架：数据库上下文、仓储、映射器、验证器与日志服务 /
    /// registers the frame: database context, repositories, mapper, validators and the trace services
    /// </summary>
    /// <param name="services">服务集合 / service collection</param>
    /// <param name="configuration">配置 / configuration</param>
    /// <param name="name">应用名，即程序集名前缀和连接字符串名 / app name: assembly name prefix and connection string name</param>
    /// <param name="activationCode">激活码（交给框架，不做校验）/ activation code (handed in, not checked)</param>
    /// <param name="setupAction">选项（调用方只传类型，无可用选项）/ options (callers pass the type only; there is no option to read)</param>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static IServiceCollection AddFrame(this IServiceCollection services, IConfiguration configuration, string name, string activationCode, Func<FrameOption>? setupAction = null)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        var connectionString = configuration.GetConnectionString(name)
            ?? throw new InvalidOperationException($"Connection string 'ConnectionStrings:{name}' is missing.");

        FrameAssembly.Name = name;
        var assemblies = FrameAssembly.Load(Assembly.GetCallingAssembly());

        // 数据库上下文与仓储 / database context and repositories
        services.AddDbContext<FrameContext>(options => options
            .UseNpgsql(connectionString)
            .AddInterceptors(new AuditInterceptor()));
        services.TryAddScoped(typeof(IRepository<,>), typeof(Repository<,>));

        // 映射器 / mapper
        var mapperConfiguration = new MapperConfiguration(config =>
        {
            config.AddMaps(assemblies);
        });
        var mapper = mapperConfiguration.CreateMapper();
        Mapper.Instance = mapper;
        services.TryAddSingleton<AutoMapper.IConfigurationProvider>(mapperConfiguration);
        services.TryAddSingleton(mapper);

        // 验证器：应用的验证器优先，其余 DTO 用空验证器 / validators: the application's ones first, an empty one for every other DTO
        services.AddValidatorsFromAssemblies(assemblies, ServiceLifetime.Scoped, includeInternalTypes: true);
        services.TryAdd(ServiceDescriptor.Scoped(typeof(IValidator<>), typeof(FrameValidator<>)));

        // 日志服务 / trace services
        services.TryAddScoped<IUserActionService, UserActionService>();
        services.TryAddScoped<IDataAuditService, DataAuditService>();

        return services;
    }

    /// <summary>
    /// 启动框架：设置全局映射器并创建数据库结构 / starts the frame: sets the global mapper and creates the database schema
    /// </summary>
    public static IServiceProvider UseFrame(this IServiceProvider provider)
    {
        ArgumentNullException.ThrowIfNull(provider);

        Mapper.Instance = provider.GetRequiredService<IMapper>();

        using var scope = provider.CreateScope();
        scope.ServiceProvider.GetRequiredService<FrameContext>().Database.EnsureCreated();

        return provider;
    }

    #endregion
}
