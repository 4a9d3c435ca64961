/*
 * Declares the diary service contract: the inherited base and audit operations over diary entities
 * and DTOs, plus bulk-adding diary models and deleting with an optional type and a day count.
 */
using Common.Frame.Contexts;
using Common.Service.Services.Interfaces;
using WELBEZO.Data.Dtos.Record;
using WELBEZO.Data.Entities.Record;
using WELBEZO.Data.Models.Record;

namespace WELBEZO.Data.Services.Record.Interfaces;

/// <summary>
/// 日志服务接口 / diary service
/// </summary>
public interface IDiaryService : IBaseService<FrameContext, DiaryEntity, DiaryDto>, IAuditService<FrameContext, DiaryEntity, DiaryDto>
{
    Task<int> AddModelsAsync(List<Diary> models, CancellationToken cancellationToken = default);
    Task<int> DeleteDayAsync(string? type = null, double day = 30, CancellationToken cancellationToken = default);
}
