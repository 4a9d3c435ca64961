/*
 * Reads and deletes car instant parameter rows through the inherited AuditService as
 * CarInstantParameterDto. Single-key, DTO and DTO-list deletes all collapse into the inherited
 * key-collection delete. Predicate deletes map the DTO predicate onto the entity set and hand
 * matching rows to RuntimeStoreService.DeleteChildrenAsync, keyed directly by each row's ActionId.
 * The Execute variants go to the base predicate delete without that step. Queries use the
 * inherited Set and list ordering, plus a paging method scoped to one action.
 */
using Common.EntityFramework.Services.Interfaces;
using Common.Frame.Contexts;
using Common.Mapping;
using Common.Service.Pager;
using Common.Service.Pager.Models;
using Common.Service.Service;
using WELBEZO.Data.Dtos.Instant;
using WELBEZO.Data.Entities.Instant;
using WELBEZO.Data.Services.Instant.Interfaces;
using WELBEZO.Data.Services.Runtime;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace WELBEZO.Data.Services.Instant
{
    /// <summary>
    /// 说明：CarInstantParameterService 对应的接口服务
    /// </summary>
    public class CarInstantParameterService : AuditService<FrameContext, CarInstantParameterEntity, CarInstantParameterDto>, ICarInstantParameterService
    {
        public CarInstantParameterService(IRepository<FrameContext, CarInstantParameterEntity> repository
            , IValidator<CarInstantParameterDto> validator) : base(repository, validator)
        {
        }

        #region 删除方法
        /// <summary>
        /// 按照实体主键删除(物理删除)
        /// </summary>
        /// <param name="id">实体的主键</param>
        /// <returns>0-失败 1-成功</returns>
        public override int Delete(string id)
        {
            // The one-element collection expression resolves to the inherited key-collection
            // Delete, where every key and DTO delete here ends up.
            return Delete([id]);
        }

        /// <summary>
        /// 按照实体主键删除(物理删除)(异步方法)
        /// </summary>
        /// <param name="id">实体的主键</param>
        /// <returns>0-失败 1-成功</returns>
        public override Task<int> DeleteAsync(string id)
        {
            return DeleteAsync([id]);
        }

        /// <summary>
        /// 实体删除(物理删除)
        /// </summary>
        /// <param name="dto">要删除的实体对象</param>
        /// <returns>0-失败 1-成功</returns>
        public override int Delete(CarInstantParameterDto dto)
        {
            // Deletes by Id only. A null dto throws NullReferenceException when Id is read.
            return Delete(dto.Id);
        }

        /// <summary>
        /// 实体删除(物理删除)(异步方法)
        /// </summary>
        /// <param name="dto">要删除的实体对象</param>
        /// <returns>0-失败 1-成功</returns>
        public override Task<int> DeleteAsync(CarInstantParameterDto dto)
        {
            return DeleteAsync(dto.Id);
        }

        /// <summary>
        /// 实体批量删除(物理删除)
        /// </summary>
        /// <param name="dtos">要删除的实体对象集合</param>
        /// <returns>0-失败 1-成功</returns>
        public override int Delete(List<CarInstantParameterDto> dtos)
        {
            // Maps the DTOs to their Ids. An empty list passes an empty key list, and a null
            // element throws when its Id is read.
            return Delete(dtos.Select(dto => dto.Id).ToList());
        }

        /// <summary>
        /// 实体批量删除(物理删除)(异步方法)
        /// </summary>
        /// <param name="dtos">要删除的实体对象集合</param>
        /// <returns>0-失败 1-成功</returns>
        public override Task<int> DeleteAsync(List<CarInstantParameterDto> dtos)
        {
            return DeleteAsync(dtos.Select(dto => dto.Id).ToList());
        }

        public override int Delete(Expression<Func<CarInstantParameterDto, bool>> predicate)
        {
            // Blocks on the async predicate delete. GetAwaiter().GetResult() rethrows the original
            // exception rather than an AggregateException.
            return DeleteAsync(predicate).GetAwaiter().GetResult();
        }

        public override Task<int> DeleteAsync(Expression<Func<CarInstantParameterDto, bool>> predicate)
        {
            // Mapper.Map turns the DTO predicate into an entity predicate that filters the entity
            // set. The selector reads ActionId on the row itself, with no navigation, and no
            // optional argument is passed to DeleteChildrenAsync.
            return RuntimeStoreService.DeleteChildrenAsync(Repository.DbContext, Repository.DbContext.Set<CarInstantParameterEntity>().Where(Mapper.Map<Expression<Func<CarInstantParameterEntity, bool>>>(predicate)), e => e.ActionId);
        }

        /// <summary>
        /// 根据Lambda表达式谓词删除多个符合条件的实体(物理删除)
        /// </summary>
        /// <param name="predicate">用于筛选要删除的实体的Lambda表达式谓词</param>
        /// <returns>0-失败 1-成功</returns>
        public override int ExecuteDelete(Expression<Func<CarInstantParameterDto, bool>> predicate)
        {
            // The base qualifier is what keeps this from landing in the override above, so
            // RuntimeStoreService is not involved.
            return base.Delete(predicate);
        }

        /// <summary>
        /// 根据Lambda表达式谓词删除多个符合条件的实体(物理删除)(异步方法)
        /// </summary>
        /// <param name="predicate">用于筛选要删除的实体的Lambda表达式谓词</param>
        /// <returns>0-失败 1-成功</returns>
        public override Task<int> ExecuteDeleteAsync(Expression<Func<CarInstantParameterDto, bool>> predicate)
        {
            // Async counterpart of ExecuteDelete, also qualified with base to bypass the
            // RuntimeStoreService route.
            return base.DeleteAsync(predicate);
        }
        #endregion

        #region ToPage-分页方法
        /// <summary>
        /// 按照分页并返回实体列表
        /// </summary>
        /// <param name="carInstantActionId">主表表说明：即时调度-车辆任务执行表 对应的任务实体执行表的主键</param>
        /// <param name="page">分页对象</param>
        public Task<IPage<CarInstantParameterDto>> ToPageAsync(string carInstantActionId, Page page)
        {
            // Filters to one action's parameters before paging. No ordering is applied here before
            // the page is taken.
            return Set().Where(e => e.ActionId == carInstantActionId).ToPageAsync(page);
        }
        #endregion
    }
}
