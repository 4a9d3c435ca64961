/*
 * Reads task templates untracked, with their car type, processes, actions, parameters, edges with
 * start and end nodes, and nodes, all through one private query. The entity methods apply an
 * entity predicate to that query. GetModels and GetModel first map a model predicate to an entity
 * predicate, reuse the same path, then map the entities back to TaskTemplate models.
 */
using WELBEZO.Data.Dtos.Flow;
using WELBEZO.Data.Entities.Flow;
using WELBEZO.Data.Services.Flow.Interfaces;
using Common.Frame.Contexts;
using Common.EntityFramework;
using Common.EntityFramework.Extensions;
using Common.EntityFramework.Services.Interfaces;
using Common.Mapping;
using Common.Service.Service;
using FluentValidation;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;

namespace WELBEZO.Data.Services.Flow;

public class TaskTemplateService : AuditService<FrameContext, TaskTemplateEntity, TaskTemplateDto>, ITaskTemplateService
{
    public TaskTemplateService(IRepository<FrameContext, TaskTemplateEntity> repository, IValidator<TaskTemplateDto> validator) : base(repository, validator)
    {
    }

    /// <summary>
    /// 获取实体列表
    /// </summary>
    /// <param name="whereExpression"></param>
    /// <returns></returns>
    public List<TaskTemplateEntity> GetEntities(Expression<Func<TaskTemplateEntity, bool>> whereExpression)
    {
        // ToList runs the query once; a predicate that matches nothing yields an empty list rather
        // than null.
        return CreateTaskTemplateQuery(whereExpression)
            .ToList();
    }

    /// <summary>
    /// 获取实体
    /// </summary>
    /// <param name="whereExpression"></param>
    /// <returns></returns>
    public TaskTemplateEntity? GetEntity(Expression<Func<TaskTemplateEntity, bool>> whereExpression)
    {
        // Because the query is ordered by CreateAt then Id, this returns the earliest-created
        // match, with Id breaking ties, or null when none match.
        return CreateTaskTemplateQuery(whereExpression)
        .FirstOrDefault();
    }

    /// <summary>
    /// 构建
    /// </summary>
    /// <param name="whereExpression"></param>
    /// <returns></returns>
    private IQueryable<TaskTemplateEntity> CreateTaskTemplateQuery(Expression<Func<TaskTemplateEntity, bool>> whereExpression)
    {
        // AsNoTracking leaves the loaded graph untracked by the context. The filtered includes
        // sort processes, and each process's actions, by SortNumber then Id; parameters keep no
        // set order. TaskTemplateProcesses is included again so that each path restarts at the
        // root, which loads the edge with its start and end nodes, and the node, on the same
        // processes.
        var db = Repository.Set()
        .AsNoTracking()
        .Where(whereExpression)
        .OrderBy(e => e.CreateAt)
        .ThenBy(e => e.Id)

        .Include(e => e.CarType)

        .Include(e => e.TaskTemplateProcesses
        .OrderBy(e => e.SortNumber)
        .ThenBy(e => e.Id))

        .ThenInclude(e => e.TaskTemplateActions
            .OrderBy(e => e.SortNumber)
            .ThenBy(e => e.Id))

        .ThenInclude(e => e.TaskTemplateParameters)

        .Include(e => e.TaskTemplateProcesses)
        .ThenInclude(e => e.Edge)
        .ThenInclude(e => e.StartNode)

        .Include(e => e.TaskTemplateProcesses)
        .ThenInclude(e => e.Edge)
        .ThenInclude(e => e.EndNode)

        .Include(e => e.TaskTemplateProcesses)
        .ThenInclude(e => e.Node);

        return db;
    }


    /// <summary>
    /// 获取模型列表
    /// </summary>
    /// <param name="whereExpression"></param>
    /// <returns></returns>
    public List<WELBEZO.Data.Models.Flow.TaskTemplate> GetModels(Expression<Func<WELBEZO.Data.Models.Flow.TaskTemplate, bool>> whereExpression)
    {
        // The model predicate becomes an entity predicate, so the filter goes into the database
        // query; OverwriteNulls is passed as an option when mapping the result list.
        return GetEntities(whereExpression.Map<Expression<Func<TaskTemplateEntity, bool>>>())
        .Map<List<WELBEZO.Data.Models.Flow.TaskTemplate>>(options => options.OverwriteNulls());
    }

    /// <summary>
    /// 获取模型
    /// </summary>
    /// <param name="whereExpression"></param>
    /// <returns></returns>
    public WELBEZO.Data.Models.Flow.TaskTemplate? GetModel(Expression<Func<WELBEZO.Data.Models.Flow.TaskTemplate, bool>> whereExpression)
    {
        return GetEntity(whereExpression.Map<Expression<Func<TaskTemplateEntity, bool>>>())
        .Map<WELBEZO.Data.Models.Flow.TaskTemplate?>(options => options.OverwriteNulls());
    }


}
