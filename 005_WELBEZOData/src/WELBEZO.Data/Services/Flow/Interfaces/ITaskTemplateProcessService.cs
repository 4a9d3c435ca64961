using Common.Service.Pager;
using Common.Service.Pager.Models;
using Common.Service.Services.Interfaces;
using Common.Frame.Contexts;
using WELBEZO.Data.Dtos.Flow;
using WELBEZO.Data.Entities.Flow;

namespace WELBEZO.Data.Services.Flow.Interfaces
{
    /// <summary>
    /// 任务流程模板服务接口
    /// </summary>
    public interface ITaskTemplateProcessService : IBaseService<Common.Frame.Contexts.FrameContext, TaskTemplateProcessEntity, TaskTemplateProcessDto>, IAuditService<Common.Frame.Contexts.FrameContext, TaskTemplateProcessEntity, TaskTemplateProcessDto>
    {
        //<summary>
        //查询分页列表
        //</summary>
        //<param name="taskTemplateId">任务模板Id</param>
        //<param name="page">请求信息</param>
        Task<IPage<TaskTemplateProcessDto>> ToPageAsync(string taskTemplateId, Page page);
    }
}
