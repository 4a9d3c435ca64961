/*
 * Serves task instance process records as DTOs on top of an audited service base. Reads start from
 * Set, which projects entities to untracked DTOs and leaves the actions member unmapped; paging
 * and list queries filter that projection. Single-key and DTO deletes narrow to key-list
 * overloads. Predicate deletes, including both ExecuteDelete variants, go through
 * DeleteAsync(predicate) to the runtime store helper with the context, the deletable rows and
 * their TaskInstanceId.
 */
using System.Linq.Expressions;
using Common.EntityFramework.Extensions;
using Common.EntityFramework.Services.Interfaces;
using Common.Frame.Contexts;
using Common.Mapping;
using Common.Service.Pager;
using Common.Service.Pager.Models;
using Common.Service.Service;
using WELBEZO.Data.Dtos.Flow;
using WELBEZO.Data.Entities.Flow;
using WELBEZO.Data.Services.Flow.Interfaces;
using WELBEZO.Data.Services.Runtime;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace WELBEZO.Data.Services.Flow;

public class TaskInstanceProcessService(IRepository<FrameContext, TaskInstanceProcessEntity> repository, IValidator<TaskInstanceProcessDto> validator) :
    AuditService<FrameContext, TaskInstanceProcessEntity, TaskInstanceProcessDto>(repository, validator), ITaskInstanceProcessService
{
    /// <summary>
    /// Member name passed to the projection's Ignore option, so Set never fills that member.
    /// </summary>
    private const string Actions = "TaskInstanceActions";

    #region Query

    public override IQueryable<TaskInstanceProcessDto> Set()
    {
        return Repository.Set()
            .AsNoTracking()
            .ProjectTo<TaskInstanceProcessDto>(options => options.Ignore(Actions));
    }

    #endregion Query

    #region Delete

    public override int Delete(string keyValue)
    {
        return Delete([keyValue]);
    }

    public override Task<int> DeleteAsync(string keyValue)
    {
        return DeleteAsync([keyValue]);
    }

    public override int Delete(TaskInstanceProcessDto dto)
    {
        return Delete(dto.Id);
    }

    public override Task<int> DeleteAsync(TaskInstanceProcessDto dto)
    {
        return DeleteAsync(dto.Id);
    }

    public override int Delete(List<TaskInstanceProcessDto> dtos)
    {
        return Delete(dtos.Select(dto => dto.Id).ToList());
    }

    public override Task<int> DeleteAsync(List<TaskInstanceProcessDto> dtos)
    {
        return DeleteAsync(dtos.Select(dto => dto.Id).ToList());
    }

    /// <summary>
    /// Blocks on the async predicate delete so both variants share one path.
    /// </summary>
    public override int Delete(Expression<Func<TaskInstanceProcessDto, bool>> predicate)
    {
        return DeleteAsync(predicate).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Passes the repository context, the rows chosen by Deletable, the TaskInstanceId selector and
    /// false to the runtime store helper, and returns its count.
    /// </summary>
    public override Task<int> DeleteAsync(Expression<Func<TaskInstanceProcessDto, bool>> predicate)
    {
        return RuntimeStoreService.DeleteChildrenAsync<TaskInstanceProcessEntity>(Repository.DbContext, Deletable(predicate), each => each.TaskInstanceId, false);
    }

    /// <summary>
    /// Overridden so a bulk delete request takes the same predicate path instead of a separate
    /// execute-delete.
    /// </summary>
    public override int ExecuteDelete(Expression<Func<TaskInstanceProcessDto, bool>> predicate)
    {
        return Delete(predicate);
    }

    public override Task<int> ExecuteDeleteAsync(Expression<Func<TaskInstanceProcessDto, bool>> predicate)
    {
        return DeleteAsync(predicate);
    }

    #endregion Delete

    #region Page

    /// <summary>
    /// Filters the untracked projection to one task instance's processes before paging. No ordering
    /// is applied here.
    /// </summary>
    public Task<IPage<TaskInstanceProcessDto>> ToPageAsync(string taskInstanceId, Page page)
    {
        return Set()
            .Where(each => each.TaskInstanceId == taskInstanceId)
            .ToPageAsync(page);
    }

    #endregion Page

    #region Select

    /// <summary>
    /// Ordering by SortNumber then Id makes ties stable: rows with SortNumber 1 and ids "b" and "a"
    /// come back as "a", then "b".
    /// </summary>
    public override List<TaskInstanceProcessDto> ToList(Expression<Func<TaskInstanceProcessDto, bool>> whereExpressionDto)
    {
        return Set()
            .Where(whereExpressionDto)
            .OrderBy(each => each.SortNumber).ThenBy(each => each.Id)
            .ToList();
    }

    public override Task<List<TaskInstanceProcessDto>> ToListAsync(Expression<Func<TaskInstanceProcessDto, bool>> whereExpressionDto)
    {
        return Set()
            .Where(whereExpressionDto)
            .OrderBy(each => each.SortNumber).ThenBy(each => each.Id)
            .ToListAsync();
    }

    #endregion Select
}
