/*
 * Reads task template parameters, either a page of those belonging to one action or a filtered
 * list with the newest first. All queries start from the base class's Set(), and only the two list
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

public class TaskTemplateParameterService : AuditService<
     FrameContext,
    TaskTemplateParameterEntity,
    TaskTemplateParameterDto>,
    ITaskTemplateParameterService
{
    public TaskTemplateParameterService(IRepository<FrameContext, TaskTemplateParameterEntity> repository, IValidator<TaskTemplateParameterDto> validator) : base(repository, validator)
    {
    }

    public Task<IPage<TaskTemplateParameterDto>> ToPageAsync(string taskTemplateActionId, Page page)
    {
        // The parameter links to its action through ActionId, and no ordering is applied before
        // paging.
        return Set().Where(e => e.ActionId == taskTemplateActionId).ToPageAsync(page);
    }


    public override List<TaskTemplateParameterDto> ToList(Expression<Func<TaskTemplateParameterDto, bool>> whereExpressionDto)
    {
        // Descending CreateAt puts the most recently created parameter first, and rows with equal
        // CreateAt have no tie-break here.
        return Set().Where(whereExpressionDto).OrderByDescending(e => e.CreateAt).ToList();
    }

    public override Task<List<TaskTemplateParameterDto>> ToListAsync(Expression<Func<TaskTemplateParameterDto, bool>> whereExpressionDto)
    {
        return Set().Where(whereExpressionDto).OrderByDescending(e => e.CreateAt).ToListAsync();
    }
}
