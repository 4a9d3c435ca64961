/*
 * Reads and updates zone records through the injected repository. Entity reads run without change
 * tracking, filter by the caller's predicate and eagerly load each zone's zone-node links with
 * their nodes, plus its zone extends. Model reads map the model predicate to an entity predicate,
 * run the entity read, then map the results back with null overwriting on. Model updates map to
 * entities and return the repository's integer result. The node and extend lookups project rows
 * straight into DTOs inside the query instead of loading zone entities.
 */
using Common.EntityFramework.Extensions;
using Common.EntityFramework.Services.Interfaces;
using Common.Frame.Contexts;
using Common.Mapping;
using Common.Service.Pager;
using Common.Service.Pager.Models;
using Common.Service.Service;
using WELBEZO.Data.Dtos.Base;
using WELBEZO.Data.Entities.Base;
using WELBEZO.Data.Models.Base;
using WELBEZO.Data.Services.Base.Interfaces;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace WELBEZO.Data.Services.Base
{
    /// <summary>
    /// 区域服务类，负责区域数据访问与查询操作。
    /// </summary>
    public class ZoneService : AuditService<FrameContext, ZoneEntity, ZoneDto>, IZoneService
    {
        /// <summary>
        /// 初始化区域服务实例，并注入仓储对象与校验对象。
        /// </summary>
        public ZoneService(IRepository<FrameContext, ZoneEntity> repository, IValidator<ZoneDto> validator) : base(repository, validator)
        {
        }

        /// <summary>
        /// 按查询条件获取区域实体列表。
        /// </summary>
        public List<ZoneEntity> GetEntities(Expression<Func<ZoneEntity, bool>> whereExpression)
            => CreateZoneQuery(whereExpression)
                .OrderBy(e=>e.CreateAt).ThenBy(e=>e.Id)
                .ToList();

        /// <summary>
        /// 按查询条件获取单个区域实体。
        /// </summary>
        public ZoneEntity? GetEntity(Expression<Func<ZoneEntity, bool>> whereExpression)
            => CreateZoneQuery(whereExpression)
                .FirstOrDefault();

        /// <summary>
        /// 创建包含区域节点与区域扩展的区域查询。
        /// </summary>
        private IQueryable<ZoneEntity> CreateZoneQuery(Expression<Func<ZoneEntity, bool>> whereExpression)
            => Repository.Set()
                .AsNoTracking()
                .Where(whereExpression)
                .Include(e => e.ZoneNodes).ThenInclude(e => e.Node)
                .Include(e => e.ZoneExtends);

        /// <summary>
        /// 按查询条件获取区域模型列表。
        /// </summary>
        public List<Zone> GetModels(Expression<Func<Zone, bool>> whereExpression)
            => Mapper.Map<List<Zone>>(GetEntities(Mapper.Map<Expression<Func<ZoneEntity, bool>>>(whereExpression)), options => options.OverwriteNulls());

        /// <summary>
        /// 按查询条件获取单个区域模型。
        /// </summary>
        public Zone? GetModel(Expression<Func<Zone, bool>> whereExpression)
            => Mapper.Map<Zone>(GetEntity(Mapper.Map<Expression<Func<ZoneEntity, bool>>>(whereExpression)), options => options.OverwriteNulls());

        /// <summary>
        /// 批量更新区域实体。
        /// </summary>
        public int UpdateEntities(List<ZoneEntity> entities)
            => Repository.Update(entities);

        /// <summary>
        /// 更新单个区域实体。
        /// </summary>
        public int UpdateEntity(ZoneEntity entity)
            => Repository.Update(entity);

        /// <summary>
        /// 批量更新区域模型。
        /// </summary>
        public int UpdateModels(List<Zone> models)
            => UpdateEntities(Mapper.Map<List<ZoneEntity>>(models));

        /// <summary>
        /// 更新单个区域模型。
        /// </summary>
        public int UpdateModel(Zone model)
            => UpdateEntity(Mapper.Map<ZoneEntity>(model));

        /// <summary>
        /// Selects the zone whose Id equals keyValue and flattens its zone-node links to their
        /// nodes. It projects them to NodeDto and hands that query to ToPageAsync with the given
        /// page. An id that matches no zone leaves the query with no rows.
        /// </summary>
        public Task<IPage<NodeDto>> NodeToPageAsync(string keyValue, Page page)
            => Repository.Set().AsNoTracking()
                .Where(e => e.Id == keyValue)
                .SelectMany(e => e.ZoneNodes)
                .Select(e => e.Node)
                .ProjectTo<NodeDto>()
                .ToPageAsync(page);

        /// <summary>
        /// Follows the same query path as NodeToPageAsync but returns every node of the zone in one
        /// list. Only zoneDto.Id is read from the argument.
        /// </summary>
        public List<NodeDto> GetNodes(ZoneDto zoneDto)
            => Repository.Set().AsNoTracking()
                .Where(e => e.Id == zoneDto.Id)
                .SelectMany(e => e.ZoneNodes)
                .Select(e => e.Node)
                .ProjectTo<NodeDto>()
                .ToList();

        /// <summary>
        /// Flattens the zone's ZoneExtends rather than its nodes, keyed only by zoneDto.Id.
        /// </summary>
        public List<ZoneExtendDto> GetExtends(ZoneDto zoneDto)
            => Repository.Set().AsNoTracking()
               .Where(e => e.Id == zoneDto.Id)
               .SelectMany(e => e.ZoneExtends)
               .ProjectTo<ZoneExtendDto>()
               .ToList();
    }
}
