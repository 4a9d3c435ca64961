/*
 * Registers the data layer's service interfaces and their implementations with the
 * dependency-injection container, and starts the shared frame on the provider built from it.
 * AddData first hands the configuration, the fixed "WELBEZO" name, the activation code and the
 * optional setup action to AddFrame. It then maps each interface to its implementation with a
 * scoped lifetime, so every scope gets its own instances. UseData takes the built provider, so it
 * can only run after the container is built, and it passes that provider to UseFrame.
 */
using Common.Frame.Extensions;
using Common.Frame.Options;
using WELBEZO.Data.Services.Base;
using WELBEZO.Data.Services.Base.Interfaces;
using WELBEZO.Data.Services.Connection;
using WELBEZO.Data.Services.Connection.Interfaces;
using WELBEZO.Data.Services.Data;
using WELBEZO.Data.Services.Data.Interfaces;
using WELBEZO.Data.Services.Factsheet;
using WELBEZO.Data.Services.Factsheet.Interfaces;
using WELBEZO.Data.Services.Flow;
using WELBEZO.Data.Services.Flow.Interfaces;
using WELBEZO.Data.Services.Instant;
using WELBEZO.Data.Services.Instant.Interfaces;
using WELBEZO.Data.Services.Record;
using WELBEZO.Data.Services.Record.Interfaces;
using WELBEZO.Data.Services.Setting;
using WELBEZO.Data.Services.Setting.Interfaces;
using WELBEZO.Data.Services.State;
using WELBEZO.Data.Services.State.Interfaces;
using WELBEZO.Data.Services.Runtime;
using WELBEZO.Data.Services.Runtime.Interfaces;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace WELBEZO.Data.Extensions;

/// <summary>
/// ServiceExtension
/// </summary>
public static partial class ServiceExtension
{
    /// <summary>
    /// Add Data
    /// </summary>
    public static IServiceCollection AddData(this IServiceCollection services, IConfiguration configuration, string activationCode, Func<FrameOption>? setupAction = null)
    {
        // The frame is registered before the data services. With this container, a later
        // registration of the same interface is the one a single resolve returns, so these entries
        // would override any matching ones the frame adds.
        services.AddFrame(configuration, "WELBEZO", activationCode, setupAction);

        // Setting
        services.AddScoped<IConfigDataService, ConfigDataService>();

        // Base
        services.AddScoped<IMapService, MapService>();
        services.AddScoped<INodeService, NodeService>();
        services.AddScoped<IEdgeService, EdgeService>();
        services.AddScoped<IZoneService, ZoneService>();

        // Data
        services.AddScoped<ICarService, CarService>();
        services.AddScoped<ICarTypeService, CarTypeService>();
        services.AddScoped<ICarExtendService, CarExtendService>();
        services.AddScoped<ICarTrafficService, CarTrafficService>();
        services.AddScoped<ICarActionService, CarActionService>();
        services.AddScoped<IStandbyService, StandbyService>();
        services.AddScoped<IChargeService, ChargeService>();
        services.AddScoped<IAvoidService, AvoidService>();

        // Instant
        services.AddScoped<ICarInstantActionService, CarInstantActionService>();
        services.AddScoped<ICarInstantParameterService, CarInstantParameterService>();

        // Flow
        services.AddScoped<ITaskTemplateService, TaskTemplateService>();
        services.AddScoped<ITaskTemplateProcessService, TaskTemplateProcessService>();
        services.AddScoped<ITaskTemplateActionService, TaskTemplateActionService>();
        services.AddScoped<ITaskTemplateParameterService, TaskTemplateParameterService>();
        services.AddScoped<ITaskInstanceService, TaskInstanceService>();
        services.AddScoped<ITaskInstanceProcessService, TaskInstanceProcessService>();
        services.AddScoped<ITaskInstanceActionService, TaskInstanceActionService>();
        services.AddScoped<ITaskInstanceParameterService, TaskInstanceParameterService>();

        // Record
        services.AddScoped<IAlarmService, AlarmService>();
        services.AddScoped<IDiaryService, DiaryService>();
        services.AddScoped<IMessageService, MessageService>();

        // Factsheet
        services.AddScoped<IFactsheetService, FactsheetService>();

        // Connection
        services.AddScoped<IConnectionService, ConnectionService>();

        // State
        services.AddScoped<IStateService, StateService>();

        // Runtime
        services.AddScoped<IRuntimeStoreService, RuntimeStoreService>();
        // Both interfaces use RuntimeStoreService but are registered separately. Within one scope,
        // resolving IRuntimeStoreService and IResourceStateStoreService therefore yields two
        // distinct RuntimeStoreService objects, not one shared instance.
        services.AddScoped<IResourceStateStoreService, RuntimeStoreService>();

        // The same collection is returned so registration calls can be chained.
        return services;
    }

    /// <summary>
    /// Use Data
    /// </summary>
    public static IServiceProvider UseData(this IServiceProvider provider)
    {
        // All frame-level startup happens inside UseFrame; this method adds no steps of its own.
        provider.UseFrame();

        // The provider is returned unchanged so startup calls can be chained.
        return provider;
    }
}
