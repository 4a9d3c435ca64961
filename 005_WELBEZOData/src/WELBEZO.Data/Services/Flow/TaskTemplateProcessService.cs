/*
 * Reads task template processes, either a page of those belonging to one template or a filtered
 * list ordered by SortNumber. All queries start from the base class's Set(), and only the two list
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

public class TaskTemplateProcessService : AuditService<
     FrameContext,
    TaskTemplateProcessEntity,
    TaskTemplateProcessDto>,
    ITaskTemplateProcessService
{
    public TaskTemplateProcessService(IRepository<FrameContext, TaskTemplateProcessEntity> repository, IValidator<TaskTemplateProcessDto> validator) : base(repository, validator)
    {
    }

    public Task<IPage<TaskTemplateProcessDto>> ToPageAsync(string taskTemplateId, Page page)
    {
        // Filters by the parent template only; paging receives the rows without any ordering.
        return Set().Where(e => e.TaskTemplateId == taskTemplateId).ToPageAsync(page);
    }


    public override List<TaskTemplateProcessDto> ToList(Expression<Func<TaskTemplateProcessDto, bool>> whereExpressionDto)
    {
        // Id breaks SortNumber ties, which keeps list order the same between calls.
        return Set().Where(whereExpressionDto).OrderBy(e => e.SortNumber).ThenBy(e => e.Id).ToList();
    }

    public override Task<List<TaskTemplateProcessDto>> ToListAsync(Expression<Func<TaskTemplateProcessDto, bool>> whereExpressionDto)
    {
        return Set().Where(whereExpressionDto).OrderBy(e => e.SortNumber).ThenBy(e => e.Id).ToListAsync();
    }
}
