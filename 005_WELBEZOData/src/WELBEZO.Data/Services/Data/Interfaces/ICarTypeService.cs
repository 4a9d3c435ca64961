using Common.Service.Services.Interfaces;
using Common.Frame.Contexts;
using WELBEZO.Data.Dtos.Data;
using WELBEZO.Data.Entities.Data;

namespace WELBEZO.Data.Services.Data.Interfaces
{
    /// <summary>
    /// 小车类型服务接口
    /// </summary>
    public interface ICarTypeService : IBaseService<Common.Frame.Contexts.FrameContext, CarTypeEntity, CarTypeDto>, IAuditService<Common.Frame.Contexts.FrameContext, CarTypeEntity, CarTypeDto>
    {
    }
}
