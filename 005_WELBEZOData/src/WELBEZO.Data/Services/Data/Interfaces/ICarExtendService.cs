using Common.Service.Pager;
using Common.Service.Pager.Models;
using Common.Service.Services.Interfaces;
using Common.Frame.Contexts;
using WELBEZO.Data.Dtos.Data;
using WELBEZO.Data.Entities.Data;
using WELBEZO.Data.Models.Data;
using System.Linq.Expressions;

namespace WELBEZO.Data.Services.Data.Interfaces
{
    /// <summary>
    /// 小车扩展服务接口
    /// </summary>
    public interface ICarExtendService : IBaseService<Common.Frame.Contexts.FrameContext, CarExtendEntity, CarExtendDto>, IAuditService<Common.Frame.Contexts.FrameContext, CarExtendEntity, CarExtendDto>
    {
       //<summary>
       //查询分页列表
       //</summary>
       //<param name="carId">小车Id</param>
       //<param name="page">请求信息</param>
        Task<IPage<CarExtendDto>> ToPageAsync(string carId, Page page);
    }
}
