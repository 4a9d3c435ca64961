using Common.Frame.Contexts;
using Common.Service.Services.Interfaces;
using WELBEZO.Data.Dtos.State;
using WELBEZO.Data.Entities.State;

namespace WELBEZO.Data.Services.State.Interfaces;

/// <summary>
/// 底盘状态服务接口（VDA5050 state）/ vehicle state service
/// </summary>
public interface IStateService : IBaseService<FrameContext, StateEntity, StateDto>, IAuditService<FrameContext, StateEntity, StateDto>
{
}
