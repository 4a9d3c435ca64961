using Common.Service.Pager;
using Common.Service.Pager.Models;
using Common.Service.Services.Interfaces;
using Common.Frame.Contexts;
using WELBEZO.Data.Dtos.Instant;
using WELBEZO.Data.Entities.Instant;

namespace WELBEZO.Data.Services.Instant.Interfaces
{
    /// <summary>
    /// 小车后台操作参数服务接口
    /// </summary>
    public interface ICarInstantParameterService : IBaseService<Common.Frame.Contexts.FrameContext, CarInstantParameterEntity, CarInstantParameterDto>, IAuditService<Common.Frame.Contexts.FrameContext, CarInstantParameterEntity, CarInstantParameterDto>
    {
        //<summary>
        //查询分页列表
        //</summary>
        //<param name="carInstantActionId">小车后台操作Id</param>
        //<param name="page">请求信息</param>
        Task<IPage<CarInstantParameterDto>> ToPageAsync(string carInstantActionId, Page page);
    }
}
