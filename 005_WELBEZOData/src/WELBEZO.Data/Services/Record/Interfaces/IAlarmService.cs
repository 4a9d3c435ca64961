/*
 * Declares the alarm service contract: the inherited base and audit operations over alarm entities
 * and DTOs, plus adding alarm models, loading active car alarms for a set of car codes with a
 * limit, and deleting with an optional type and a day count.
 */
using Common.Frame.Contexts;
using Common.Service.Services.Interfaces;
using WELBEZO.Data.Dtos.Record;
using WELBEZO.Data.Entities.Record;
using WELBEZO.Data.Models.Record;

namespace WELBEZO.Data.Services.Record.Interfaces;

/// <summary>
/// 告警服务接口 / alarm service
/// </summary>
public interface IAlarmService : IBaseService<FrameContext, AlarmEntity, AlarmDto>, IAuditService<FrameContext, AlarmEntity, AlarmDto>
{
    Task<int> AddModelsAsync(List<Alarm> models, CancellationToken cancellationToken = default);
    Task<List<Alarm>> LoadActiveCarAlarmsAsync(IReadOnlyCollection<string> carCodes, int limit, CancellationToken cancellationToken = default);
    /// <summary>
    /// Both parameters are optional: type defaults to null and day to 30, and day is a double, so
    /// fractional day counts can be passed.
    /// </summary>
    Task<int> DeleteDayAsync(string? type = null, double day = 30, CancellationToken cancellationToken = default);
}
