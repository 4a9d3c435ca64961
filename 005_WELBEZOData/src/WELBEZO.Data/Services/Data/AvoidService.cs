/*
 * Provides reads, updates and car-link management for "avoid" records on top of the AuditService
 * base. The read methods build one no-tracking query through CreateAvoidQuery, which eagerly loads
 * the node, its occupying car and the linked cars. Model-level methods map the caller's Avoid
 * predicate onto AvoidEntity, run the entity method, then map the results back, so both layers
 * share the same query and ordering. Cars are linked through CarAvoidEntity rows, which the car
 * methods read via the avoid record or add and remove through CarService helpers.
 */
using FluentValidation;
using Common.Mapping;
using Common.Service.Pager.Models;
using Common.Service.Pager;
using WELBEZO.Data.Dtos.Data;
using WELBEZO.Data.Entities.Data;
using WELBEZO.Data.Services.Data.Interfaces;
using System.Linq.Expressions;
using Common.Service.Service;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Common.EntityFramework.Services.Interfaces;
using Common.EntityFramework.Extensions;
using Common.Frame.Contexts;
using WELBEZO.Data.Models.Data;

namespace WELBEZO.Data.Services.Data
{
    /// <summary>
    /// 禁行服务
    /// </summary>
    public class AvoidService : AuditService<FrameContext, AvoidEntity, AvoidDto>, IAvoidService
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="repository">仓储</param>
        /// <param name="validator">验证器</param>
        public AvoidService(IRepository<FrameContext, AvoidEntity> repository, IValidator<AvoidDto> validator) : base(repository, validator) { }

        #region 同步
        #region Entity
        /// <summary>
        /// 获取实体列表
        /// </summary>
        /// <param name="whereExpression">实体表达式</param> 
        /// <returns></returns>
        public List<AvoidEntity> GetEntities(Expression<Func<AvoidEntity, bool>> whereExpression)
        {
            // Sorting by CreateAt alone leaves rows with the same timestamp in no fixed order, so
            // Id is added as a tie-breaker to keep the list stable between calls.
            return CreateAvoidQuery(whereExpression).OrderBy(e => e.CreateAt).ThenBy(e => e.Id).ToList();
        }

        /// <summary>
        /// 获取一个实体
        /// </summary>
        /// <param name="whereExpression">实体表达式</param> 
        /// <returns></returns>
        public AvoidEntity GetEntity(Expression<Func<AvoidEntity, bool>> whereExpression)
        {
            // No ordering is applied here, so when several rows match, which one comes back is not
            // fixed. When none match, null is returned.
            return CreateAvoidQuery(whereExpression).FirstOrDefault();
        }

        /// <summary>
        /// 创建禁行查询指令
        /// </summary>
        /// <param name="whereExpression">实体条件表达式</param>
        /// <returns></returns>
        private IQueryable<AvoidEntity> CreateAvoidQuery(Expression<Func<AvoidEntity, bool>> whereExpression)
        {
            // AsNoTracking means returned entities are detached from the context, so edits to them
            // only reach the database through UpdateEntity or UpdateEntities. The Include chains
            // load Node with OccupyCar and CarAvoids with Car in the same query, so later mapping
            // can read them without another round trip.
            return Repository.Set().AsNoTracking()
                .Where(whereExpression)
                .Include(e => e.Node).ThenInclude(e => e.OccupyCar)
                .Include(e => e.CarAvoids).ThenInclude(e => e.Car);
        }
        #endregion

        #region 数据模型(Module)
        /// <summary>
        /// 获取数据模型列表
        /// </summary>
        /// <param name="whereExpression">实体条件表达式</param> 
        /// <returns></returns>
        public List<Avoid> GetModels(Expression<Func<Avoid, bool>> whereExpression)
        {
            // The predicate is translated to the entity type before querying, so it can only use
            // Avoid members the mapping knows how to convert. The result keeps the
            // CreateAt-then-Id order of GetEntities.
            return GetEntities(whereExpression.Map<Expression<Func<AvoidEntity, bool>>>()).Map<List<Avoid>>(options => options.OverwriteNulls());
        }

        /// <summary>
        /// 获取一个数据模型
        /// </summary>
        /// <param name="whereExpression">实体条件表达式</param> 
        /// <returns></returns>
        public Avoid GetModel(Expression<Func<Avoid, bool>> whereExpression)
        {
            return GetEntity(whereExpression.Map<Expression<Func<AvoidEntity, bool>>>()).Map<Avoid>(options => options.OverwriteNulls());
        }
        #endregion
        #endregion

        #region 更新禁行
        #region Entity
        /// <summary>
        /// 更新禁行列表
        /// </summary>
        /// <param name="entities">实体列表</param> 
        /// <returns></returns>
        public int UpdateEntities(List<AvoidEntity> entities)
        {
            // Because the read methods return untracked entities, this call, not change tracking,
            // is what writes modified entities back. The returned int comes straight from the
            // repository.
            return Repository.Update(entities);
        }

        /// <summary>
        /// 更新一个禁行
        /// </summary>
        /// <param name="entity">实体</param>
        /// <returns></returns>
        public int UpdateEntity(AvoidEntity entity)
        {
            return Repository.Update(entity);
        }
        #endregion
        #region Model
        /// <summary>
        /// 更新禁行列表
        /// </summary>
        /// <param name="models">数据模型列表</param> 
        /// <returns></returns>
        public int UpdateModels(List<Avoid> models)
        {
            // The models are first mapped to new entities, so only fields the mapping carries over
            // reach the update.
            return UpdateEntities(models.Map<List<AvoidEntity>>());
        }

        /// <summary>
        /// 更新一个禁行
        /// </summary>
        /// <param name="model">数据模型</param>
        /// <returns></returns>
        public int UpdateModel(Avoid model)
        {
            return UpdateEntity(model.Map<AvoidEntity>());
        }
        #endregion
        #endregion

        #region 列表
        /// <summary>
        /// 分页
        /// </summary>
        /// <param name="page">分页信息</param>
        /// <returns></returns>
        public Task<IPage<AvoidDto>> SelectGetPageAsync(Page page)
        {
            // Only enabled records are paged. Disabled ones stay stored but are never offered by
            // this method.
            return Set().Where(e => e.IsEnable).ToPageAsync(page);
        }
        #endregion

        #region 车辆
        /// <summary>
        /// 获取关联车辆
        /// </summary>
        /// <param name="keyValue">主键</param>
        /// <param name="page">分页信息</param>
        /// <returns></returns>
        public Task<IPage<CarDto>> CarGetPageAsync(string keyValue, Page page)
        {
            // The query starts from the single avoid with this key, flattens its link rows and
            // selects each linked car, so an unknown key yields an empty page rather than an
            // error.
            return Repository.Set().AsNoTracking()
                      .Where(e => e.Id == keyValue)
                      .SelectMany(e => e.CarAvoids)
                      .Select(e => e.Car)
                      .ProjectTo<CarDto>()
                      .ToPageAsync(page);
        }

        /// <summary>
        /// 添加车辆
        /// </summary>
        /// <param name="keyValue">主键</param>
        /// <param name="carIds">车辆主键集合</param>
        /// <returns></returns>
        public Task<int> CarAddAsync(string keyValue, List<string> carIds)
        {
            // Links are scoped to this avoid by AvoidId and compared by CarId. New CarAvoidEntity
            // rows are built from the avoid key and each car id.
            return CarService.AddLinksAsync(Repository.GetRepository<CarAvoidEntity>(), carIds, carIds, e => e.AvoidId == keyValue, e => e.CarId, id => new CarAvoidEntity { AvoidId = keyValue, CarId = id });
        }

        /// <summary>
        /// 删除车辆
        /// </summary>
        /// <param name="keyValue">主键</param>
        /// <param name="carIds">车辆主键集合</param>
        /// <returns></returns>
        public Task<int> CarDeleteAsync(string keyValue, List<string> carIds)
        {
            // The filter factory receives an id set and matches only link rows of this avoid whose
            // CarId is in that set, so links to other avoids are never touched.
            return CarService.DeleteLinksAsync(Repository.GetRepository<CarAvoidEntity>(), carIds, carIds, ids => e => e.AvoidId == keyValue && ids.Contains(e.CarId));
        }

        /// <summary>
        /// 获取车辆
        /// </summary>
        /// <param name="avoidDto">禁行 Dto</param>
        /// <returns></returns>
        public List<CarDto> GetCars(AvoidDto avoidDto)
        {
            // Same traversal as CarGetPageAsync, but unpaged and keyed by the DTO's Id. Only that
            // one field of avoidDto is read.
            return Repository.Set().AsNoTracking()
                      .Where(e => e.Id == avoidDto.Id)
                      .SelectMany(e => e.CarAvoids)
                      .Select(e => e.Car)
                      .ProjectTo<CarDto>()
                      .ToList();
        }
        #endregion
    }
}
