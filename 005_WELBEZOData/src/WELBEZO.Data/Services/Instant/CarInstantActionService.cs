/*
 * Car-side instant action service that sends adds, model updates and deletes through
 * RuntimeStoreService instead of the repository's own write paths. Single-item and synchronous
 * overloads collapse onto list-based async methods, which validate, map and then write. Reads come
 * in three shapes: Set projects DTOs without parameters, CreateQuery loads entities with their car
 * and parameters, and GetAggregateDtosAsync loads parameters in sort order. Deletes by key or by
 * predicate end in DeleteRootsAsync, and Add rejects IDs that belong to deleted actions.
 */
using System.Linq.Expressions;

using WELBEZO.Data.Consts.Instant;
using WELBEZO.Data.Dtos.Instant;
using WELBEZO.Data.Entities.Data;
using WELBEZO.Data.Entities.Instant;
using WELBEZO.Data.Models.Instant;
using WELBEZO.Data.Services.Runtime;
using WELBEZO.Data.Services.Instant.Interfaces;

using FluentValidation;

using Microsoft.EntityFrameworkCore;

using Common.EntityFramework.Extensions;
using Common.EntityFramework.Services.Interfaces;
using Common.Frame.Contexts;
using Common.Mapping;
using Common.NETCore.Timing;
using Common.Service.Entities;
using Common.Service.Models;
using Common.Service.Service;

namespace WELBEZO.Data.Services.Instant
{
    /// <summary>
    /// 车载端－立即动作－服务
    /// </summary>
    public partial class CarInstantActionService(IRepository<FrameContext, CarInstantActionEntity> repository, IValidator<CarInstantActionDto> validator) : AuditService<FrameContext, CarInstantActionEntity, CarInstantActionDto>(repository, validator), ICarInstantActionService
    {
        /// <summary>
        /// Navigation name passed to Ignore in Set, so the parameters collection is left out of DTO
        /// projections.
        /// </summary>
        private const string Parameters = nameof(CarInstantActionEntity.CarInstantParameters);

        #region Dto

        /// <summary>
        /// The synchronous Add overloads block on the async versions, so all Add calls share the
        /// list-based AddAsync path.
        /// </summary>
        public override int Add(CarInstantActionDto dto) => AddAsync(dto).GetAwaiter().GetResult();

        /// <summary>
        /// A single DTO is wrapped in a one-element list so it gets the same validation and
        /// deleted-ID check as a batch.
        /// </summary>
        public override Task<int> AddAsync(CarInstantActionDto dto) => AddAsync([dto]);

        public override int Add(List<CarInstantActionDto> dtos) => AddAsync(dtos).GetAwaiter().GetResult();

        public override async Task<int> AddAsync(List<CarInstantActionDto> dtos)
        {
            // An empty batch returns 0 before any validation, mapping or store write.
            if (dtos.Count == 0) return 0;
            // Validation is awaited before mapping and before the write is started.
            await ValidateDtosAsync(dtos, nameof(Add)).ConfigureAwait(false);
            var entities = Mapper.Map<List<CarInstantActionEntity>>(dtos);
            return await RuntimeStoreService.WriteAsync(Repository.DbContext, async token =>
            {
                // This lookup runs inside the same WriteAsync callback as the insert and asks the
                // store which of the new IDs belong to deleted roots. For example, adding IDs a
                // and b, where b was deleted earlier, gives one hit, and the whole batch is
                // rejected with no rows added.
                var deleted = await RuntimeStoreService.GetDeletedRootsAsync<CarInstantActionEntity>(Repository.DbContext, entities.Select(entity => entity.Id), token).ConfigureAwait(false);
                if (deleted.Count > 0) throw new InvalidOperationException("已删除的立即动作 ID 不可复用，请使用新 ID 创建动作。");
                return await Repository.AddAsync(entities, token).ConfigureAwait(false);
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Key-based deletes, including those taking DTOs, reduce to the DeleteAsync(string) and
        /// DeleteAsync(List&lt;string&gt;) overrides further down.
        /// </summary>
        public override int Delete(string id) => DeleteAsync(id).GetAwaiter().GetResult();

        public override int Delete(List<string> ids) => DeleteAsync(ids).GetAwaiter().GetResult();

        /// <summary>
        /// A DTO delete uses only its Id; the other fields play no part in which row is removed.
        /// </summary>
        public override int Delete(CarInstantActionDto dto) => Delete(dto.Id);

        public override Task<int> DeleteAsync(CarInstantActionDto dto) => DeleteAsync(dto.Id);

        public override int Delete(List<CarInstantActionDto> dtos) => Delete(dtos.Select(dto => dto.Id).ToList());

        public override Task<int> DeleteAsync(List<CarInstantActionDto> dtos) => DeleteAsync(dtos.Select(dto => dto.Id).ToList());

        public override int Delete(Expression<Func<CarInstantActionDto, bool>> predicate) => DeleteAsync(predicate).GetAwaiter().GetResult();

        /// <summary>
        /// The DTO predicate is mapped to an entity predicate and deleted through the runtime
        /// store, which is the same path DeleteAllAsync uses.
        /// </summary>
        public override Task<int> DeleteAsync(Expression<Func<CarInstantActionDto, bool>> predicate) => DeleteByPredicateAsync(Mapper.Map<Expression<Func<CarInstantActionEntity, bool>>>(predicate));

        /// <summary>
        /// ExecuteDelete is not a separate bulk path here; it forwards to the ordinary predicate
        /// delete.
        /// </summary>
        public override int ExecuteDelete(Expression<Func<CarInstantActionDto, bool>> predicate) => Delete(predicate);

        public override Task<int> ExecuteDeleteAsync(Expression<Func<CarInstantActionDto, bool>> predicate) => DeleteAsync(predicate);

        #endregion

        #region IQueryable<》

        /// <summary>
        /// The query is untracked and skips the parameters collection, so DTOs from Set carry no
        /// parameter data; GetAggregateDtosAsync is the read that fills it.
        /// </summary>
        public override IQueryable<CarInstantActionDto> Set() => Repository.Set().AsNoTracking().ProjectTo<CarInstantActionDto>(options => options.Ignore(Parameters));

        #endregion

        #region Entity

        public List<CarInstantActionEntity> GetEntities(Expression<Func<CarInstantActionEntity, bool>> whereExpression)
        {
            // Entities come from CreateQuery, so they are untracked, ordered by creation time then
            // ID, and carry Car and their parameters.
            return CreateQuery(whereExpression).ToList();
        }

        public CarInstantActionEntity? GetEntity(Expression<Func<CarInstantActionEntity, bool>> whereExpression)
        {
            // Returns the earliest-created match under that ordering, or null when nothing
            // matches.
            return CreateQuery(whereExpression).FirstOrDefault();
        }

        #endregion

        #region Model5

        /// <summary>
        /// 获取－List&lt;Model&gt;
        /// </summary>
        /// <param name="whereExpression">Model 参数表达式</param>
        /// <returns>List&lt;Model&gt;</returns>
        public List<CarInstantAction> GetModels(Expression<Func<CarInstantAction, bool>> whereExpression)
        {
            // The model predicate is translated to an entity predicate, the entity query runs, and
            // the results are mapped back to models.
            return Mapper.Map<List<CarInstantAction>>(GetEntities(Mapper.Map<Expression<Func<CarInstantActionEntity, bool>>>(whereExpression)! ), options => options.OverwriteNulls());
        }

        public async Task<List<CarInstantAction>> GetModelsAsync(Expression<Func<CarInstantAction, bool>> whereExpression)
        {
            return Mapper.Map<List<CarInstantAction>>(await CreateQuery(Mapper.Map<Expression<Func<CarInstantActionEntity, bool>>>(whereExpression)!).ToListAsync().ConfigureAwait(false), options => options.OverwriteNulls());
        }

        public async Task<List<CarInstantActionDto>> GetAggregateDtosAsync(Expression<Func<CarInstantActionDto, bool>> whereExpression)
        {
            // Unlike CreateQuery, this omits Car and orders each action's parameters by
            // SortNumber, so parameter order in the returned DTOs is stable.
            var entities = await Repository.Set().AsNoTracking().Where(Mapper.Map<Expression<Func<CarInstantActionEntity, bool>>>(whereExpression)!)
                .Include(e => e.CarInstantParameters.OrderBy(p => p.SortNumber))
                .OrderBy(e => e.CreateAt)
                .ThenBy(e => e.Id)
                .ToListAsync()
                .ConfigureAwait(false);
            return Mapper.Map<List<CarInstantActionDto>>(entities, options => options.OverwriteNulls());
        }

        public async Task<CarInstantAction?> GetModelAsync(Expression<Func<CarInstantAction, bool>> whereExpression)
        {
            return Mapper.Map<CarInstantAction>(await CreateQuery(Mapper.Map<Expression<Func<CarInstantActionEntity, bool>>>(whereExpression)!).FirstOrDefaultAsync().ConfigureAwait(false), options => options.OverwriteNulls());
        }

        /// <summary>
        /// 获取－Model
        /// </summary>
        /// <param name="whereExpression">Model 表达式</param>
        /// <returns>Model</returns>
        public CarInstantAction? GetModel(Expression<Func<CarInstantAction, bool>> whereExpression)
        {
            // The result is mapped to a nullable model, so a predicate with no match yields null.
            return Mapper.Map<CarInstantAction?>(GetEntity(Mapper.Map<Expression<Func<CarInstantActionEntity, bool>>>(whereExpression)!), options => options.OverwriteNulls());
        }

        /// <summary>
        /// 更新－List&lt;Model&gt;
        /// </summary>
        /// <param name="models">List&lt;Model&gt; 参数</param>
        /// <returns>影响行数</returns>
        public int UpdateModels(List<CarInstantAction> models)
        {
            // Updates do not use the repository's update; the whole list is written by
            // StoreRuntime through RuntimeStoreService.
            return StoreRuntime(models);
        }

        public int UpdateModel(CarInstantAction model)
        {
            // A single model goes through the same batch write as a one-element list.
            return StoreRuntime([model]);
        }

        /// <summary>
        /// 修改状态－已下发
        /// </summary>
        /// <param name="dtos">状态修改的Dto对象集合</param>
        /// <returns>受影响的行数</returns>
        public Task<int> ReleaseAsync(List<CarInstantActionDto> dtos)
        {
            // Both state changes share SetStateAsync, passing a label and the target state
            // constant.
            return SetStateAsync(dtos, "Released", CarInstantActionConst.State.Release);
        }

        /// <summary>
        /// 修改状态－取消中
        /// </summary>
        /// <param name="dtos">状态修改的Dto对象集合</param>
        /// <returns>受影响的行数</returns>
        public Task<int> CancelAsync(List<CarInstantActionDto> dtos)
        {
            return SetStateAsync(dtos, "Canceling", CarInstantActionConst.State.Cancel);
        }

        #endregion

        #region Delete

        public override Task<int> DeleteAsync(string keyValue)
        {
            // Null, empty or whitespace keys delete nothing and return 0 without touching the
            // store.
            return string.IsNullOrWhiteSpace(keyValue)
                ? Task.FromResult(0)
                : DeleteRuntimeAsync([keyValue]);
        }

        public override Task<int> DeleteAsync(List<string> keyValues)
        {
            // Keys are normalized first; if nothing is left, DeleteRuntimeAsync returns 0.
            return DeleteRuntimeAsync(NormalizeKeys(keyValues));
        }

        private Task<int> DeleteRuntimeAsync(IReadOnlyCollection<string> ids)
        {
            // Key deletes pass the ID list to DeleteRootsAsync along with the matching query,
            // while predicate deletes pass null because their IDs are not known in advance.
            return ids.Count == 0
                ? Task.FromResult(0)
                : RuntimeStoreService.DeleteRootsAsync<CarInstantActionEntity>(
                    Repository.DbContext, Repository.DbContext.Set<CarInstantActionEntity>().Where(e => ids.Contains(e.Id)), ids);
        }

        /// <summary>
        /// 删除 3 个月（一季度）前一定范围内创建的立即动作
        /// </summary>
        public Task<int> DeleteM3Async(string? type = null)
        {
            // The cutoff is Clock.Now minus three months; filtering by that cutoff and by type is
            // left to the DeleteAsync(type, DateTime) overload.
            return DeleteAsync(type, Clock.Now.AddMonths(-3));
        }

        /// <summary>
        /// 删除 1 个月前一定范围内创建的立即动作
        /// </summary>
        public Task<int> DeleteM1Async(string? type = null)
        {
            return DeleteAsync(type, Clock.Now.AddMonths(-1));
        }

        /// <summary>
        /// 删除 1 周前一定范围内创建的立即动作
        /// </summary>
        public Task<int> DeleteW1Async(string? type = null)
        {
            // The cutoff is seven days before Clock.Now, so a call at 10:00 sets it to 10:00 one
            // week earlier.
            return DeleteAsync(type, Clock.Now.AddDays(-7));
        }

        /// <summary>
        /// 删除 1 天前一定范围内创建的立即动作
        /// </summary>
        public Task<int> DeleteD1Async(string? type = null)
        {
            return DeleteAsync(type, Clock.Now.AddDays(-1));
        }

        /// <summary>
        /// 删除全部天数创建的立即动作
        /// </summary>
        public Task<int> DeleteAllAsync(string? type = null)
        {
            // A null type matches every row, so DeleteAllAsync() with no argument removes all
            // instant actions; a given type limits the delete to that ActionType.
            return DeleteByPredicateAsync(e => type == null || e.ActionType == type);
        }

        /// <summary>
        /// 删除 某天（默认30天 前）一定范围内创建的立即动作
        /// </summary>
        public Task<int> DeleteDayAsync(string? type = null, double day = 30, CancellationToken cancellationToken = default)
        {
            // day may be fractional: day = 0.5 moves the cutoff 12 hours back from Clock.Now. The
            // token is forwarded to the range delete.
            return DeleteAsync(type, Clock.Now.AddDays(-day), cancellationToken);
        }

        private Task<int> DeleteByPredicateAsync(Expression<Func<CarInstantActionEntity, bool>> predicate, CancellationToken cancellationToken = default)
        {
            // Predicate deletes give no explicit ID list, passing null so the store works from the
            // query alone.
            return RuntimeStoreService.DeleteRootsAsync<CarInstantActionEntity>(
                Repository.DbContext, Repository.DbContext.Set<CarInstantActionEntity>().Where(predicate), null, cancellationToken);
        }

        #endregion
    }
}
