using Common.EntityFramework.Services.Interfaces;
using Common.Frame.Contexts;
using Common.Service.Service;
using WELBEZO.Data.Dtos.State;
using WELBEZO.Data.Entities.State;
using WELBEZO.Data.Services.State.Interfaces;
using FluentValidation;

namespace WELBEZO.Data.Services.State;

/// <summary>
/// 底盘状态服务（VDA5050 state）/ vehicle state service: the CRUD set of AuditService
/// </summary>
public class StateService : AuditService<FrameContext, StateEntity, StateDto>, IStateService
{
    public StateService(IRepository<FrameContext, StateEntity> repository, IValidator<StateDto> validator) : base(repository, validator)
    {
    }
}
