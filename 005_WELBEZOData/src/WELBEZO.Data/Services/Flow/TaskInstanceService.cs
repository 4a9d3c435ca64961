/*
 * Stores task instances and their runtime tree of processes, actions and parameters, and changes
 * how the base audit service adds, deletes and queries them. Each synchronous overload blocks on
 * its async counterpart. Adds and runtime writes run inside RuntimeStoreService.WriteAsync on the
 * repository's DbContext, and deletes go through DeleteByIdsAsync or DeleteByPredicateAsync. Reads
 * are no-tracking and turn DTO or model predicates into entity predicates through Mapper.
 * StoreRuntimeAsync first builds a payload of accepted instances, leaving out blank ids, deleted
 * ids and stale snapshots. It then upserts the roots, and StoreProcessesAsync checks scope,
 * upserts children level by level and prunes stored children that are missing from the new tree.
 */
using System.Linq.Expressions;
using WELBEZO.Data.Consts.Data;
using WELBEZO.Data.Consts.Flow;
using WELBEZO.Data.Dtos.Flow;
using WELBEZO.Data.Entities.Base;
using WELBEZO.Data.Entities.Data;
using WELBEZO.Data.Entities.Flow;
using WELBEZO.Data.Models.Flow;
using WELBEZO.Data.Services.Flow.Interfaces;
using WELBEZO.Data.Services.Runtime;
using Common.EntityFramework.Extensions;
using Common.EntityFramework.Services.Interfaces;
using Common.Frame.Contexts;
using Common.Mapping;
using Common.NETCore.Timing;
using Common.Service.Service;
using EFCore.BulkExtensions;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using System.Runtime.CompilerServices;

namespace WELBEZO.Data.Services.Flow;

/// <summary>
/// 任务实例服务类
/// </summary>
public partial class TaskInstanceService(
    IRepository<FrameContext, TaskInstanceEntity> repository,
    IValidator<TaskInstanceDto> validator)
    : AuditService<FrameContext, TaskInstanceEntity, TaskInstanceDto>(repository, validator), ITaskInstanceService
{
    /// <summary>
    /// 运行期工序集合属性名称（用于 Include 映射忽略）
    /// </summary>
    private const string Processes = nameof(TaskInstanceDto.TaskInstanceProcesses);

    /// <summary>
    /// 新增单个运行时记录
    /// </summary>
    /// <param name="dto">任务实例 DTO</param>
    /// <returns>总数</returns>
    public override int Add(TaskInstanceDto dto)
    {
        // Blocks on the async single add, which wraps the DTO into a one-element list, so single
        // and batch adds share validation, the deleted-id check and the write scope.
        return AddAsync(dto).GetAwaiter().GetResult();
    }

    /// <summary>
    /// 异步新增单个运行时记录
    /// </summary>
    /// <param name="dto">任务实例 DTO</param>
    /// <returns>总数</returns>
    public override Task<int> AddAsync(TaskInstanceDto dto)
    {
        // A single add is a batch of one; the result is whatever the repository's AddAsync returns
        // for that batch.
        return AddAsync([dto]);
    }

    /// <summary>
    /// 批量新增运行时记录
    /// </summary>
    /// <param name="dtos">任务实例 DTO 列表</param>
    /// <returns>总数</returns>
    public override int Add(List<TaskInstanceDto> dtos)
    {
        return AddAsync(dtos).GetAwaiter().GetResult();
    }

    /// <summary>
    /// 异步批量新增运行时记录
    /// </summary>
    /// <param name="dtos">任务实例 DTO 列表</param>
    /// <returns>总数</returns>
    public override async Task<int> AddAsync(List<TaskInstanceDto> dtos)
    {
        // An empty batch returns 0 before any validation, mapping or database access.
        if (dtos.Count == 0) return 0;

        // Validation runs before mapping and outside the write delegate, so an invalid DTO fails
        // before any store work starts.
        await ValidateDtosAsync(dtos, "Add").ConfigureAwait(false);
        var entities = Mapper.Map<List<TaskInstanceEntity>>(dtos);

        // The deleted-id check and the insert both run in the delegate given to
        // RuntimeStoreService.WriteAsync, so they use the token it passes and the same DbContext.
        return await RuntimeStoreService.WriteAsync(Repository.DbContext, async token =>
        {
            // Checks every mapped id against roots recorded as deleted; e.g. adding ids A and B
            // where B was deleted earlier gives deleted.Count 1, and the whole batch, A included,
            // is rejected before anything is inserted.
            var deleted = await RuntimeStoreService.GetDeletedRootsAsync<TaskInstanceEntity>(
                Repository.DbContext,
                entities.Select(entity => entity.Id),
                token).ConfigureAwait(false);
            if (deleted.Count > 0)
                throw new InvalidOperationException("已删除的任务 ID 不可复用，请使用新 ID 创建任务。");

            return await Repository.AddAsync(entities, token).ConfigureAwait(false);
        }).ConfigureAwait(false);
    }

    /// <summary>
    /// 删除单个任务实例（含运行时记录）
    /// </summary>
    /// <param name="id">唯一标识</param>
    /// <returns>受影响的行数</returns>
    public override int Delete(string id)
    {
        // Every id-based delete, whether single, list or DTO, ends in DeleteByIdsAsync, so they
        // all share one removal path.
        return DeleteByIdsAsync([id]).GetAwaiter().GetResult();
    }

    /// <summary>
    /// 异步删除单个任务实例（含运行时记录）
    /// </summary>
    /// <param name="id">唯一标识</param>
    /// <returns>受影响的行数</returns>
    public override Task<int> DeleteAsync(string id)
    {
        return DeleteByIdsAsync([id]);
    }

    /// <summary>
    /// 批量删除任务实例（含运行时记录）
    /// </summary>
    /// <param name="ids">唯一标识列表</param>
    /// <returns>受影响的行数</returns>
    public override int Delete(List<string> ids)
    {
        return DeleteByIdsAsync(ids).GetAwaiter().GetResult();
    }

    /// <summary>
    /// 异步批量删除任务实例（含运行时记录）
    /// </summary>
    /// <param name="ids">唯一标识列表</param>
    /// <returns>受影响的行数</returns>
    public override Task<int> DeleteAsync(List<string> ids)
    {
        return DeleteByIdsAsync(ids);
    }

    /// <summary>
    /// 删除指定 DTO 对应的任务实例（含运行时记录）
    /// </summary>
    /// <param name="dto">任务实例 DTO</param>
    /// <returns>受影响的行数</returns>
    public override int Delete(TaskInstanceDto dto)
    {
        // Only the DTO's Id is used; its other fields play no part in choosing what is deleted.
        return Delete(dto.Id);
    }

    /// <summary>
    /// 异步删除指定 DTO 对应的任务实例（含运行时记录）
    /// </summary>
    /// <param name="dto">任务实例 DTO</param>
    /// <returns>受影响的行数</returns>
    public override Task<int> DeleteAsync(TaskInstanceDto dto)
    {
        return DeleteAsync(dto.Id);
    }

    /// <summary>
    /// 批量删除指定 DTO 对应的任务实例（含运行时记录）
    /// </summary>
    /// <param name="dtos">任务实例 DTO 列表</param>
    /// <returns>受影响的行数</returns>
    public override int Delete(List<TaskInstanceDto> dtos)
    {
        // Projects the DTOs to their ids in input order; a null element throws when its Id is
        // read.
        return Delete(dtos.Select(dto => dto.Id).ToList());
    }

    /// <summary>
    /// 异步批量删除指定 DTO 对应的任务实例（含运行时记录）
    /// </summary>
    /// <param name="dtos">任务实例 DTO 列表</param>
    /// <returns>受影响的行数</returns>
    public override Task<int> DeleteAsync(List<TaskInstanceDto> dtos)
    {
        return DeleteAsync(dtos.Select(dto => dto.Id).ToList());
    }

    /// <summary>
    /// 根据表达式条件删除任务实例
    /// </summary>
    /// <param name="predicate">条件表达式</param>
    /// <returns>删除的记录数</returns>
    public override int Delete(Expression<Func<TaskInstanceDto, bool>> predicate)
    {
        return DeleteAsync(predicate).GetAwaiter().GetResult();
    }

    /// <inheritdoc />
    public override Task<int> DeleteAsync(Expression<Func<TaskInstanceDto, bool>> predicate)
    {
        // The DTO predicate is turned into an entity predicate by Mapper so the cascading delete
        // can filter TaskInstanceEntity rows.
        return DeleteByPredicateAsync(Mapper.Map<Expression<Func<TaskInstanceEntity, bool>>>(predicate));
    }

    /// <summary>
    /// 根据表达式条件执行删除任务实例
    /// </summary>
    /// <param name="predicate">条件表达式</param>
    /// <returns>删除的记录数</returns>
    public override int ExecuteDelete(Expression<Func<TaskInstanceDto, bool>> predicate)
    {
        // ExecuteDelete is routed to Delete, so it takes the same cascading DeleteByPredicateAsync
        // path as the predicate delete.
        return Delete(predicate);
    }

    /// <summary>
    /// 异步根据表达式条件执行删除任务实例
    /// </summary>
    /// <param name="predicate">条件表达式</param>
    /// <returns>删除的记录数</returns>
    public override Task<int> ExecuteDeleteAsync(Expression<Func<TaskInstanceDto, bool>> predicate)
    {
        return DeleteAsync(predicate);
    }

    /// <summary>
    /// 获取任务实例数据集（不包含工序集合，不跟踪查询）
    /// </summary>
    /// <returns></returns>
    public override IQueryable<TaskInstanceDto> Set()
    {
        // A no-tracking projection of roots only; the process collection is left out through
        // Processes, so DTOs from Set, and the queries built on it, carry no runtime processes,
        // while GetAggregateDtosAsync loads them.
        return Repository.Set()
            .AsNoTracking()
            .ProjectTo<TaskInstanceDto>(options =>
            {
                options.Ignore(Processes);
            });
    }

    /// <summary>
    /// 根据条件查询任务实例实体列表
    /// </summary>
    /// <param name="whereExpression">条件表达式</param>
    /// <returns>任务实例实体列表</returns>
    public List<TaskInstanceEntity> GetEntities(Expression<Func<TaskInstanceEntity, bool>> whereExpression)
    {
        // Materialises the whole graph built by CreateTaskInstanceQuery, in its priority, creation
        // time and id order.
        return CreateTaskInstanceQuery(whereExpression).ToList();
    }

    /// <summary>
    /// 根据条件查询第一个任务实例实体
    /// </summary>
    /// <param name="whereExpression">条件表达式</param>
    /// <returns>任务实例实体</returns>
    public TaskInstanceEntity? GetEntity(Expression<Func<TaskInstanceEntity, bool>> whereExpression)
    {
        // Returns the match with the highest priority; among equal priorities the earliest
        // CreateAt, then the smallest Id, wins; null when nothing matches.
        return CreateTaskInstanceQuery(whereExpression).FirstOrDefault();
    }

    /// <summary>
    /// 根据条件查询任务实例模型列表
    /// </summary>
    /// <param name="whereExpression">条件表达式</param>
    /// <returns>任务实例模型列表</returns>
    public List<TaskInstance> GetModels(Expression<Func<TaskInstance, bool>> whereExpression)
    {
        // The model predicate is mapped to an entity predicate, the full graph is loaded through
        // GetEntities, and the entities are mapped to models with OverwriteNulls.
        var entities = GetEntities(Mapper.Map<Expression<Func<TaskInstanceEntity, bool>>>(whereExpression));
        return Mapper.Map<List<TaskInstance>>(entities, options =>
        {
            options.OverwriteNulls();
        });
    }

    /// <summary>
    /// 更新任务实例模型列表（新增或更新）
    /// </summary>
    /// <param name="models">任务实例模型列表</param>
    /// <returns>影响的行数</returns>
    public int UpdateModels(List<TaskInstance> models)
    {
        // Works as an upsert through StoreRuntime: models with blank ids, deleted ids or stale
        // UpdateAt values are skipped, and the result counts written roots, not rows.
        return StoreRuntime(models);
    }

    /// <summary>
    /// 更新单个任务实例模型（新增或更新）
    /// </summary>
    /// <param name="model">任务实例模型</param>
    /// <returns>影响的行数</returns>
    public int UpdateModel(TaskInstance model)
    {
        return StoreRuntime([model]);
    }

    /// <summary>
    /// 异步按条件查询任务实例的 Id 列表
    /// </summary>
    /// <param name="whereExpression">条件表达式，针对 TaskInstanceDto</param>
    /// <returns>任务实例 Id 列表</returns>
    public Task<List<string>> GetIdsAsync(Expression<Func<TaskInstanceDto, bool>> whereExpression)
    {
        // The filter is applied to the projection from Set, so it is translated against the
        // projected DTO shape, which has no process collection.
        return Set()
            .Where(whereExpression)
            .Select(e => e.Id)
            .ToListAsync();
    }

    /// <summary>
    /// 创建任务实例查询（不跟踪查询），包含模板、运行期工序、动作、参数、节点及车辆信息，
    /// 按优先级降序、创建时间和 Id 排序
    /// </summary>
    /// <param name="whereExpression">条件表达式</param>
    /// <returns>任务实例查询</returns>
    private IQueryable<TaskInstanceEntity> CreateTaskInstanceQuery(Expression<Func<TaskInstanceEntity, bool>> whereExpression)
    {
        // Filtering and ordering come before the includes; ordering is Priority descending, then
        // CreateAt and Id ascending, e.g. rows (5,t2),(5,t1),(1,t0) come back as
        // (5,t1),(5,t2),(1,t0). The repeated Include chains are needed because each ThenInclude
        // chain follows one branch. The SortNumber-then-Id ordering of processes and actions is
        // given only on the first chain for each collection, while later chains add edges, their
        // start and end nodes, and nodes. Instance parameters are not ordered here.
        return Repository.Set()
            .AsNoTracking()
            .Where(whereExpression)
            .OrderByDescending(e => e.Priority)
            .ThenBy(e => e.CreateAt)
            .ThenBy(e => e.Id)
            .Include(e => e.TaskTemplate)
            .ThenInclude(template => template.TaskTemplateProcesses
                .OrderBy(process => process.SortNumber)
                .ThenBy(process => process.Id))
            .ThenInclude(process => process.TaskTemplateActions
                .OrderBy(action => action.SortNumber)
                .ThenBy(action => action.Id))
            .ThenInclude(action => action.TaskTemplateParameters)
            .Include(e => e.TaskTemplate)
            .ThenInclude(template => template.TaskTemplateProcesses)
            .ThenInclude(process => process.Edge)
            .ThenInclude(edge => edge.StartNode)
            .Include(e => e.TaskTemplate)
            .ThenInclude(template => template.TaskTemplateProcesses)
            .ThenInclude(process => process.Edge)
            .ThenInclude(edge => edge.EndNode)
            .Include(e => e.TaskTemplate)
            .ThenInclude(template => template.TaskTemplateProcesses)
            .ThenInclude(process => process.Node)
            .Include(e => e.CarType)
            .Include(e => e.Append)
            .ThenInclude(append => append.Car)
            .Include(e => e.TaskInstanceProcesses
                .OrderBy(process => process.SortNumber)
                .ThenBy(process => process.Id))
            .ThenInclude(process => process.TaskInstanceActions
                .OrderBy(action => action.SortNumber)
                .ThenBy(action => action.Id))
            .ThenInclude(action => action.TaskInstanceParameters)
            .Include(e => e.TaskInstanceProcesses)
            .ThenInclude(process => process.Edge)
            .ThenInclude(edge => edge.StartNode)
            .Include(e => e.TaskInstanceProcesses)
            .ThenInclude(process => process.Edge)
            .ThenInclude(edge => edge.EndNode)
            .Include(e => e.TaskInstanceProcesses)
            .ThenInclude(process => process.Node)
            .Include(e => e.Car);
    }

    /// <summary>
    /// 异步按条件查询任务实例聚合（含运行期工序、动作及参数）
    /// </summary>
    /// <param name="whereExpression">条件表达式，针对 TaskInstanceDto</param>
    /// <returns>任务实例 DTO 列表</returns>
    public async Task<List<TaskInstanceDto>> GetAggregateDtosAsync(Expression<Func<TaskInstanceDto, bool>> whereExpression)
    {
        // The DTO predicate is mapped to an entity predicate so it can filter the entity set
        // below.
        var predicate = Mapper.Map<Expression<Func<TaskInstanceEntity, bool>>>(whereExpression);
        // A lighter load than CreateTaskInstanceQuery: only instance processes, actions and
        // parameters, each ordered by SortNumber then Id, with no template, car or node data;
        // roots keep the same priority, CreateAt and Id order.
        var entities = await Repository.Set()
            .AsNoTracking()
            .Where(predicate)
            .Include(e => e.TaskInstanceProcesses
                .OrderBy(process => process.SortNumber)
                .ThenBy(process => process.Id))
            .ThenInclude(process => process.TaskInstanceActions
                .OrderBy(action => action.SortNumber)
                .ThenBy(action => action.Id))
            .ThenInclude(action => action.TaskInstanceParameters
                .OrderBy(parameter => parameter.SortNumber)
                .ThenBy(parameter => parameter.Id))
            .OrderByDescending(e => e.Priority)
            .ThenBy(e => e.CreateAt)
            .ThenBy(e => e.Id)
            .ToListAsync()
            .ConfigureAwait(false);
        return Mapper.Map<List<TaskInstanceDto>>(entities, options =>
        {
            options.OverwriteNulls();
        });
    }

    /// <summary>
    /// 根据条件查询第一个任务实例模型
    /// </summary>
    /// <param name="whereExpression">条件表达式</param>
    /// <returns>任务实例模型</returns>
    public TaskInstance? GetModel(Expression<Func<TaskInstance, bool>> whereExpression)
    {
        // Single-result counterpart of GetModels, taking the first entity in
        // CreateTaskInstanceQuery order.
        var entity = GetEntity(Mapper.Map<Expression<Func<TaskInstanceEntity, bool>>>(whereExpression));
        return Mapper.Map<TaskInstance>(entity, options =>
        {
            options.OverwriteNulls();
        });
    }

    /// <summary>
    /// 写入任务实例及运行时子记录，并删除本次结果中不再保留的子记录。
    /// </summary>
    public int StoreRuntime(List<TaskInstance> taskInstances)
    {
        // Blocks on the async write; the returned count is the number of accepted roots.
        return StoreRuntimeAsync(taskInstances).GetAwaiter().GetResult();
    }

    /// <summary>
    /// SQLite 是默认实例的共享存储。写入生命周期由显式事务管理；Store 本身不再调用 SaveChanges。
    /// </summary>
    public Task<int> StoreRuntimeAsync(List<TaskInstance> taskInstances, CancellationToken cancellationToken = default)
    {
        // Write is the local function below; reading stored versions, the bulk upserts and the
        // child pruning all happen inside it and use the token WriteAsync passes in.
        return RuntimeStoreService.WriteAsync(Repository.DbContext, Write, cancellationToken);

        async Task<int> Write(CancellationToken token)
        {
            var payload = await CreateRuntimePayloadAsync(taskInstances, token).ConfigureAwait(false);
            // When every candidate is filtered out, 0 is returned and StoreProcessesAsync is never
            // called, so no stored children are upserted or pruned.
            if (payload.TaskInstances.Count == 0) return 0;

            // Roots are upserted first; StoreProcessesAsync then writes and prunes the child trees
            // for the same accepted ids.
            await Repository.DbContext.BulkInsertOrUpdateAsync(payload.TaskInstances, null, null, null, token)
                .ConfigureAwait(false);
            await StoreProcessesAsync(payload, token).ConfigureAwait(false);
            // The count is the number of accepted roots only; child rows written are not included.
            return payload.TaskInstances.Count;
        }
    }

    /// <summary>
    /// 准备待写入的任务实例及运行时子记录。
    /// </summary>
    private async Task<RuntimePayload> CreateRuntimePayloadAsync(
        List<TaskInstance> taskInstances,
        CancellationToken token)
    {
        // Blank or whitespace ids are left out of both lookups and also out of accepted below, so
        // such instances are never written.
        var ids = taskInstances
            .Where(task => !string.IsNullOrWhiteSpace(task.Id))
            .Select(task => task.Id)
            .ToArray();
        var deleted = await RuntimeStoreService.GetDeletedRootsAsync<TaskInstanceEntity>(
            Repository.DbContext,
            ids,
            token).ConfigureAwait(false);

        // One query per batch reads each stored root's UpdateAt and the latest UpdateAt among its
        // processes, actions and parameters; the nullable casts let Max yield null for a root with
        // no children at that level.
        var existing = await Repository.DbContext.Set<TaskInstanceEntity>()
            .Where(task => ids.Contains(task.Id))
            .Select(task => new
            {
                task.Id,
                task.UpdateAt,
                ProcessUpdateAt = task.TaskInstanceProcesses
                    .Max(process => (DateTime?)process.UpdateAt),
                ActionUpdateAt = task.TaskInstanceProcesses
                    .SelectMany(process => process.TaskInstanceActions)
                    .Max(action => (DateTime?)action.UpdateAt),
                ParameterUpdateAt = task.TaskInstanceProcesses
                    .SelectMany(process => process.TaskInstanceActions)
                    .SelectMany(action => action.TaskInstanceParameters)
                    .Max(parameter => (DateTime?)parameter.UpdateAt)
            }).ToDictionaryAsync(task => task.Id, token).ConfigureAwait(false);

        var accepted = taskInstances.Where(task => !string.IsNullOrWhiteSpace(task.Id)).ToList();
        // Ids recorded as deleted are dropped here without an error, whereas AddAsync throws for
        // them.
        accepted.RemoveAll(task => deleted.Contains(task.Id));
        // 任务实例或运行时子记录存在不早于调用方原始快照的 SQLite 更新时间时，不覆盖已存储的记录
        accepted.RemoveAll(task => existing.TryGetValue(task.Id, out var version) &&
                                   (version.UpdateAt >= task.UpdateAt ||
                                    version.ProcessUpdateAt >= task.UpdateAt ||
                                    version.ActionUpdateAt >= task.UpdateAt ||
                                    version.ParameterUpdateAt >= task.UpdateAt));
        // With both filters, a snapshot with UpdateAt 10:00 is dropped when the stored root or any
        // stored child has UpdateAt 10:00 or later, and kept when all four stored values are
        // earlier or null; ids not yet stored are kept. If nothing remains, the shared Empty
        // payload is returned.
        if (accepted.Count == 0)
            return RuntimePayload.Empty;

        // Roots are mapped in one call; the three child lists start empty and are filled below.
        var payload = new RuntimePayload(
            Mapper.Map<List<TaskInstanceEntity>>(accepted),
            [],
            [],
            []);
        // Children are collected into flat lists in tree order, so StoreProcessesAsync can upsert
        // each level with one bulk call.
        foreach (var task in accepted)
        {
            foreach (var process in task.TaskInstanceProcesses)
            {
                payload.TaskInstanceProcesses.Add(Mapper.Map<TaskInstanceProcessEntity>(process));
                foreach (var action in process.TaskInstanceActions)
                {
                    payload.TaskInstanceActions.Add(Mapper.Map<TaskInstanceActionEntity>(action));
                    // Each action's parameters are mapped as a list and appended after that
                    // action.
                    payload.TaskInstanceParameters.AddRange(Mapper.Map<List<TaskInstanceParameterEntity>>(action.TaskInstanceParameters));
                }
            }
        }

        return payload;
    }

    /// <summary>
    /// 在同一事务中保存工序树并删除已被新树替换的旧子记录。
    /// </summary>
    private async Task StoreProcessesAsync(RuntimePayload payload, CancellationToken token)
    {
        // Ordinal set of accepted root ids that scopes every check and every prune below to the
        // trees in this payload; roots that were filtered out keep their stored children.
        var taskIds = payload.TaskInstances.Select(task => task.Id).ToHashSet(StringComparer.Ordinal);
        // These three queries are only composed here; they are evaluated when DeleteMissingAsync
        // uses them, which happens after the upserts.
        var processes = Repository.DbContext.Set<TaskInstanceProcessEntity>()
            .Where(process => taskIds.Contains(process.TaskInstanceId));
        // Actions are scoped through their process id and parameters through their action id, so
        // each level narrows down to taskIds through the level above.
        var actions = Repository.DbContext.Set<TaskInstanceActionEntity>()
            .Where(action => processes.Any(process => process.Id == action.TaskInstanceProcessId));
        var parameters = Repository.DbContext.Set<TaskInstanceParameterEntity>()
            .Where(parameter => actions.Any(action => action.Id == parameter.ActionId));

        // CheckScopeAsync gets each child list, the accepted ids and a selector from a stored
        // child to its root id: direct for processes, through the process for actions, and through
        // the action and process for parameters. All three checks finish before any child row is
        // upserted.
        await RuntimeStoreService.CheckScopeAsync(Repository.DbContext, e => e.TaskInstanceId, taskIds,
            payload.TaskInstanceProcesses, token).ConfigureAwait(false);
        await RuntimeStoreService.CheckScopeAsync(Repository.DbContext, e => e.TaskInstanceProcess.TaskInstanceId,
            taskIds, payload.TaskInstanceActions, token).ConfigureAwait(false);
        await RuntimeStoreService.CheckScopeAsync(Repository.DbContext,
            e => e.TaskInstanceAction.TaskInstanceProcess.TaskInstanceId, taskIds, payload.TaskInstanceParameters,
            token).ConfigureAwait(false);

        // Each level is upserted only when it is non-empty, in parent-to-child order: processes,
        // then actions, then parameters.
        if (payload.TaskInstanceProcesses.Count > 0)
            await Repository.DbContext.BulkInsertOrUpdateAsync(payload.TaskInstanceProcesses, null, null, null, token)
                .ConfigureAwait(false);
        if (payload.TaskInstanceActions.Count > 0)
            await Repository.DbContext.BulkInsertOrUpdateAsync(payload.TaskInstanceActions, null, null, null, token)
                .ConfigureAwait(false);
        if (payload.TaskInstanceParameters.Count > 0)
            await Repository.DbContext.BulkInsertOrUpdateAsync(payload.TaskInstanceParameters, null, null, null, token)
                .ConfigureAwait(false);

        // Process pruning runs even when the new process list is empty, comparing the stored
        // processes under the accepted roots with the payload.
        await RuntimeStoreService.DeleteMissingAsync(processes, payload.TaskInstanceProcesses, token)
            .ConfigureAwait(false);
        // Actions are pruned only when the payload has processes, and parameters only when it also
        // has actions; otherwise those levels are not pruned here.
        if (payload.TaskInstanceProcesses.Count > 0)
        {
            await RuntimeStoreService.DeleteMissingAsync(actions, payload.TaskInstanceActions, token)
                .ConfigureAwait(false);
            if (payload.TaskInstanceActions.Count > 0)
                await RuntimeStoreService.DeleteMissingAsync(parameters, payload.TaskInstanceParameters, token)
                    .ConfigureAwait(false);
        }
    }

    /// <summary>
    /// 本次 SQLite 事务中新增或更新的运行时记录，以及它们应保留的子节点集合。
    /// </summary>
    private sealed record RuntimePayload(
        List<TaskInstanceEntity> TaskInstances,
        List<TaskInstanceProcessEntity> TaskInstanceProcesses,
        List<TaskInstanceActionEntity> TaskInstanceActions,
        List<TaskInstanceParameterEntity> TaskInstanceParameters)
    {
        /// <summary>
        /// 无需写入任何记录时使用的空集合。
        /// </summary>
        internal static RuntimePayload Empty { get; } = new([], [], [], []);
    }

    #region 运行时状态变更

    /// <summary>
    /// 发布任务实例（将状态置为 <see cref="TaskInstanceConst.State.Release"/>）
    /// </summary>
    public Task<int> ReleaseAsync(List<TaskInstanceDto> dtos)
    {
        // Each state change passes a label and a TaskInstanceConst.State value to SetStateAsync;
        // the four methods differ only in those two arguments.
        return SetStateAsync(dtos, "Released", TaskInstanceConst.State.Release);
    }

    /// <summary>
    /// 取消任务实例（将状态置为 <see cref="TaskInstanceConst.State.Cancel"/>）
    /// </summary>
    public Task<int> CancelAsync(List<TaskInstanceDto> dtos)
    {
        return SetStateAsync(dtos, "Canceling", TaskInstanceConst.State.Cancel);
    }

    /// <summary>
    /// 暂停任务实例（将状态置为 <see cref="TaskInstanceConst.State.Pause"/>）
    /// </summary>
    public Task<int> PauseAsync(List<TaskInstanceDto> dtos)
    {
        return SetStateAsync(dtos, "Pausing", TaskInstanceConst.State.Pause);
    }

    /// <summary>
    /// 恢复任务实例（将状态置为 <see cref="TaskInstanceConst.State.Resume"/>）
    /// </summary>
    public Task<int> ResumeAsync(List<TaskInstanceDto> dtos)
    {
        return SetStateAsync(dtos, "Resuming", TaskInstanceConst.State.Resume);
    }

    #endregion

    #region 根据时间删除数据（定时清理工具）

    /// <summary>
    /// 删除 3 个月前创建的任务
    /// </summary>
    /// <param name="type">任务类型，为 null 时不限定</param>
    /// <returns>受影响的行数</returns>
    public Task<int> DeleteM3Async(string? type = null)
    {
        // The cutoff is Clock.Now minus three calendar months; AddMonths clamps the day, so May 31
        // gives February 28 or 29.
        return DeleteAsync(type, Clock.Now.AddMonths(-3));
    }

    /// <summary>
    /// 删除 1 个月前创建的任务
    /// </summary>
    /// <param name="type">任务类型，为 null 时不限定</param>
    /// <returns>受影响的行数</returns>
    public Task<int> DeleteM1Async(string? type = null)
    {
        // The cutoff is one calendar month before Clock.Now, with the same day clamping as
        // DeleteM3Async.
        return DeleteAsync(type, Clock.Now.AddMonths(-1));
    }

    /// <summary>
    /// 删除 1 周前创建的任务
    /// </summary>
    /// <param name="type">任务类型，为 null 时不限定</param>
    /// <returns>受影响的行数</returns>
    public Task<int> DeleteW1Async(string? type = null)
    {
        // The cutoff is seven days before Clock.Now.
        return DeleteAsync(type, Clock.Now.AddDays(-7));
    }

    /// <summary>
    /// 删除 1 天前创建的任务
    /// </summary>
    /// <param name="type">任务类型，为 null 时不限定</param>
    /// <returns>受影响的行数</returns>
    public Task<int> DeleteD1Async(string? type = null)
    {
        // The cutoff is one day before Clock.Now.
        return DeleteAsync(type, Clock.Now.AddDays(-1));
    }

    /// <summary>
    /// 删除所有任务（按类型）
    /// </summary>
    /// <param name="type">任务类型，为 null 时不限定</param>
    /// <returns>受影响的行数</returns>
    public Task<int> DeleteAllAsync(string? type = null)
    {
        // A null type makes the predicate true for every row; otherwise only rows whose Type
        // equals it are removed, through the cascading delete.
        return DeleteByPredicateAsync(e => type == null || e.Type == type);
    }

    /// <summary>
    /// 删除指定天数前创建的任务（按类型）
    /// </summary>
    /// <param name="type">任务类型，为 null 时不限定</param>
    /// <param name="day">指定数字前的时间点（如 30 表示 30 天前）</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>受影响的行数</returns>
    public Task<int> DeleteDayAsync(string? type = null, double day = 30,
        CancellationToken cancellationToken = default)
    {
        // day is a double, so fractions work: 0.5 gives a cutoff twelve hours before Clock.Now,
        // and a negative value gives a cutoff in the future.
        return DeleteAsync(type, Clock.Now.AddDays(-day), cancellationToken);
    }

    /// <summary>
    /// 根据条件并级联删除任务实例及其运行时记录
    /// </summary>
    /// <param name="predicate">条件表达式（基于 TaskInstanceEntity）</param>
    /// <returns>影响的行数</returns>
    private Task<int> DeleteByPredicateAsync(Expression<Func<TaskInstanceEntity, bool>> predicate,
        CancellationToken cancellationToken = default)
    {
        // Every predicate-based delete ends here: the filtered root query is passed to
        // RuntimeStoreService.DeleteRootsAsync on the repository's DbContext, together with the
        // cancellation token.
        return RuntimeStoreService.DeleteRootsAsync(Repository.DbContext, Repository.DbContext.Set<TaskInstanceEntity>().Where(predicate), null, cancellationToken);
    }

    #endregion
}
