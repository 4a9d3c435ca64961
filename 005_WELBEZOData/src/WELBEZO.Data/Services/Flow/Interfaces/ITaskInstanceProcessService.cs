using Common.Service.Pager;
using Common.Service.Pager.Models;
using Common.Service.Services.Interfaces;
using Common.Frame.Contexts;
using WELBEZO.Data.Dtos.Flow;
using WELBEZO.Data.Entities.Flow;

namespace WELBEZO.Data.Services.Flow.Interfaces
{
    /// <summary>
    /// 任务流程实例服务接口
    /// </summary>
    public interface ITaskInstanceProcessService : IBaseService<Common.Frame.Contexts.FrameContext, TaskInstanceProcessEntity, TaskInstanceProcessDto>, IAuditService<Common.Frame.Contexts.FrameContext, TaskInstanceProcessEntity, TaskInstanceProcessDto>
    {
        //<summary>
        //查询分页列表
        //</summary>
        //<param name="taskInstanceId">任务实例Id</param>
        //<param name="page">请求信息</param>
        Task<IPage<TaskInstanceProcessDto>> ToPageAsync(string taskInstanceId, Page page);
    }
}
