using Common.Service.Pager;
using Common.Service.Pager.Models;
using Common.Service.Services.Interfaces;
using Common.Frame.Contexts;
using WELBEZO.Data.Dtos.Flow;
using WELBEZO.Data.Entities.Flow;

namespace WELBEZO.Data.Services.Flow.Interfaces
{
    /// <summary>
    /// 任务操作模板服务接口
    /// </summary>
    public interface ITaskTemplateActionService : IBaseService<Common.Frame.Contexts.FrameContext, TaskTemplateActionEntity, TaskTemplateActionDto>, IAuditService<Common.Frame.Contexts.FrameContext, TaskTemplateActionEntity, TaskTemplateActionDto>
    {
        //<summary>
        //查询分页列表
        //</summary>
        //<param name="taskTemplateProcessId">任务流程模板Id</param>
        //<param name="page">请求信息</param>
        Task<IPage<TaskTemplateActionDto>> ToPageAsync(string taskTemplateProcessId, Page page);
    }
}
