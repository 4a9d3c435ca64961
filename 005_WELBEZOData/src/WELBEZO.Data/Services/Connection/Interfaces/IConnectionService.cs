using Common.Frame.Contexts;
using Common.Service.Services.Interfaces;
using WELBEZO.Data.Dtos.Connection;
using WELBEZO.Data.Entities.Connection;

namespace WELBEZO.Data.Services.Connection.Interfaces;

/// <summary>
/// 连接状态服务接口 / connection service
/// </summary>
public interface IConnectionService : IBaseService<FrameContext, ConnectionEntity, ConnectionDto>, IAuditService<FrameContext, ConnectionEntity, ConnectionDto>
{
}
