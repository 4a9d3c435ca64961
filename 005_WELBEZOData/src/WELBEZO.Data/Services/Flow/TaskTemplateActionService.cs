/*
 * Reads task template actions, either a page of those belonging to one process or a filtered list
 * ordered by SortNumber. All queries start from the base class's Set(), and only the two list
 * overrides add ordering.
 */
using Common.EntityFramework.Services.Interfaces;
using Common.Frame.Contexts;
using Common.Service.Pager;
using Common.Service.Pager.Models;
using Common.Service.Service;
using WELBEZO.Data.Dtos.Flow;
using WELBEZO.Data.Entities.Flow;
using WELBEZO.Data.Services.Flow.Interfaces;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace WELBEZO.Data.Services.Flow;

public class TaskTemplateActionService : AuditService<
     FrameContext,
    TaskTemplateActionEntity,
    TaskTemplateActionDto>,
    ITaskTemplateActionService
{
    public TaskTemplateActionService(IRepository<FrameContext, TaskTemplateActionEntity> repository, IValidator<TaskTemplateActionDto> validator) : base(repository, validator)
    {
    }

    public Task<IPage<TaskTemplateActionDto>> ToPageAsync(string taskTemplateProcessId, Page page)
    {
        // Filters by the owning process only; no ordering is added here before paging.
        return Set().Where(e => e.TaskTemplateProcessId == taskTemplateProcessId).ToPageAsync(page);
    }


    public override List<TaskTemplateActionDto> ToList(Expression<Func<TaskTemplateActionDto, bool>> whereExpressionDto)
    {
        // Id breaks ties, so two actions that both have SortNumber 1 always come back in Id order.
        return Set().Where(whereExpressionDto).OrderBy(e => e.SortNumber).ThenBy(e => e.Id).ToList();
    }

    public override Task<List<TaskTemplateActionDto>> ToListAsync(Expression<Func<TaskTemplateActionDto, bool>> whereExpressionDto)
    {
        return Set().Where(whereExpressionDto).OrderBy(e => e.SortNumber).ThenBy(e => e.Id).ToListAsync();
    }
}
