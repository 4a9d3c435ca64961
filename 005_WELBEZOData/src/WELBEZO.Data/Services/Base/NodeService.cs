/*
 * Reads, updates and pages node records through the repository inherited from the audit service
 * base. Entity reads share one query builder that filters without change tracking and eagerly
 * loads the node's many related collections. Model reads map a predicate written against the model
 * into an entity predicate, run the entity read, then map the results back. Update methods map
 * models to entities and pass them to the repository, returning its count. Relation lookups filter
 * by a single node Id and project one navigation straight into DTOs instead of loading the whole
 * graph.
 */
using WELBEZO.Data.Dtos.Base;
using WELBEZO.Data.Entities.Base;
using WELBEZO.Data.Entities.Data;
using WELBEZO.Data.Entities.Flow;
using System.Linq.Expressions;
using Common.Mapping;
using Common.Service.Pager;
using Common.Service.Pager.Models;
using Common.Frame.Contexts;
using Common.Service.Service;
using Common.Service.Services.Interfaces;
using Microsoft.EntityFrameworkCore;
using Common.EntityFramework.Extensions;
using WELBEZO.Data.Services.Base.Interfaces;
using FluentValidation;
using Common.EntityFramework.Services.Interfaces;

namespace WELBEZO.Data.Services.Base;


/// <summary>
/// Node业务类
/// </summary>
public class NodeService : AuditService<FrameContext, NodeEntity, NodeDto>, INodeService
{
    /// <summary>
    /// 构造方法
    /// </summary>
    /// <param name="repository"></param>
    /// <param name="validator"></param>
    public NodeService(IRepository<FrameContext, NodeEntity> repository, IValidator<NodeDto> validator) : base(repository, validator)
    {
    }

    #region [ 实体 ]

    /// <summary>
    /// 获取集合
    /// </summary> 
    /// <param name="whereExpression">lamdba表达式</param> 
    /// <returns>集合</returns>
    public List<NodeEntity> GetEntities(Expression<Func<NodeEntity, bool>> whereExpression)
    {
        // Sorting by CreateAt and then Id keeps the order stable when several nodes share a
        // creation time.
        return CreateNodeQuery(whereExpression).OrderBy(x=>x.CreateAt).ThenBy(x=>x.Id).ToList();
    }

    /// <summary>
    /// 获取实体
    /// </summary>
    /// <param name="whereExpression">lamdba表达式</param> 
    /// <returns>实体</returns>
    public NodeEntity? GetEntity(Expression<Func<NodeEntity, bool>> whereExpression)
    {
        // No ordering is applied before FirstOrDefault, so when several nodes match, the database
        // decides which one comes back; null means no match.
        return CreateNodeQuery(whereExpression).FirstOrDefault();
    }

    /// <summary>
    /// 创建节点查询
    /// </summary>
    /// <param name="whereExpression"></param>
    /// <returns></returns>
    private IQueryable<NodeEntity> CreateNodeQuery(Expression<Func<NodeEntity, bool>> whereExpression)
    {
        // AsNoTracking means the returned graph is detached from the context, so edits only reach
        // the database through UpdateEntity or UpdateEntities. The predicate filters root nodes
        // only; each Include then loads every related row for those nodes. These include zone
        // links with their zones, actions with their parameters, both edge directions, every car
        // relation and task processes.
        var query = Repository.Set()
            .AsNoTracking()
            .Where(whereExpression)
            .Include(e => e.ZoneNodes).ThenInclude(e => e.Zone)
            .Include(e => e.Standbys)
            .Include(e => e.Charges)
            .Include(e => e.Avoids)
            .Include(e => e.OccupyCar)
            .Include(e => e.NodePosition)
            .Include(e => e.NodeActions).ThenInclude(e => e.NodeActionParameters)
            .Include(e => e.NodeExtends)
            .Include(e => e.EdgeStartNodes)
            .Include(e => e.EdgeEndNodes)
            .Include(e => e.CarPrevNodes)
            .Include(e => e.CarCurrNodes)
            .Include(e => e.CarNextNodes)
            .Include(e => e.CarStartNodes)
            .Include(e => e.CarEndNodes)
            .Include(e => e.CarNodes)
            .Include(e => e.TaskTemplateProcesses)
            .Include(e => e.TaskInstanceProcesses);

        // The query is returned unexecuted so each caller adds its own ordering and
        // materialization.
        return query;
    }

    #endregion

    #region [ 模型 ]

    /// <summary>
    /// 获取集合
    /// </summary> 
    /// <param name="whereExpression">lamdba表达式</param> 
    /// <returns>集合</returns>
    public List<Models.Base.Node> GetModels(Expression<Func<Models.Base.Node, bool>> whereExpression)
    {
        // The mapped expression is handed to the queryable Where, so the filter becomes part of
        // the database query rather than being applied to loaded rows.
        var entities = GetEntities(whereExpression.Map<Expression<Func<NodeEntity, bool>>>());
        // Because GetEntities ends in ToList, an empty list, not null, reaches the mapper when
        // nothing matches.
        return entities.Map<List<Models.Base.Node>>(options => options.OverwriteNulls());
    }

    /// <summary>
    /// 获取模型
    /// </summary>
    /// <param name="whereExpression">lamdba表达式</param> 
    /// <returns>模型</returns>
    public Models.Base.Node? GetModel(Expression<Func<Models.Base.Node, bool>> whereExpression)
    {
        var entity = GetEntity(whereExpression.Map<Expression<Func<NodeEntity, bool>>>());
        // entity is null when no node matches, and that null is passed to Map unchanged.
        return entity.Map<Models.Base.Node>(options => options.OverwriteNulls());
    }

    /// <summary>
    /// 更新集合
    /// </summary>
    /// <param name="entities">集合</param>
    /// <returns>成功条数</returns>
    public int UpdateEntities(List<NodeEntity> entities)
    {
        // Returns whatever count the repository reports for the update.
        return Repository.Update(entities);
    }

    /// <summary>
    /// 更新实体
    /// </summary>
    /// <param name="entity">实体</param> 
    /// <returns>成功条数</returns>
    public int UpdateEntity(NodeEntity entity)
    {
        return Repository.Update(entity);
    }

    /// <summary>
    /// 更新集合
    /// </summary>
    /// <param name="models">集合</param>
    /// <returns>成功条数</returns>
    public int UpdateModels(List<Models.Base.Node> models)
    {
        // Each model is mapped into a new entity, so the update sends the mapped values rather
        // than changes to an entity already loaded by this service.
        return UpdateEntities(models.Map<List<NodeEntity>>());
    }

    /// <summary>
    /// 更新模型
    /// </summary>
    /// <param name="model">模型</param> 
    /// <returns>成功条数</returns>
    public int UpdateModel(Models.Base.Node model)
    {
        return UpdateEntity(model.Map<NodeEntity>());
    }

    #endregion

    #region [ 页列表 ]

    /// <summary>
    /// 获取页列表
    /// </summary>  
    /// <param name="page">分页对象</param>
    /// <returns>页列表</returns>
    public async Task<IPage<NodeDto>> SelectGetPageAsync(Page page)
    {
        // Only nodes with IsEnable set are paged; this goes through the service's own Set, not
        // Repository.Set.
        return await Set().Where(e => e.IsEnable).ToPageAsync(page);
    }

    #endregion

    #region [ 关联查询 ]

    /// <summary>
    /// 获取区域树
    /// </summary>
    /// <param name="nodeDto">Node传输对象</param>
    /// <returns></returns>
    public List<ZoneDto> GetZones(NodeDto nodeDto)
    {
        // Only the Id of nodeDto is used; link rows are flattened and replaced by their Zone, so
        // an unknown Id or a node without zones gives an empty list.
        return Repository.Set().AsNoTracking().Where(e => e.Id == nodeDto.Id)
                 .SelectMany(e => e.ZoneNodes.AsEnumerable())
                 .Select(e => e.Zone)
                 .ProjectTo<ZoneDto>()
                 .ToList();
    }

    /// <summary>
    /// 获节点位置
    /// </summary>
    /// <param name="nodeDto">Node传输对象</param>
    /// <returns></returns>
    public NodePositionDto? GetNodePosition(NodeDto nodeDto)
    {
        // FirstOrDefault returns null when no node has this Id.
        return Repository.Set().AsNoTracking().Where(e => e.Id == nodeDto.Id)
                 .Select(e => e.NodePosition!)
                 .ProjectTo<NodePositionDto>()
                 .FirstOrDefault();
    }

    /// <summary>
    /// 获取动作
    /// </summary>
    /// <param name="nodeDto">Node传输对象</param>
    /// <returns></returns>
    public List<NodeActionDto> GetActions(NodeDto nodeDto)
    {
        return Repository.Set().AsNoTracking().Where(e => e.Id == nodeDto.Id)
                 .SelectMany(e => e.NodeActions.AsEnumerable())
                 .ProjectTo<NodeActionDto>()
                 .ToList();
    }

    /// <summary>
    /// 获取动作参数
    /// </summary>
    /// <param name="nodeDto">Node传输对象</param>
    /// <returns></returns>
    public List<NodeActionParameterDto> GetActionParameters(NodeDto nodeDto)
    {
        // The two SelectMany steps flatten every action of the node and then every parameter of
        // those actions into one list, without grouping by action.
        return Repository.Set().AsNoTracking().Where(e => e.Id == nodeDto.Id)
                 .SelectMany(e => e.NodeActions.AsEnumerable())
                 .SelectMany(e => e.NodeActionParameters.AsEnumerable())
                 .ProjectTo<NodeActionParameterDto>()
                 .ToList();
    }

    /// <summary>
    /// 获取动作参数
    /// </summary>
    /// <param name="nodeActionDto">NodeAction传输对象</param>
    /// <returns></returns>
    public List<NodeActionParameterDto> GetActionParameters(NodeActionDto nodeActionDto)
    {
        // Actions are not part of the node set, so this overload queries the action table through
        // the DbContext and filters by the action's Id.
        return Repository.DbContext.Set<NodeActionEntity>().AsNoTracking().Where(e => e.Id == nodeActionDto.Id)
                 .SelectMany(e => e.NodeActionParameters.AsEnumerable())
                 .ProjectTo<NodeActionParameterDto>()
                 .ToList();
    }

    /// <summary>
    /// 获取扩展
    /// </summary>
    /// <param name="nodeDto">Node传输对象</param>
    /// <returns></returns>
    public List<NodeExtendDto> GetExtends(NodeDto nodeDto)
    {
        // Same single-node pattern as GetActions, projecting the node's extension rows.
        return Repository.Set().AsNoTracking().Where(e => e.Id == nodeDto.Id)
                 .SelectMany(e => e.NodeExtends.AsEnumerable())
                 .ProjectTo<NodeExtendDto>()
                 .ToList();
    }

    #endregion
}
