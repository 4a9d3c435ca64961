/*
 * Reads and deletes task instance parameter rows through the inherited AuditService and returns
 * them as TaskInstanceParameterDto. Key, DTO and DTO-list deletes all reduce to the inherited
 * key-collection delete. Predicate deletes map the DTO predicate onto the entity set and pass the
 * matching rows to RuntimeStoreService.DeleteChildrenAsync. That call is keyed by the task
 * instance reached through each parameter's action and process. ExecuteDelete and
 * ExecuteDeleteAsync go straight to the base predicate delete. Lists sort newest first by
 * CreateAt, and paging filters by the parent action.
 */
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
using System.Linq.Expressions;

namespace WELBEZO.Data.Services.Flow
{
    /// <summary>
    /// 说明：TaskInstanceParameterService 对应的接口服务
    /// </summary>
    public class TaskInstanceParameterService : AuditService<FrameContext, TaskInstanceParameterEntity, TaskInstanceParameterDto>, ITaskInstanceParameterService
    {
        public TaskInstanceParameterService(IRepository<FrameContext, TaskInstanceParameterEntity> repository
            , IValidator<TaskInstanceParameterDto> validator) : base(repository, validator)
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
            // Delete, where the DTO and DTO-list overloads below also arrive.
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
        public override int Delete(TaskInstanceParameterDto dto)
        {
            // Deletes by Id only. A null dto throws NullReferenceException when Id is read.
            return Delete(dto.Id);
        }

        /// <summary>
        /// 实体删除(物理删除)(异步方法)
        /// </summary>
        /// <param name="dto">要删除的实体对象</param>
        /// <returns>0-失败 1-成功</returns>
        public override Task<int> DeleteAsync(TaskInstanceParameterDto dto)
        {
            return DeleteAsync(dto.Id);
        }

        /// <summary>
        /// 实体批量删除(物理删除)
        /// </summary>
        /// <param name="dtos">要删除的实体对象集合</param>
        /// <returns>0-失败 1-成功</returns>
        public override int Delete(List<TaskInstanceParameterDto> dtos)
        {
            // Maps the DTOs to their Ids. An empty list passes an empty key list on, and a null
            // element throws when its Id is read.
            return Delete(dtos.Select(dto => dto.Id).ToList());
        }

        /// <summary>
        /// 实体批量删除(物理删除)(异步方法)
        /// </summary>
        /// <param name="dtos">要删除的实体对象集合</param>
        /// <returns>0-失败 1-成功</returns>
        public override Task<int> DeleteAsync(List<TaskInstanceParameterDto> dtos)
        {
            return DeleteAsync(dtos.Select(dto => dto.Id).ToList());
        }

        public override int Delete(Expression<Func<TaskInstanceParameterDto, bool>> predicate)
        {
            // Synchronous wrapper over DeleteAsync(predicate). GetAwaiter().GetResult() blocks the
            // caller and rethrows the task's exception unwrapped.
            return DeleteAsync(predicate).GetAwaiter().GetResult();
        }

        public override Task<int> DeleteAsync(Expression<Func<TaskInstanceParameterDto, bool>> predicate)
        {
            // Mapper.Map rewrites the DTO predicate as an entity predicate, so it can filter the
            // entity set directly. The selector navigates TaskInstanceAction, then
            // TaskInstanceProcess, to reach TaskInstanceId. Unlike the action service, no trailing
            // argument is passed.
            return RuntimeStoreService.DeleteChildrenAsync(Repository.DbContext, Repository.DbContext.Set<TaskInstanceParameterEntity>().Where(Mapper.Map<Expression<Func<TaskInstanceParameterEntity, bool>>>(predicate)), e => e.TaskInstanceAction.TaskInstanceProcess.TaskInstanceId);
        }

        /// <summary>
        /// 根据Lambda表达式谓词删除多个符合条件的实体(物理删除)
        /// </summary>
        /// <param name="predicate">用于筛选要删除的实体的Lambda表达式谓词</param>
        /// <returns>0-失败 1-成功</returns>
        public override int ExecuteDelete(Expression<Func<TaskInstanceParameterDto, bool>> predicate)
        {
            // The base qualifier makes this skip the override above and its RuntimeStoreService
            // route; an unqualified Delete(predicate) would land back in that override.
            return base.Delete(predicate);
        }

        /// <summary>
        /// 根据Lambda表达式谓词删除多个符合条件的实体(物理删除)(异步方法)
        /// </summary>
        /// <param name="predicate">用于筛选要删除的实体的Lambda表达式谓词</param>
        /// <returns>0-失败 1-成功</returns>
        public override Task<int> ExecuteDeleteAsync(Expression<Func<TaskInstanceParameterDto, bool>> predicate)
        {
            return base.DeleteAsync(predicate);
        }
        #endregion

        /// <summary>
        /// 按照分页并返回实体列表
        /// </summary>
        /// <param name="taskInstanceActionId">主表表说明： 对应的参数关系的主键</param>
        /// <param name="page">分页对象</param>
        public Task<IPage<TaskInstanceParameterDto>> ToPageAsync(string taskInstanceActionId, Page page)
        {
            // Set is not overridden in this class, so this pages the inherited projection,
            // filtered to one action's parameters.
            return Set().Where(e => e.ActionId == taskInstanceActionId).ToPageAsync(page);
        }

        #region ToList-实体对象方法
        public override List<TaskInstanceParameterDto> ToList(Expression<Func<TaskInstanceParameterDto, bool>> whereExpressionDto)
        {
            // Newest first by CreateAt. Rows that share a CreateAt value have no second sort key,
            // so their relative order is left to the database.
            return Set().Where(whereExpressionDto).OrderByDescending(e => e.CreateAt).ToList();
        }

        public override Task<List<TaskInstanceParameterDto>> ToListAsync(Expression<Func<TaskInstanceParameterDto, bool>> whereExpressionDto)
        {
            // Same filter and CreateAt-descending order as ToList, run asynchronously.
            return Set().Where(whereExpressionDto).OrderByDescending(e => e.CreateAt).ToListAsync();
        }
        #endregion
    }
}
