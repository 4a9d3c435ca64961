/*
 * Reads and deletes task instance action rows through the inherited AuditService and returns them
 * as TaskInstanceActionDto. Set projects the entities to DTOs and leaves out the member named by
 * Parameters, and the paged query builds on that projection. Every key, DTO and DTO-list delete
 * ends up in the inherited key-collection delete. Predicate deletes go to
 * RuntimeStoreService.DeleteChildrenAsync, keyed by the task instance of each row's process.
 * ExecuteDelete and ExecuteDeleteAsync reach the base predicate delete directly and skip that
 * route.
 */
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
using System.Linq.Expressions;

namespace WELBEZO.Data.Services.Flow
{
    /// <summary>
    /// 说明：TaskInstanceActionService 对应的接口服务
    /// </summary>
    public partial class TaskInstanceActionService : AuditService<FrameContext, TaskInstanceActionEntity, TaskInstanceActionDto>, ITaskInstanceActionService
    {
        /// <summary>
        /// Names the DTO member that Set passes to the projection's Ignore option, so that member
        /// stays out of the query.
        /// </summary>
        const string Parameters = "TaskInstanceParameters";
        public TaskInstanceActionService(IRepository<FrameContext, TaskInstanceActionEntity> repository
            , IValidator<TaskInstanceActionDto> validator) : base(repository, validator)
        {
        }

        /// <summary>
        /// Queries built on this override, such as ToPageAsync, omit the Parameters member. ToList
        /// and ToListAsync call base.Set() instead, so they do not use this override.
        /// </summary>
        public override IQueryable<TaskInstanceActionDto> Set()
        {
            return Repository.Set().AsNoTracking().ProjectTo<TaskInstanceActionDto>(options => options.Ignore(Parameters));
        }

        #region 删除方法

        /// <summary>
        /// 按照实体主键删除(物理删除)
        /// </summary>
        /// <param name="keyValue">实体的主键</param>
        /// <returns>0-失败 1-成功</returns>
        public override int Delete(string keyValue)
        {
            // The collection expression wraps the single key in a one-element collection. That
            // resolves to the inherited key-collection Delete, where the DTO overloads below also
            // end up.
            return Delete([keyValue]);
        }

        /// <summary>
        /// 按照实体主键删除(物理删除)(异步方法)
        /// </summary>
        /// <param name="keyValue">实体的主键</param>
        /// <returns>0-失败 1-成功</returns>
        public override Task<int> DeleteAsync(string keyValue)
        {
            return DeleteAsync([keyValue]);
        }

        /// <summary>
        /// 程序删除(物理删除)-实体对象
        /// </summary>
        /// <param name="dto">要删除的实体对象</param>
        /// <returns>0-失败 1-成功</returns>
        public override int Delete(TaskInstanceActionDto dto)
        {
            // Deletes by Id only, so the DTO's other fields play no part. A null dto throws
            // NullReferenceException when Id is read.
            return Delete(dto.Id);
        }

        /// <summary>
        /// 程序删除(物理删除)-实体对象(异步方法)
        /// </summary>
        /// <param name="dto">要删除的实体对象</param>
        /// <returns>0-失败 1-成功</returns>
        public override Task<int> DeleteAsync(TaskInstanceActionDto dto)
        {
            return DeleteAsync(dto.Id);
        }

        /// <summary>
        /// 程序删除(物理删除)-实体对象：多个实体批量删除(物理删除)
        /// </summary>
        /// <param name="dtos">要删除的实体对象集合</param>
        /// <returns>0-失败 1-成功</returns>
        public override int Delete(List<TaskInstanceActionDto> dtos)
        {
            // Projects each DTO to its Id and hands the key list on. An empty list passes an empty
            // key list, and a null element throws when its Id is read.
            return Delete(dtos.Select(dto => dto.Id).ToList());
        }

        /// <summary>
        /// 程序删除(物理删除)-实体对象：多个实体批量删除(物理删除)(异步方法)
        /// </summary>
        /// <param name="dtos">要删除的实体对象集合</param>
        /// <returns>0-失败 1-成功</returns>
        public override Task<int> DeleteAsync(List<TaskInstanceActionDto> dtos)
        {
            return DeleteAsync(dtos.Select(dto => dto.Id).ToList());
        }

        public override int Delete(Expression<Func<TaskInstanceActionDto, bool>> predicate)
        {
            // Blocks the calling thread on the async predicate delete. GetAwaiter().GetResult()
            // rethrows the task's original exception instead of wrapping it in AggregateException.
            return DeleteAsync(predicate).GetAwaiter().GetResult();
        }

        public override Task<int> DeleteAsync(Expression<Func<TaskInstanceActionDto, bool>> predicate)
        {
            // Deletable turns the DTO predicate into the rows to remove. The selector walks
            // TaskInstanceProcess to give DeleteChildrenAsync the task instance each row belongs
            // to. The trailing false sets an option of DeleteChildrenAsync that the parameter
            // services leave at its default.
            return RuntimeStoreService.DeleteChildrenAsync(Repository.DbContext, Deletable(predicate), e => e.TaskInstanceProcess.TaskInstanceId, false);
        }

        /// <summary>
        /// 根据Lambda表达式谓词删除多个符合条件的实体(物理删除)
        /// </summary>
        /// <param name="predicate">用于筛选要删除的实体的Lambda表达式谓词</param>
        /// <returns>0-失败 1-成功</returns>
        public override int ExecuteDelete(Expression<Func<TaskInstanceActionDto, bool>> predicate)
        {
            // The base qualifier is required: an unqualified Delete(predicate) would resolve to
            // the override above and go through RuntimeStoreService instead of the base predicate
            // delete.
            return base.Delete(predicate);
        }

        /// <summary>
        /// 根据Lambda表达式谓词删除多个符合条件的实体(物理删除)(异步方法)
        /// </summary>
        /// <param name="predicate">用于筛选要删除的实体的Lambda表达式谓词</param>
        /// <returns>0-失败 1-成功</returns>
        public override Task<int> ExecuteDeleteAsync(Expression<Func<TaskInstanceActionDto, bool>> predicate)
        {
            return base.DeleteAsync(predicate);
        }
        #endregion

        #region ToPage-分页方法
        /// <summary>
        /// 按照分页并返回实体列表
        /// </summary>
        /// <param name="taskInstanceProcessId">主表表说明：任务实例【规划任务按月生成】执行过程表 对应的任务实体执行过程表的主键</param>
        /// <param name="page">分页对象</param>
        public Task<IPage<TaskInstanceActionDto>> ToPageAsync(string taskInstanceProcessId, Page page)
        {
            // Filters on the parent process key before paging, so pages hold only that process's
            // actions, projected without Parameters.
            return Set().Where(e => e.TaskInstanceProcessId == taskInstanceProcessId).ToPageAsync(page);
        }
        #endregion

        #region ToList-查询并返回列表
        public override List<TaskInstanceActionDto> ToList(Expression<Func<TaskInstanceActionDto, bool>> whereExpressionDto)
        {
            // Id breaks SortNumber ties, so the order is repeatable: two actions with SortNumber 1
            // and Ids "a" and "b" always come back as "a" then "b".
            return base.Set().Where(whereExpressionDto).OrderBy(e => e.SortNumber).ThenBy(e => e.Id).ToList();
        }

        public override Task<List<TaskInstanceActionDto>> ToListAsync(Expression<Func<TaskInstanceActionDto, bool>> whereExpressionDto)
        {
            // Uses the same base projection and the same SortNumber-then-Id order as ToList, and
            // runs the query asynchronously.
            return base.Set().Where(whereExpressionDto).OrderBy(e => e.SortNumber).ThenBy(e => e.Id).ToListAsync();
        }
        #endregion
    }
}
