/*
 * Declares the task-template service contract: the inherited base and audit members over
 * TaskTemplateEntity and TaskTemplateDto, plus lookups by expression.
 */
using Common.Service.Pager;
using Common.Service.Pager.Models;
using Common.Service.Services.Interfaces;
using Common.Frame.Contexts;
using WELBEZO.Data.Dtos.Data;
using WELBEZO.Data.Dtos.Flow;
using WELBEZO.Data.Entities.Flow;
using WELBEZO.Data.Models.Flow;
using System.Linq.Expressions;

namespace WELBEZO.Data.Services.Flow.Interfaces
{
    /// <summary>
    /// 任务模板服务接口
    /// </summary>
    public interface ITaskTemplateService : IBaseService<Common.Frame.Contexts.FrameContext, TaskTemplateEntity, TaskTemplateDto>, IAuditService<Common.Frame.Contexts.FrameContext, TaskTemplateEntity, TaskTemplateDto>
    {
        /// <summary>
        /// Declares lookups only and no update members of its own; entity predicates use
        /// TaskTemplateEntity and model predicates use TaskTemplate.
        /// </summary>
        List<TaskTemplateEntity> GetEntities(Expression<Func<TaskTemplateEntity, bool>> whereExpression);
        TaskTemplateEntity GetEntity(Expression<Func<TaskTemplateEntity, bool>> whereExpression);
        List<TaskTemplate> GetModels(Expression<Func<TaskTemplate, bool>> whereExpression);
        TaskTemplate GetModel(Expression<Func<TaskTemplate, bool>> whereExpression);
    }
}
