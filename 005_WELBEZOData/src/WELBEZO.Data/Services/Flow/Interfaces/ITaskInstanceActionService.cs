using Common.Service.Pager;
using Common.Service.Pager.Models;
using Common.Service.Services.Interfaces;
using Common.Frame.Contexts;
using WELBEZO.Data.Dtos.Flow;
using WELBEZO.Data.Entities.Flow;
using System.Linq.Expressions;

namespace WELBEZO.Data.Services.Flow.Interfaces
{
    /// <summary>
    /// 任务操作实例服务接口
    /// </summary>
    public interface ITaskInstanceActionService : IBaseService<Common.Frame.Contexts.FrameContext, TaskInstanceActionEntity, TaskInstanceActionDto>, IAuditService<Common.Frame.Contexts.FrameContext, TaskInstanceActionEntity, TaskInstanceActionDto>
    {
        //<summary>
        //查询分页列表
        //</summary>
        //<param name="taskInstanceProcessId">任务流程实例Id</param>
        //<param name="page">请求信息</param>
        Task<IPage<TaskInstanceActionDto>> ToPageAsync(string taskInstanceProcessId, Page page);
    }
}
