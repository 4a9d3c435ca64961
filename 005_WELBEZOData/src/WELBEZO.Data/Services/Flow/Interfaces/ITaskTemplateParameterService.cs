using Common.Service.Pager;
using Common.Service.Pager.Models;
using Common.Service.Services.Interfaces;
using Common.Frame.Contexts;
using WELBEZO.Data.Dtos.Flow;
using WELBEZO.Data.Entities.Flow;

namespace WELBEZO.Data.Services.Flow.Interfaces
{
    /// <summary>
    /// 任务操作参数模板服务接口
    /// </summary>
    public interface ITaskTemplateParameterService : IBaseService<Common.Frame.Contexts.FrameContext, TaskTemplateParameterEntity, TaskTemplateParameterDto>, IAuditService<Common.Frame.Contexts.FrameContext, TaskTemplateParameterEntity, TaskTemplateParameterDto>
    {
        //<summary>
        //查询分页列表
        //</summary>
        //<param name="taskTemplateActionId">任务操作模板Id</param>
        //<param name="page">请求信息</param>
        Task<IPage<TaskTemplateParameterDto>> ToPageAsync(string taskTemplateActionId, Page page);
    }
}
