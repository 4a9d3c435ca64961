using Common.Frame.Contexts;
using Common.Service.Services.Interfaces;
using WELBEZO.Data.Dtos.Factsheet;
using WELBEZO.Data.Entities.Factsheet;

namespace WELBEZO.Data.Services.Factsheet.Interfaces;

/// <summary>
/// 设备说明书服务接口 / factsheet service
/// </summary>
public interface IFactsheetService : IBaseService<FrameContext, FactsheetEntity, FactsheetDto>, IAuditService<FrameContext, FactsheetEntity, FactsheetDto>
{
}
