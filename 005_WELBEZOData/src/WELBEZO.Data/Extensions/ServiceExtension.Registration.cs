/*
 * Registers the data layer's per-table managers and services in the DI container, then seeds
 * first-run data through them. AddDataServices adds each Dto/Entity pair as a scoped BaseManager
 * plus a typed service. InitializeAsync later resolves some of these types from the provider, so
 * every type it asks for must be registered and resolvable there. It creates roles, then a default
 * user pointing at the Root role. Only when no task template row exists does it call
 * SeedFlowDomainAsync, which reads dictionary items to fill in type values and inserts five preset
 * templates, with ReadFifoLifoValues supplying the loading-sequence values.
 */
using WELBEZO.Core.Domains.Flow;
using WELBEZO.Core.Domains.Frame;
using WELBEZO.Core.Domains.Mapping;
using WELBEZO.Core.Domains.Order;
using WELBEZO.Core.Domains.State;
using WELBEZO.Core.Domains.System;
using WELBEZO.Data.Dtos.Flow;
using WELBEZO.Data.Entities.Flow;
using WELBEZO.Data.Entities.State;
using WELBEZO.Data.Interfaces.Base;
using WELBEZO.Data.Managers.Base;
using WELBEZO.Data.Services.Base;
using Microsoft.Extensions.DependencyInjection;

namespace WELBEZO.Data.Extensions;

/// <summary>
/// 数据层服务注册与初始化扩展
/// </summary>
public static partial class ServiceExtension
{
    /// <summary>
    /// 注册数据层各业务表的 Manager 与 Service
    /// </summary>
    public static IServiceCollection AddDataServices(this IServiceCollection services)
    {
        #region 基础域

        // Each business table gets two scoped registrations: the generic BaseManager closed over
        // its Dto and Entity, and a typed service with the same type arguments. Consumers must
        // request these exact closed types, and a scoped registration yields one instance per DI
        // scope.
        services.AddScoped<BaseManager<AreaDto, AreaEntity>>();
        services.AddScoped<AreaService<AreaDto, AreaEntity>>();

        services.AddScoped<BaseManager<DictDto, DictEntity>>();
        services.AddScoped<DictService<DictDto, DictEntity>>();

        services.AddScoped<BaseManager<DictItemDto, DictItemEntity>>();
        services.AddScoped<DictItemService<DictItemDto, DictItemEntity>>();

        services.AddScoped<BaseManager<ConfigDto, ConfigEntity>>();
        services.AddScoped<ConfigService<ConfigDto, ConfigEntity>>();

        services.AddScoped<BaseManager<SynLogDto, SynLogEntity>>();
        services.AddScoped<SynLogService<SynLogDto, SynLogEntity>>();

        services.AddScoped<BaseManager<SqlLogDto, SqlLogEntity>>();
        services.AddScoped<SqlLogService<SqlLogDto, SqlLogEntity>>();

        services.AddScoped<BaseManager<MenuDto, MenuEntity>>();
        services.AddScoped<MenuService<MenuDto, MenuEntity>>();

        services.AddScoped<BaseManager<MenuAuthDto, MenuAuthEntity>>();
        services.AddScoped<MenuAuthService<MenuAuthDto, MenuAuthEntity>>();

        services.AddScoped<BaseManager<ItemMenuDto, ItemMenuEntity>>();
        services.AddScoped<ItemMenuService<ItemMenuDto, ItemMenuEntity>>();

        #endregion

        #region 地图域

        // The map-domain node and edge pairs use the NodeEntity and EdgeEntity that the usings
        // above resolve to. The order domain's node entity of the same name is registered further
        // down with a qualified name.
        services.AddScoped<BaseManager<NodeDto, NodeEntity>>();
        services.AddScoped<NodeService<NodeDto, NodeEntity>>();

        services.AddScoped<BaseManager<EdgeDto, EdgeEntity>>();
        services.AddScoped<EdgeService<EdgeDto, EdgeEntity>>();

        services.AddScoped<BaseManager<ActionDto, ActionEntity>>();
        services.AddScoped<ActionService<ActionDto, ActionEntity>>();

        services.AddScoped<BaseManager<ZoneSetDto, ZoneSetEntity>>();
        services.AddScoped<ZoneSetService<ZoneSetDto, ZoneSetEntity>>();

        services.AddScoped<BaseManager<MapInfoDto, MapInfoEntity>>();
        services.AddScoped<MapInfoService<MapInfoDto, MapInfoEntity>>();

        #endregion

        #region 系统域

        // The system-domain car and connection tables follow the same manager-plus-service
        // pattern.
        services.AddScoped<BaseManager<CarDto, CarEntity>>();
        services.AddScoped<CarService<CarDto, CarEntity>>();

        services.AddScoped<BaseManager<ConnectionDto, ConnectionEntity>>();
        services.AddScoped<ConnectionService<ConnectionDto, ConnectionEntity>>();

        #endregion

        #region 订单域

        // The order domain registers OrderEntity together with its node, block node and block edge
        // entities.
        services.AddScoped<BaseManager<OrderDto, OrderEntity>>();
        services.AddScoped<OrderService<OrderDto, OrderEntity>>();

        // NodeDto is paired here with the order-domain entity, so BaseManager<NodeDto,
        // Entities.Order.NodeEntity> is a different closed type from the map-domain
        // BaseManager<NodeDto, NodeEntity>, and both registrations coexist. The namespace
        // qualification selects the order-domain entity and service instead of the ones the usings
        // resolve to.
        services.AddScoped<BaseManager<NodeDto, Entities.Order.NodeEntity>>();
        services.AddScoped<Services.Order.NodeService<NodeDto, Entities.Order.NodeEntity>>();

        services.AddScoped<BaseManager<BlockNodeDto, BlockNodeEntity>>();
        services.AddScoped<BlockNodeService<BlockNodeDto, BlockNodeEntity>>();

        services.AddScoped<BaseManager<BlockEdgeDto, BlockEdgeEntity>>();
        services.AddScoped<BlockEdgeService<BlockEdgeDto, BlockEdgeEntity>>();

        #endregion

        #region 状态域（核心运行态）

        // The state-domain registrations cover only StateEntity, AgvPositionEntity and
        // BatteryStateEntity. The other state child entities get no manager or service in this
        // method.
        services.AddScoped<BaseManager<StateDto, StateEntity>>();
        services.AddScoped<StateService<StateDto, StateEntity>>();

        services.AddScoped<BaseManager<AgvPositionDto, AgvPositionEntity>>();
        services.AddScoped<AgvPositionService<AgvPositionDto, AgvPositionEntity>>();

        services.AddScoped<BaseManager<BatteryStateDto, BatteryStateEntity>>();
        services.AddScoped<BatteryStateService<BatteryStateDto, BatteryStateEntity>>();

        #endregion

        #region Flow 域

        // The flow-domain template, process and action services registered here are the ones
        // InitializeAsync resolves and passes to SeedFlowDomainAsync.
        services.AddScoped<BaseManager<TaskTemplateDto, TaskTemplateEntity>>();
        services.AddScoped<TaskTemplateService<TaskTemplateDto, TaskTemplateEntity>>();

        services.AddScoped<BaseManager<TaskTemplateProcessDto, TaskTemplateProcessEntity>>();
        services.AddScoped<TaskTemplateProcessService<TaskTemplateProcessDto, TaskTemplateProcessEntity>>();

        services.AddScoped<BaseManager<TaskTemplateActionDto, TaskTemplateActionEntity>>();
        services.AddScoped<TaskTemplateActionService<TaskTemplateActionDto, TaskTemplateActionEntity>>();

        #endregion

        // Returning the same collection lets startup code chain further registrations.
        return services;
    }

    /// <summary>
    /// 初始化基础数据：角色、用户，以及 Flow 域的预置数据
    /// </summary>
    public static async Task InitializeAsync(this IServiceProvider services)
    {
        #region 角色信息、用户信息

        // Roles are stored as AreaDto rows tagged with Type "RoleDto", so the role check and the
        // inserts go through the area manager. This block must run before the user block, which
        // looks up the Root role by code.
        var roleService =
            services.GetRequiredService<BaseManager<AreaDto, AreaEntity>>();
        // Roles are seeded only when the filtered area query returns no row. If any area already
        // exists, neither role is inserted, even when Root or Admin is absent.
        if (await roleService.QueryAsync().FilterItem().FirstOrDefaultAsync() == null)
        {
            await roleService.InsertAsync(new AreaDto { Type = "RoleDto", Code = UserRoleCode.Root, Name = "系统管理员" });
            await roleService.InsertAsync(new AreaDto { Type = "RoleDto", Code = UserRoleCode.Admin, Name = "管理员" });
        }

        var userService =
            services.GetRequiredService<UserService<UserDto, UserEntity>>();
        // The admin user is created only when the filtered user query is empty, so a restart
        // against a populated database leaves existing users unchanged.
        if (await userService.QueryAsync().FilterItem().FirstOrDefaultAsync() == null)
        {
            var roleRootCode = UserRoleCode.Root;
            // The default password is hashed with BCrypt before it goes into the DTO, and
            // PasswordDisplay is set to an empty string.
            var bcryptPassword = EncryptHelper.EncryptBCrypt(AppSqliteConst.DefaultPassword);
            // The Root role is looked up by code so its Id can go into AreaIds. If no Root role is
            // found and GetAsync returns null, the null-forgiving roleRoot!.Id access throws a
            // NullReferenceException.
            var roleRoot = await roleService.GetAsync(q => q.Code == roleRootCode);
            await userService.InsertAsync(new UserDto
            {
                Type = "UserDto",
                AreaIds = [roleRoot!.Id],
                Code = "admin",
                Name = AppSqliteConst.DefaultUsername,
                TrueName = "系统超级管理员",
                Password = bcryptPassword,
                PasswordDisplay = string.Empty
            });
        }

        #endregion

        #region Flow 域预置（任务模板 / 流程 / 动作）

        // Each service is resolved with GetRequiredService, which throws InvalidOperationException
        // for an unregistered type before any flow data is written.
        var taskTemplateService =
            services.GetRequiredService<TaskTemplateService<TaskTemplateDto, TaskTemplateEntity>>();
        var taskTemplateProcessService =
            services.GetRequiredService<TaskTemplateProcessService<TaskTemplateProcessDto,
                TaskTemplateProcessEntity>>();
        var taskTemplateActionService =
            services.GetRequiredService<TaskTemplateActionService<TaskTemplateActionDto,
                TaskTemplateActionEntity>>();
        var dictService =
            services.GetRequiredService<DictService<DictDto, DictEntity>>();
        var dictItemService =
            services.GetRequiredService<DictItemService<DictItemDto, DictItemEntity>>();

        // All filtered dictionaries are loaded once and passed down. SeedFlowDomainAsync finds
        // each dictionary in this list by Code with First, so a dictionary absent from it throws
        // there.
        var dictDtos = await dictService.QueryAsync().FilterItem().ToListAsync();

        // Unlike the FilterItem queries above, this check runs with IgnoreQueryFilter, and seeding
        // starts only when that query has no rows. Templates are inserted one by one, so a failure
        // partway through leaves the earlier templates saved. On the next start this check then
        // finds them and skips seeding altogether.
        if (!await taskTemplateService.QueryAsync().IgnoreQueryFilter().AnyAsync())
        {
            // SeedFlowDomainAsync does no existence check of its own and relies on the guard
            // above.
            await SeedFlowDomainAsync(taskTemplateService, taskTemplateProcessService, taskTemplateActionService,
                dictDtos, dictItemService);
        }

        #endregion
    }

    /// <summary>种子：Flow 域预置任务模板</summary>
    static async Task SeedFlowDomainAsync(
        TaskTemplateService<TaskTemplateDto, TaskTemplateEntity> taskTemplateService,
        TaskTemplateProcessService<TaskTemplateProcessDto, TaskTemplateProcessEntity> taskTemplateProcessService,
        TaskTemplateActionService<TaskTemplateActionDto, TaskTemplateActionEntity> taskTemplateActionService,
        List<DictDto> dictDtos,
        DictItemService<DictItemDto, DictItemEntity> dictItemService)
    {
        // 任务模板类型字典项（request / transport / product）
        var taskTemplateTypeDictId = dictDtos.First(s => s.Code == "TaskTemplateType").Id;
        // Loads the items of the TaskTemplateType dictionary in SortNumber order.
        var taskTemplateType = await dictItemService.QueryAsync().FilterItem()
            .Where(e => e.DictId == taskTemplateTypeDictId)
            .OrderBy(s => s.SortNumber)
            .ToListAsync();
        // Items are matched on Value, so each result found is exactly the literal searched for
        // ("transport", "product", "request"), and the lookup only confirms the item exists. A
        // missing item makes FirstOrDefault return null, and the null-forgiving .Value then throws
        // NullReferenceException before any template is inserted.
        var transportType = taskTemplateType.FirstOrDefault(e => e.Value == "transport")!.Value;
        var productType = taskTemplateType.FirstOrDefault(e => e.Value == "product")!.Value;
        var requestType = taskTemplateType.FirstOrDefault(e => e.Value == "request")!.Value;

        // 任务模板流程类型字典项（source / intermediate / destination / charge / standby / LoadUnload）
        var taskTemplateProcessTypeDictId = dictDtos.First(s => s.Code == "TaskTemplateProcessType").Id;
        // Process-type items are also read in SortNumber order and then keyed by Code below.
        var taskProcessTypes = await dictItemService.QueryAsync().FilterItem()
            .Where(e => e.DictId == taskTemplateProcessTypeDictId)
            .OrderBy(s => s.SortNumber)
            .ToListAsync();

        // Keys are compared case-insensitively, so "LoadUnload" and "loadunload" reach the same
        // item. Two items whose Codes differ only in case make ToDictionary throw
        // ArgumentException, and a null Code also makes it throw.
        var processDict = taskProcessTypes.ToDictionary(e => e.Code, e => e.Value, StringComparer.OrdinalIgnoreCase);
        // 含 Null 检查
        string Pt(string code) => processDict.TryGetValue(code, out var v) && v != null
            ? v
            : throw new InvalidOperationException($"字典项 '{code}' 未配置（TaskTemplateProcessType）。");
        // Pt returns the Value stored for a code. It throws InvalidOperationException naming the
        // code when the item is absent or its Value is null, so all six process types must exist
        // in the dictionary before seeding can continue.
        var sourceType = Pt("source");
        var intermediateType = Pt("intermediate");
        var destinationType = Pt("destination");
        var chargeType = Pt("charge");
        var standbyType = Pt("standby");
        var loadUnloadType = Pt("LoadUnload");

        // 任务模板动作类型字典项
        var procActionTypeDictId = dictDtos.First(s => s.Code == "TaskTemplateProcessActionType").Id;
        // 板式标准字典项
        var boardStandardDictId = dictDtos.First(s => s.Code == BoardStandardDictSeeds.DictCode).Id;
        // Action-type items are loaded the same way. Unlike process types, a missing action type
        // does not throw; it falls back to a template type, as shown below.
        var procActionTypes = await dictItemService.QueryAsync().FilterItem()
            .Where(e => e.DictId == procActionTypeDictId)
            .OrderBy(s => s.SortNumber)
            .ToListAsync();
        // Returns the Value of the first item whose Code matches case-insensitively. It returns
        // null when no item matches or the item's Value is null; default! only silences the
        // nullable warning.
        string RequireActionTypeValueOrNull(string code) =>
            procActionTypes.FirstOrDefault(e =>
                    string.Equals(e.Code, code, StringComparison.OrdinalIgnoreCase))?.Value
            ?? default!;
        // 动作类型未配置时回退到任务模板类型
        var actionPickType = RequireActionTypeValueOrNull("Pick") is { } pt && pt != null
            ? pt
            : transportType;
        // Pick and Drop fall back to the transport template type, while Jack, Communication and
        // Change fall back to the request type. For example, with no "Drop" item, actionDropType
        // becomes "transport".
        var actionDropType = RequireActionTypeValueOrNull("Drop") is { } dt && dt != null
            ? dt
            : transportType;
        // The Jack value is used only by the Standby template's Fork.Home action.
        var actionJackType = RequireActionTypeValueOrNull("Jack") is { } jt && jt != null
            ? jt
            : requestType;
        // Communication is the action type of every action in the Charge and Avoid templates, so
        // its fallback decides their ActionType when the item is absent.
        var actionCommunicationType = RequireActionTypeValueOrNull("Communication") is { } ct && ct != null
            ? ct
            : requestType;
        // Change is used only by the Load.Unload action of the Double template.
        var actionChangeType = RequireActionTypeValueOrNull("Change") is { } ch && ch != null
            ? ch
            : requestType;

        #region 预置模板

        // ① 待机模板：用于等待任务、无电仓位、异常待机
        await taskTemplateService.InsertAsync(new TaskTemplateDto
        {
            Type = "TaskTemplateDto",
            Code = "Standby",
            Name = "待机模板",
            HeadColor = null,
            TaskTemplateType = requestType,
            Summarize = "用于等待任务、无电仓位、异常待机",
            Designer = "SeedData",
            Version = "1.0.0",
            Processes =
            [
                new()
                {
                    // The Standby template has a single standby-type process with one action.
                    // Every nested object sets Type to its own DTO class name, as the template
                    // itself does.
                    Type = "TaskTemplateProcessDto",
                    Code = "Standby",
                    Name = "待机",
                    ProcessType = standbyType,
                    ExecuteOrder = 1,
                    Actions =
                    [
                        new()
                        {
                            // Fork.Home takes the Jack action type, an empty Code and one
                            // board-standard parameter.
                            Type = "TaskTemplateActionDto",
                            Code = "",
                            Name = "Fork.Home",
                            ExecuteOrder = 1,
                            ActionType = actionJackType,
                            Parameters =
                            [
                                new()
                                {
                                    // Parameter values are stored as strings, and each parameter
                                    // is linked to the board-standard dictionary through
                                    // boardStandardDictId. The DosageList entries instead use a
                                    // fixed DictId literal.
                                    Type = "DictItemDto", Code = "", Name = "高度", Value = "0.0077",
                                    DictId = boardStandardDictId, SortNumber = 0
                                }
                            ],
                            DosageList = [new() { Type = "DictItemDto", Code = "Standby", Name = "外设用量", Value = null, DictId = "f6e86fac-d10e-402c-a9e4-3dd9013ce4c8", SortNumber = 1 }]
                        }
                    ],
                    DosageList = []
                }
            ],
            DosageList = []
        });

        // ② 充电模板：用于回到充电桩并自动充电
        var platformTypeDictId = dictDtos.First(s => s.Code == "P300_PlatformType").Id;
        // The platform-type and embed-type dictionaries are read only at this point, after the
        // Standby template is already inserted. If either dictionary is missing, First throws, and
        // the Standby template stays saved without the templates that follow.
        var embedTypeDictId = dictDtos.First(s => s.Code == "P300_EmbedType").Id;
        // These lists feed the Charge.Align parameters below, which take the LiftingTable and
        // Macro items by Code.
        var platformType = await dictItemService.QueryAsync().FilterItem()
            .Where(e => e.DictId == platformTypeDictId)
            .OrderBy(s => s.SortNumber)
            .ToListAsync();
        var embedType = await dictItemService.QueryAsync().FilterItem()
            .Where(e => e.DictId == embedTypeDictId)
            .OrderBy(s => s.SortNumber)
            .ToListAsync();

        // The Charge template has one charge-type process with three actions: align, start
        // charging and stop charging.
        await taskTemplateService.InsertAsync(new TaskTemplateDto
        {
            Type = "TaskTemplateDto",
            Code = "Charge",
            Name = "充电模板",
            HeadColor = null,
            TaskTemplateType = requestType,
            Summarize = "用于回到充电桩并自动充电",
            Designer = "SeedData",
            Version = "1.0.0",
            Processes =
            [
                new()
                {
                    Type = "TaskTemplateProcessDto",
                    Code = "ChargeNode",
                    Name = "充电节点",
                    ProcessType = chargeType,
                    ExecuteOrder = 1,
                    Actions =
                    [
                        new()
                        {
                            // Charge.On and Charge.Off below set explicit Ids
                            // (ChargeNodeStartCharging, ChargeNodeStopCharging), while
                            // Charge.Align leaves Id unset.
                            Type = "TaskTemplateActionDto",
                            Name = "Charge.Align",
                            ExecuteOrder = 1,
                            ActionType = actionCommunicationType,
                            Parameters =
                            [
                                new()
                                {
                                    // The platform-type and docking-mode values come from the
                                    // lists loaded above through First, which throws
                                    // InvalidOperationException if no item has Code "LiftingTable"
                                    // or "Macro". The other parameter values are string literals.
                                    Type = "DictItemDto",
                                    Code = "",
                                    Name = "板式",
                                    Value = "P300",
                                    DictId = boardStandardDictId,
                                    SortNumber = 0
                                },
                                new()
                                {
                                    Type = "DictItemDto",
                                    Code = "",
                                    Name = "板式开关",
                                    Value = "true",
                                    DictId = boardStandardDictId,
                                    SortNumber = 1
                                },
                                new()
                                {
                                    Type = "DictItemDto",
                                    Code = "",
                                    Name = "高度",
                                    Value = "0.0077",
                                    DictId = boardStandardDictId,
                                    SortNumber = 1
                                },
                                new()
                                {
                                    Type = "DictItemDto",
                                    Code = "",
                                    Name = "平台类型",
                                    Value = platformType.First(e => e.Code == "LiftingTable").Value,
                                    DictId = boardStandardDictId,
                                    SortNumber = 2
                                },
                                new()
                                {
                                    Type = "DictItemDto",
                                    Code = "",
                                    Name = "对接方式",
                                    Value = embedType.First(e => e.Code == "Macro").Value,
                                    DictId = boardStandardDictId,
                                    SortNumber = 3
                                }
                            ],
                            DosageList =
                            [
                                // 点击 Button 后执行对接，对接完成 		0x0338 核实1 DPI 8 10
                                new() { Type = "DictItemDto", Code = "Standby", Name = "板式用量", Value = null, DictId = "f6e86fac-d10e-402c-a9e4-3dd9013ce4c8", SortNumber = 1 },
                                // 点击 Button 后执行对接，对接完成 		0x0575 核实1 DPI 12 1
                                new()
                                {
                                    Type = "DictItemDto", Code = "RobotDocked", Name = "车身用量", Value = null, DictId = "f6e86fac-d10e-402c-a9e4-3dd9013ce4c8", SortNumber = 2
                                }
                            ]
                        },
                        new()
                        {
                            Type = "TaskTemplateActionDto",
                            Id = "ChargeNodeStartCharging",
                            Code = "",
                            Name = "Charge.On",
                            ExecuteOrder = 1,
                            ActionType = actionCommunicationType,
                            Parameters = [],
                            DosageList =
                            [
                                // 给分板机发送充电信号 		0x0304 核实1 DPI 14 6
                                new()
                                {
                                    // Each DosageList entry is identified by its Code, with Value
                                    // left null and SortNumber giving its place in the list.
                                    Type = "DictItemDto", Code = "ChargePlatformCharging", Name = "分板机用量", Value = null, DictId = "f6e86fac-d10e-402c-a9e4-3dd9013ce4c8", SortNumber = 1
                                },
                                // 执行充电 		0x0819 核实1 DPI 15 10
                                new() { Type = "DictItemDto", Code = "RobotCharging", Name = "充电机用量", Value = null, DictId = "f6e86fac-d10e-402c-a9e4-3dd9013ce4c8", SortNumber = 2 }
                            ]
                        },
                        new()
                        {
                            Type = "TaskTemplateActionDto",
                            Id = "ChargeNodeStopCharging",
                            Name = "Charge.Off",
                            Code = "",
                            ExecuteOrder = 2,
                            ActionType = actionCommunicationType,
                            Parameters = [],
                            DosageList =
                            [
                                // 给分板机发送充电完成信号 		0x0418 核实1 DPI 8 14
                                new()
                                {
                                    // Charge.Off has ExecuteOrder 2, while Charge.Align and
                                    // Charge.On both have ExecuteOrder 1.
                                    Type = "DictItemDto", Code = "ChargePlatformStopped", Name = "分板机用量", Value = null, DictId = "f6e86fac-d10e-402c-a9e4-3dd9013ce4c8", SortNumber = 1
                                },
                                // 关闭充电机充电 		0x0055 核实1 DPI 1 10
                                new()
                                {
                                    Type = "DictItemDto", Code = "StopCharging", Name = "充电机用量", Value = null, DictId = "f6e86fac-d10e-402c-a9e4-3dd9013ce4c8", SortNumber = 2
                                }
                            ]
                        }
                    ],
                    DosageList = []
                }
            ],
            DosageList = []
        });

        // ③ 空闲转避让模板：等待/空闲中切换避让模式
        await taskTemplateService.InsertAsync(new TaskTemplateDto
        {
            Type = "TaskTemplateDto",
            Code = "Avoid",
            Name = "空闲转避让模板",
            HeadColor = null,
            TaskTemplateType = requestType,
            Summarize = "用于机器人等待/空闲中切换到避让模式",
            Designer = "SeedData",
            Version = "1.0.0",
            Processes =
            [
                new()
                {
                    // The Avoid template uses the intermediate process type and holds a single
                    // action with no parameters.
                    Type = "TaskTemplateProcessDto",
                    Code = "Avoid",
                    Name = "避让",
                    ProcessType = intermediateType,
                    ExecuteOrder = 1,
                    Actions =
                    [
                        new()
                        {
                            Type = "TaskTemplateActionDto",
                            Code = "",
                            Name = "Peripheral.MxHome",
                            ExecuteOrder = 1,
                            ActionType = actionCommunicationType,
                            Parameters = [],
                            DosageList =
                            [
                                // 进入避让模式 		07c0 核实1 DB板式 Byte0 bit6
                                new()
                                {
                                    Type = "DictItemDto", Code = "BoardUp", Name = "板式用量", Value = null, DictId = "f6e86fac-d10e-402c-a9e4-3dd9013ce4c8", SortNumber = 1
                                },
                                // 发送复位指令 		0x0882 核实1 DPI -2 2
                                new()
                                {
                                    Type = "DictItemDto", Code = "Reset", Name = "车身用量", Value = null, DictId = "f6e86fac-d10e-402c-a9e4-3dd9013ce4c8", SortNumber = 2
                                }
                            ]
                        }
                    ],
                    DosageList = []
                }
            ],
            DosageList = []
        });

        // ④ 单独取放模板：指定 1 套 LIFO/FIFO
        var loadingSeqDictId = dictDtos.First(s => s.Code == "LoadingSequence").Id;
        // The FIFO/LIFO items are read from the LoadingSequence dictionary without ordering.
        // ReadFifoLifoValues falls back to code constants when an item is absent, so this step
        // fails only if the dictionary itself is missing and First throws.
        var (fifoValue, lifoValue) = ReadFifoLifoValues(
            await dictItemService.QueryAsync().FilterItem()
                .Where(e => e.DictId == loadingSeqDictId)
                .ToListAsync());

        // The Single template is a transport template with a source process at ExecuteOrder 1 and
        // a destination process at ExecuteOrder 3. Both actions carry the same three parameters:
        // entry direction, the LIFO value and the product type.
        await taskTemplateService.InsertAsync(new TaskTemplateDto
        {
            Type = "TaskTemplateDto",
            Code = "Single",
            Name = "单独取放模板",
            HeadColor = null,
            TaskTemplateType = transportType,
            Summarize = "用于指定1套LIFO取放",
            Designer = "SeedData",
            Version = "1.0.0",
            Processes =
            [
                new()
                {
                    Type = "TaskTemplateProcessDto",
                    Code = "Source",
                    Name = "取货",
                    ProcessType = sourceType,
                    ExecuteOrder = 1,
                    Actions =
                    [
                        new()
                        {
                            // The pick action uses actionPickType, which is the Pick dictionary
                            // value, or "transport" when that item is missing.
                            Type = "TaskTemplateActionDto",
                            Code = "",
                            Name = "ForkLoad.Pick",
                            ExecuteOrder = 1,
                            ActionType = actionPickType,
                            Parameters =
                            [
                                new()
                                {
                                    // Entry direction is the literal "Front", and the LIFO and
                                    // product-type parameters reuse lifoValue and productType
                                    // resolved earlier.
                                    Type = "DictItemDto",
                                    Code = "",
                                    Name = "入口方向",
                                    Value = "Front",
                                    DictId = boardStandardDictId,
                                    SortNumber = 0
                                },
                                new()
                                {
                                    Type = "DictItemDto",
                                    Code = "",
                                    Name = "双深LIFO",
                                    Value = lifoValue,
                                    DictId = boardStandardDictId,
                                    SortNumber = 1
                                },
                                new()
                                {
                                    Type = "DictItemDto",
                                    Code = "",
                                    Name = "货物类型",
                                    Value = productType,
                                    DictId = boardStandardDictId,
                                    SortNumber = 2
                                }
                            ],
                            DosageList =
                            [
                                // 发送取货信号 		0x026a 核实1 DPI 13 8
                                new()
                                {
                                    Type = "DictItemDto", Code = "TS301QH", Name = "取货信号用量", Value = null, DictId = "f6e86fac-d10e-402c-a9e4-3dd9013ce4c8", SortNumber = 1
                                },
                                // 执行取货 		0x0088 核实1 DPI 11 0
                                new()
                                {
                                    Type = "DictItemDto", Code = "TS301QHExec", Name = "取货执行用量", Value = null, DictId = "f6e86fac-d10e-402c-a9e4-3dd9013ce4c8", SortNumber = 2
                                }
                            ]
                        }
                    ],
                    DosageList = []
                },
                new()
                {
                    Type = "TaskTemplateProcessDto",
                    Code = "Destination",
                    Name = "放货",
                    ProcessType = destinationType,
                    ExecuteOrder = 3,
                    Actions =
                    [
                        new()
                        {
                            // The drop action repeats the pick action's parameter list with
                            // actionDropType, so a change to those shared parameters has to be
                            // made in both places.
                            Type = "TaskTemplateActionDto",
                            Code = "",
                            Name = "ForkLoad.Drop",
                            ExecuteOrder = 1,
                            ActionType = actionDropType,
                            Parameters =
                            [
                                new()
                                {
                                    Type = "DictItemDto",
                                    Code = "",
                                    Name = "入口方向",
                                    Value = "Front",
                                    DictId = boardStandardDictId,
                                    SortNumber = 0
                                },
                                new()
                                {
                                    Type = "DictItemDto",
                                    Code = "",
                                    Name = "双深LIFO",
                                    Value = lifoValue,
                                    DictId = boardStandardDictId,
                                    SortNumber = 1
                                },
                                new()
                                {
                                    Type = "DictItemDto",
                                    Code = "",
                                    Name = "货物类型",
                                    Value = productType,
                                    DictId = boardStandardDictId,
                                    SortNumber = 2
                                }
                            ],
                            DosageList =
                            [
                                // 发送放货信号 		02a2 核实1 DPI 9 5
                                new()
                                {
                                    Type = "DictItemDto", Code = "TS301FH", Name = "放货信号用量", Value = null, DictId = "f6e86fac-d10e-402c-a9e4-3dd9013ce4c8", SortNumber = 1
                                },
                                // 执行放货 		07a0 核实1 DPI -1 10
                                new()
                                {
                                    Type = "DictItemDto", Code = "TS301FHExec", Name = "放货执行用量", Value = null, DictId = "f6e86fac-d10e-402c-a9e4-3dd9013ce4c8", SortNumber = 2
                                }
                            ]
                        }
                    ],
                    DosageList = []
                }
            ],
            DosageList = []
        });

        // The Double template has one LoadUnload-type process at ExecuteOrder 3, holding a single
        // parameterless Load.Unload action that uses the Change fallback.
        await taskTemplateService.InsertAsync(new TaskTemplateDto
        {
            Type = "TaskTemplateDto",
            Code = "Double",
            Name = "抛物线卸货模板",
            HeadColor = null,
            TaskTemplateType = transportType,
            Summarize = "用于指定抛物线卸货",
            Designer = "SeedData",
            Version = "1.0.0",
            Processes =
            [
                new()
                {
                    Type = "TaskTemplateProcessDto",
                    Code = "Intermediate",
                    Name = "抛物线卸货",
                    ProcessType = loadUnloadType,
                    ExecuteOrder = 3,
                    Actions =
                    [
                        // 空载卸货 		07c0 核实1 DPI -1 10
                        new()
                        {
                            Type = "TaskTemplateActionDto",
                            Code = "",
                            Name = "Load.Unload",
                            ExecuteOrder = 1,
                            ActionType = actionChangeType,
                            Parameters = [],
                            DosageList = [new() { Type = "DictItemDto", Code = "UNLOAD", Name = "空载卸货用量", Value = null, DictId = "f6e86fac-d10e-402c-a9e4-3dd9013ce4c8", SortNumber = 1 }]
                        }
                    ],
                    DosageList = []
                }
            ],
            DosageList = []
        });
        #endregion
    }

    /// <summary>从 LoadingSequence 字典项中拆出 FIFO/LIFO 的值（空则回退到防御默认）</summary>
    static (string FifoValue, string LifoValue) ReadFifoLifoValues(List<DictItemDto> items)
    {
        // Both codes are matched case-insensitively against the DispatchState constants, and
        // FirstOrDefault takes the first match when several items share a code.
        var fifo = items.FirstOrDefault(s =>
            string.Equals(s.Code, DispatchState.FifoCode, StringComparison.OrdinalIgnoreCase));
        var lifo = items.FirstOrDefault(s =>
            string.Equals(s.Code, DispatchState.LifoCode, StringComparison.OrdinalIgnoreCase));
        // A found item contributes its Value, while a missing item or a null Value falls back to
        // the DispatchState code constant itself. For example, an item with the LIFO code and
        // Value "2" yields LifoValue "2", and with no such item LifoValue is
        // DispatchState.LifoCode.
        return ((fifo?.Value ?? DispatchState.FifoCode), (lifo?.Value ?? DispatchState.LifoCode));
    }
}
