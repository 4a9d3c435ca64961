/*
 * Reads and updates standby records and manages their links to cars through CarStandbyEntity join
 * rows. Entity reads share one untracked query that filters by a caller's predicate and loads
 * related data. Model methods map predicates and results between Standby and StandbyEntity and
 * then call the entity methods. Car paging and listing go from one standby through its join rows
 * to the cars, and adding or removing links is handed to CarService helpers scoped to one standby
 * id.
 */
using Common.EntityFramework.Extensions;
using Common.EntityFramework.Services.Interfaces;
using Common.Frame.Contexts;
using Common.Mapping;
using Common.Service.Pager;
using Common.Service.Pager.Models;
using Common.Service.Service;
using WELBEZO.Data.Dtos.Data;
using WELBEZO.Data.Entities.Data;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Services.Data.Interfaces;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using System.Linq;

namespace WELBEZO.Data.Services.Data
{
    public class StandbyService : AuditService<FrameContext, StandbyEntity, StandbyDto>, IStandbyService
    {
        public StandbyService(IRepository<FrameContext, StandbyEntity> repository, IValidator<StandbyDto> validator) : base(repository, validator)
        {
        }

        /// <summary>
        /// Sorting by CreateAt and then Id keeps the order stable when timestamps are equal; a
        /// predicate that matches nothing gives an empty list.
        /// </summary>
        public List<StandbyEntity> GetEntities(Expression<Func<StandbyEntity, bool>> whereExpression)
        {
            return CreateStandbyQuery(whereExpression)
                .OrderBy(e => e.CreateAt)
                .ThenBy(e => e.Id)
                .ToList();
        }

        /// <summary>
        /// No ordering is applied, so when several rows match, which one comes back is not fixed;
        /// when none match the result is null.
        /// </summary>
        public StandbyEntity GetEntity(Expression<Func<StandbyEntity, bool>> whereExpression)
        {
            return CreateStandbyQuery(whereExpression)
                .FirstOrDefault();
        }

        /// <summary>
        /// 基础查询
        /// </summary>
        private IQueryable<StandbyEntity> CreateStandbyQuery(Expression<Func<StandbyEntity, bool>> whereExpression)
        {
            // AsNoTracking leaves the results detached from the context, so edits persist only
            // through UpdateEntity or UpdateEntities. The Include chains load Node with its
            // OccupyCar and each CarStandby with its Car in the same query.
            return Repository
                .Set<StandbyEntity>()
                .AsNoTracking()
                .Where(whereExpression)
                .Include(e => e.Node)
                    .ThenInclude(e => e.OccupyCar)
                .Include(e => e.CarStandbys)
                    .ThenInclude(e => e.Car);
        }

        public List<Standby> GetModels(Expression<Func<Standby, bool>> whereExpression)
        {
            // The model predicate is mapped to an entity predicate, so the filter still goes into
            // the query rather than running after loading.
            return GetEntities(whereExpression.Map<Expression<Func<StandbyEntity, bool>>>())
                .Map<List<Standby>>(options => options.OverwriteNulls());
        }

        public Standby GetModel(Expression<Func<Standby, bool>> whereExpression)
        {
            return GetEntity(whereExpression.Map<Expression<Func<StandbyEntity, bool>>>())
                .Map<Standby>(options => options.OverwriteNulls());
        }

        public int UpdateEntities(List<StandbyEntity> entities)
        {
            return Repository.Update(entities);
        }

        public int UpdateEntity(StandbyEntity entity)
        {
            return Repository.Update(entity);
        }

        public int UpdateModels(List<Standby> models)
        {
            return UpdateEntities(models.Map<List<StandbyEntity>>());
        }

        public int UpdateModel(Standby model)
        {
            return UpdateEntity(model.Map<StandbyEntity>());
        }

        #region 查询备勤人员分页
        /// <summary>
        /// 查询备勤人员分页
        /// </summary>
        public Task<IPage<StandbyDto>> SelectGetPageAsync(Page page)
        {
            // Only standby records whose IsEnable is true appear in the page.
            return Set().Where(e => e.IsEnable)
                .ToPageAsync(page);
        }
        #endregion

        #region 查询相关车辆分页
        /// <summary>
        /// 查询相关车辆分页
        /// </summary>
        public async Task<IPage<CarDto>> CarGetPageAsync(string keyValue, Page page)
        {
            // Goes from the matching standby through its join rows to their cars and projects to
            // CarDto before paging; an unknown keyValue yields an empty page.
            return await Repository.Set<StandbyEntity>()
                         .AsNoTracking()
                         .Where(e => e.Id == keyValue)
                         .SelectMany(e => e.CarStandbys)
                         .Select(e => e.Car)
                         .ProjectTo<CarDto>()
                         .ToPageAsync(page);
        }
        #endregion

        #region 添加相关车辆
        /// <summary>
        /// 添加相关车辆
        /// </summary>
        public async Task<int> CarAddAsync(string keyValue, List<string> carIds)
        {
            // Existing links are scoped to keyValue and compared by CarId; the factory builds a
            // new join row pairing this standby with a car id.
            return await CarService.AddLinksAsync(
                 Repository.GetRepository<CarStandbyEntity>(),
                 carIds,
                 carIds,
                 e => e.StandbyId == keyValue,
                 e => e.CarId,
                 (id) => new CarStandbyEntity
                 {
                     StandbyId = keyValue,
                     CarId = id
                 }
             );
        }
        #endregion

        #region 移除相关信息
        /// <summary>
        /// 移除相关车辆
        /// </summary>
        public async Task<int> CarDeleteAsync(string keyValue, List<string> carIds)
        {
            // The factory takes a list of car ids and matches only this standby's join rows whose
            // CarId is in it, so other standbys' links are not touched.
            return await CarService.DeleteLinksAsync(
                Repository.GetRepository<CarStandbyEntity>(),
                carIds,
                carIds,
                ids => e => e.StandbyId == keyValue && ids.Contains(e.CarId)
            );
        }
        #endregion

        /// <summary>
        /// 根据备勤信息Dto获取相关车辆
        /// </summary>
        public List<CarDto> GetCars(StandbyDto standbyDto)
        {
            // Does the same walk as CarGetPageAsync without paging, keyed by the DTO's Id; a
            // standby with no links gives an empty list.
            return Repository.Set<StandbyEntity>()
                .AsNoTracking()
                .Where(e => e.Id == standbyDto.Id)
                .SelectMany(e => e.CarStandbys)
                .Select(e => e.Car)
                .ProjectTo<CarDto>()
                .ToList();
        }
    }
}
