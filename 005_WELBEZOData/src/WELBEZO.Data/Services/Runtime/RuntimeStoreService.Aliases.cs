using Common.Frame.Contexts;
using WELBEZO.Data.Entities.Flow;
using WELBEZO.Data.Entities.Instant;
using WELBEZO.Data.Services.Data.Interfaces;
using WELBEZO.Data.Services.Flow.Interfaces;
using WELBEZO.Data.Services.Instant.Interfaces;
using WELBEZO.Data.Services.Record.Interfaces;
using WELBEZO.Data.Services.Runtime.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace WELBEZO.Data.Services.Runtime;

/// <summary>
/// 运行态存储服务：各分部使用的字段别名与辅助读取 / the field names the other pieces read, and their helpers
/// </summary>
public sealed partial class RuntimeStoreService : IRuntimeStoreService, IResourceStateStoreService
{
    #region 字段别名

    /// <summary>数据库上下文（GetCars/GetZones/GetTaskTemplates 等分部使用）/ the DbContext as read by the Get* pieces</summary>
    private FrameContext lx => _frameContext;

    /// <summary>数据库上下文（LoadFleetDataAsync 使用）/ the DbContext as read by LoadFleetDataAsync</summary>
    private FrameContext Db => _frameContext;

    /// <summary>数据库上下文（LoadIdsAsync 使用）/ the DbContext as read by LoadIdsAsync</summary>
    private FrameContext _context => _frameContext;

    /// <summary>车辆服务 / car service</summary>
    private ICarService ly => _carService;

    /// <summary>立即动作服务 / instant action service</summary>
    private ICarInstantActionService lz => _carInstantActionService;

    /// <summary>任务实例服务 / task instance service</summary>
    private ITaskInstanceService ma => _taskInstanceService;

    /// <summary>车辆交通服务 / car traffic service</summary>
    private ICarTrafficService mb => _carTrafficService;

    /// <summary>日志服务 / diary service</summary>
    private IDiaryService mc => _diaryService;

    /// <summary>告警服务 / alarm service</summary>
    private IAlarmService md => _alarmService;

    #endregion

    #region 方法

    /// <summary>
    /// 读取全部立即动作及参数 / all instant actions with their parameters
    /// </summary>
    private Task<List<CarInstantActionEntity>> GetCarInstantActions(CancellationToken token) =>
        lx.Set<CarInstantActionEntity>()
            .AsNoTracking()
            .Include(e => e.CarInstantParameters.OrderBy(p => p.SortNumber).ThenBy(p => p.Id))
            .OrderBy(e => e.CreateAt)
            .ThenBy(e => e.Id)
            .ToListAsync(token);

    /// <summary>
    /// 实体的显示名称 / the display name of a root entity
    /// </summary>
    private static string EntityName<TEntity>() => typeof(TEntity) == typeof(TaskInstanceEntity) ? "任务实例" : typeof(TEntity) == typeof(CarInstantActionEntity) ? "立即动作" : typeof(TEntity).Name;

    #endregion
}
