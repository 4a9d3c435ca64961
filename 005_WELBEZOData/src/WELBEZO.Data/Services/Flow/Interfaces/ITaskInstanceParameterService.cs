using Common.Service.Pager;
using Common.Service.Pager.Models;
using Common.Service.Services.Interfaces;
using Common.Frame.Contexts;
using WELBEZO.Data.Dtos.Flow;
using WELBEZO.Data.Entities.Flow;

namespace WELBEZO.Data.Services.Flow.Interfaces
{
    /// <summary>
    /// 任务操作参数实例服务接口
    /// </summary>
    public interface ITaskInstanceParameterService : IBaseService<Common.Frame.Contexts.FrameContext, TaskInstanceParameterEntity, TaskInstanceParameterDto>, IAuditService<Common.Frame.Contexts.FrameContext, TaskInstanceParameterEntity, TaskInstanceParameterDto>
    {
        //<summary>
        //查询分页列表
        //</summary>
        //<param name="taskInstanceActionId">任务操作实例Id</param>
        //<param name="page">请求信息</param>
        Task<IPage<TaskInstanceParameterDto>> ToPageAsync(string taskInstanceActionId, Page page);
    }
}
