/*
 * Loads and saves the fleet's runtime state through one EF Core context. It loads a snapshot and
 * maps it to models, sets lock or enable flags on resources, and writes change batches. Every
 * batch write goes through WriteAsync. WriteAsync either joins an ambient serializable transaction
 * or opens and commits its own inside RuntimeWriteStrategy, and it reports a dropped connection as
 * RuntimeConnectionException. Batch writes run in a fixed order: a prepare callback builds the
 * working copy, then task and instant roots are deleted, then the batch is sanitized and stored.
 * DeleteRootsAsync journals a hashed key for each root id before deleting the rows in the same
 * transaction.
 */
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text;
using EFCore.BulkExtensions;
using Common.Mapping;
using Common.Frame.Contexts;
using Common.NETCore;
using Common.Service.Entities;
using WELBEZO.Data.Entities.Data;
using WELBEZO.Data.Models.RuntimeStore;
using WELBEZO.Data.Services.Data.Interfaces;
using WELBEZO.Data.Services.Flow.Interfaces;
using WELBEZO.Data.Services.Instant.Interfaces;
using WELBEZO.Data.Services.Record.Interfaces;
using WELBEZO.Data.Services.Runtime.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace WELBEZO.Data.Services.Runtime;

/// <summary>
/// 运行态状态存储服务
/// </summary>
public sealed partial class RuntimeStoreService(FrameContext frameContext, ICarService carService, ICarInstantActionService carInstantActionService, ITaskInstanceService taskInstanceService, ICarTrafficService carTrafficService, IDiaryService diaryService, IAlarmService alarmService) : IRuntimeStoreService, IResourceStateStoreService
{
    #region 内部字段

    /// <summary>
    /// Database context used by the snapshot load, the resource state updates and
    /// ApplyRuntimeAsync.
    /// </summary>
    private readonly FrameContext _frameContext = frameContext;
    private readonly ICarService _carService = carService;
    private readonly ICarInstantActionService _carInstantActionService = carInstantActionService;
    private readonly ITaskInstanceService _taskInstanceService = taskInstanceService;
    private readonly ICarTrafficService _carTrafficService = carTrafficService;
    private readonly IDiaryService _diaryService = diaryService;
    private readonly IAlarmService _alarmService = alarmService;
    /// <summary>
    /// Prefix of every key that RootDeleteKey builds for the deletion journal.
    /// </summary>
    public const string RootDeleteKeyPrefix = "$RD";

    #endregion

    #region 方法

    /// <summary>
    /// 生成删除标记键
    /// </summary>
    /// <typeparam name="TEntity">实体类型</typeparam>
    /// <param name="id">被删除标识</param>
    /// <returns>删除标记键</returns>
    private static string RootDeleteKey<TEntity>(string id) => RootDeleteKeyPrefix + Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes((typeof(TEntity) == typeof(Entities.Flow.TaskInstanceEntity) ? "T:" : "I:") + id))).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>
    /// 获取已经登记的删除标记
    /// </summary>
    /// <typeparam name="TEntity">待删除实体</typeparam>
    /// <param name="context">数据库上下文</param>
    /// <param name="ids">删除标识</param>
    /// <param name="token">取消令牌</param>
    /// <returns>已经登记的标识</returns>
    internal static async Task<HashSet<string>> GetDeletedRootsAsync<TEntity>(DbContext context, IEnumerable<string> ids, CancellationToken token)
    {
        // Journal rows are split by entity type: "T" for task instances and "I" for every other
        // entity. This matches the "T:" or "I:" prefix hashed into each key.
        string type = typeof(TEntity) == typeof(Entities.Flow.TaskInstanceEntity) ? "T" : "I";
        // Each key is "$RD" plus the SHA-256 of type prefix and id in URL-safe Base64. The 32-byte
        // hash gives 44 Base64 characters with one '=' pad, which is trimmed to 43, so every key
        // is 46 characters whatever the id length.
        string[] keys = [.. ids.Select(RootDeleteKey<TEntity>)];
        // Only the keys are fetched here; matching them back to ids happens in memory.
        HashSet<string> found = await context.Set<DeletionJournalEntity>().Where(item => item.EntityType == type).Where(item => keys.Contains(item.Key)).Select(static item => item.Key).ToHashSetAsync(token).ConfigureAwait(false);
        // Recomputes each id's key to map found keys back to ids. The result therefore holds ids,
        // not keys, and ids with no journal row are dropped.
        return [.. ids.Where(id => found.Contains(RootDeleteKey<TEntity>(id)))];
    }

    /// <summary>
    /// 登记标识后删除运行态记录
    /// </summary>
    /// <typeparam name="TEntity">待删除实体</typeparam>
    /// <param name="context">数据库上下文</param>
    /// <param name="query">删除查询</param>
    /// <param name="requestedIds">删除标识</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>删除行数</returns>
    internal static Task<int> DeleteRootsAsync<TEntity>(DbContext context, IQueryable<TEntity> query, IEnumerable<string>? requestedIds = null, CancellationToken cancellationToken = default) where TEntity : AuditEntity => WriteAsync(context, async token =>
    {
        // With no requested ids, every row of query is a candidate. Otherwise only rows both in
        // query and requested are candidates, so requested ids that do not exist or lie outside
        // query are ignored.
        IQueryable<string> ids = requestedIds is null ? query.Select(static item => item.Id) : query.Select(static item => item.Id).Where(id => requestedIds.Contains(id));
        // Materialising the ids fixes the exact set that is journaled and then deleted.
        string[] rows = await ids.ToArrayAsync(token).ConfigureAwait(false);
        // Nothing matched, so no journal row is written and no delete is sent.
        if (rows.Length == 0)
        {
            return 0;
        }
        string type = typeof(TEntity) == typeof(Entities.Flow.TaskInstanceEntity) ? "T" : "I";
        // Ids already journaled are skipped below, so deleting the same id again adds no second
        // journal row.
        HashSet<string> existing = await GetDeletedRootsAsync<TEntity>(context, rows, token).ConfigureAwait(false);
        foreach (string row in rows)
        {
            string key = RootDeleteKey<TEntity>(row);
            if (!existing.Contains(row))
            {
                // Journal rows are inserted before the delete, inside the same transaction, so a
                // later failure leaves both uncommitted together.
                _ = await context.Set<DeletionJournalEntity>().InsertOnDeduplicateAsync([DeletionJournalEntity.Create(key, type)], upsert: false, cancellationToken: token).ConfigureAwait(false);
            }
        }
        // Deletes by the materialised ids rather than the original query, so the count can be
        // compared with rows.
        int deleted = await query.Where(item => rows.Contains(item.Id)).DeleteFromQueryAsync(token).ConfigureAwait(false);
        // A count that differs means rows vanished or changed between the read and the delete.
        // Throwing leaves the transaction uncommitted, so journal entries are not kept without
        // their deletions.
        if (deleted != rows.Length)
        {
            throw new InvalidOperationException($"{EntityName<TEntity>()}标识已变化。");
        }
        foreach (string row in rows)
        {
            // The bulk delete bypasses the change tracker, so tracked copies of deleted rows are
            // detached. Otherwise a later SaveChanges would still treat them as existing.
            context.ChangeTracker.Entries<TEntity>().SingleOrDefault(item => item.Entity.Id == row)?.State = EntityState.Detached;
        }
        return deleted;
    }, cancellationToken);

    /// <summary>
    /// 诊断计时起点；诊断关闭时为 0。
    /// </summary>
    internal static long MeasureStart()
    {
        // Returning 0 when diagnostics are off lets MeasureEnd skip all work by testing started
        // alone.
        return Diagnostics.IsEnabled() ? Stopwatch.GetTimestamp() : 0;
    }

    /// <summary>
    /// 结束诊断计时。
    /// </summary>
    internal static void MeasureEnd(string stage, long started)
    {
        // A start of 0 came from MeasureStart with diagnostics off, so nothing is written.
        if (started is 0)
        {
            return;
        }
        // Any exception from the diagnostics writer is swallowed, so timing never fails the
        // surrounding operation.
        try
        {
            Diagnostics.Write(stage, Stopwatch.GetElapsedTime(started).TotalMilliseconds);
        }
        catch
        {
            // 诊断监听器不能改变运行态写入。
        }
    }

    /// <summary>
    /// 加载运行态快照
    /// </summary>
    /// <returns>运行态快照结果</returns>
    public async Task<RuntimeGetResult> LoadRuntimeAsync(CancellationToken cancellationToken = default)
    {
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // A 60 second limit is added on top of the caller's token, except when a debugger is
        // attached.
        if (!Debugger.IsAttached)
        {
            timeout.CancelAfter(TimeSpan.FromSeconds(60));
        }
        CancellationToken token = timeout.Token;
        // Loads every snapshot set through LoadFleetDataAsync in one RuntimeWriteStrategy run. The
        // result is a tuple whose eighth element is itself a tuple of five more sets.
        var graph = await new RuntimeWriteStrategy(_frameContext).RunAsync(LoadFleetDataAsync, token).ConfigureAwait(false);
        // Checked again, so a timeout or cancellation that fires as loading finishes still
        // surfaces instead of returning a snapshot.
        token.ThrowIfCancellationRequested();
        // Zones and nodes map with ConfigureMapper, and the other sets map with null overwriting
        // enabled. Task instances are assembled by BuildTaskInstances rather than mapped directly.
        return new(graph.Item1.Map<List<Models.Base.Zone>>(options: ConfigureMapper), graph.Item2.Map<List<Models.Base.Node>>(options: ConfigureMapper), graph.Item3.Map<List<Models.Base.Edge>>(options: options => options.OverwriteNulls()), graph.Item4.Map<List<Models.Data.Car>>(options: options => options.OverwriteNulls()), graph.Item5.Map<List<Models.Data.Standby>>(options: options => options.OverwriteNulls()), graph.Item6.Map<List<Models.Data.Charge>>(options: options => options.OverwriteNulls()), graph.Item7.Map<List<Models.Data.Avoid>>(options: options => options.OverwriteNulls()), graph.Item8.Item1.Map<List<Models.Flow.TaskTemplate>>(options: options => options.OverwriteNulls()), graph.Item8.Item2.Map<List<Models.Instant.CarInstantAction>>(options: options => options.OverwriteNulls()), BuildTaskInstances(graph.Item8.Item3), graph.Item8.Item4.Map<List<Models.Data.CarTraffic>>(options: options => options.OverwriteNulls()), graph.Item8.Item5.Map<List<Models.Base.Map>>(options: options => options.OverwriteNulls()));
    }

    /// <summary>
    /// 设置资源状态
    /// </summary>
    /// <param name="kind">资源类型</param>
    /// <param name="lockState">状态类型</param>
    /// <param name="keyValues">资源标识</param>
    /// <param name="value">状态值</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>命中标识和影响行数</returns>
    public async Task<(List<string> Ids, int Count)> SetResourceStateAsync(ResourceKind kind, bool lockState, List<string> keyValues, bool value, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(keyValues);
        cancellationToken.ThrowIfCancellationRequested();
        // Drops blank keys and removes duplicates with ordinal comparison; for example, ["A", " ",
        // "A", "a"] becomes ["A", "a"].
        string[] keys = [.. keyValues.Where(static key => !string.IsNullOrWhiteSpace(key)).Distinct(StringComparer.Ordinal)];
        // Nothing usable to change, so it returns without opening a transaction.
        if (keys.Length == 0)
        {
            return ([], 0);
        }
        // Refuses to run inside an ambient transaction, because it begins and commits its own
        // transaction below.
        if (_frameContext.Database.CurrentTransaction is not null)
        {
            throw new InvalidOperationException("资源状态修改必须使用独立的已提交事务。");
        }
        return await new RuntimeWriteStrategy(_frameContext).RunAsync(async token =>
        {
            // Serializable isolation keeps the existence check and the update in
            // SetResourceStateCoreAsync consistent with each other. An unknown kind throws before
            // commit, so this transaction is disposed uncommitted.
            await using IDbContextTransaction transaction = await _frameContext.Database.BeginTransactionAsync(IsolationLevel.Serializable, token).ConfigureAwait(false);
            (List<string> Keys, int Changed) result = kind switch
            {
                ResourceKind.Car => await SetResourceStateCoreAsync<Entities.Data.CarEntity>(keys, lockState, value, token).ConfigureAwait(false),
                ResourceKind.Map => await SetResourceStateCoreAsync<Entities.Base.MapEntity>(keys, lockState, value, token).ConfigureAwait(false),
                ResourceKind.Zone => await SetResourceStateCoreAsync<Entities.Base.ZoneEntity>(keys, lockState, value, token).ConfigureAwait(false),
                ResourceKind.Node => await SetResourceStateCoreAsync<Entities.Base.NodeEntity>(keys, lockState, value, token).ConfigureAwait(false),
                ResourceKind.Edge => await SetResourceStateCoreAsync<Entities.Base.EdgeEntity>(keys, lockState, value, token).ConfigureAwait(false),
                _ => throw new ArgumentOutOfRangeException(nameof(kind))
            };
            // Cancellation is honoured up to this point. The commit then runs with
            // CancellationToken.None so it is not cut off midway.
            token.ThrowIfCancellationRequested();
            await transaction.CommitAsync(CancellationToken.None).ConfigureAwait(false);
            return result;
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// 设置资源状态
    /// </summary>
    /// <typeparam name="TEntity">待处理实体</typeparam>
    /// <param name="keys">待处理标识</param>
    /// <param name="lockState">锁定状态标记</param>
    /// <param name="value">状态值</param>
    /// <param name="token">取消令牌</param>
    /// <returns>命中标识和影响行数</returns>
    private async Task<(List<string> keys, int changed)> SetResourceStateCoreAsync<TEntity>(string[] keys, bool lockState, bool value, CancellationToken token) where TEntity : AuditEntity
    {
        // Only ids that exist are updated and reported. For example, keys ["a","b","c"] with only
        // a and b stored give found ["a","b"] and changed 2.
        List<string> found = await _frameContext.Set<TEntity>().Where(item => keys.Contains(item.Id)).Select(item => item.Id).ToListAsync(token).ConfigureAwait(false);
        if (found.Count == 0)
        {
            return ([], 0);
        }
        // lockState picks the column: true writes the IsLock property by name through EF.Property,
        // and false writes IsEnable. Both branches also stamp UpdateAt from Clock.Now in a single
        // bulk UPDATE.
        int changed = lockState ? await _frameContext.Set<TEntity>().Where(item => found.Contains(item.Id)).ExecuteUpdateAsync(setters => setters.SetProperty(item => EF.Property<bool>(item, "IsLock"), value).SetProperty(item => item.UpdateAt, Common.NETCore.Timing.Clock.Now), token).ConfigureAwait(false) : await _frameContext.Set<TEntity>().Where(item => found.Contains(item.Id)).ExecuteUpdateAsync(setters => setters.SetProperty(item => item.IsEnable, value).SetProperty(item => item.UpdateAt, Common.NETCore.Timing.Clock.Now), token).ConfigureAwait(false);
        return (found, changed);
    }

    /// <summary>
    /// 同步运行数据集合
    /// </summary>
    /// <param name="batch">运行态变更批量对象</param>
    /// <returns>删除与变更行数</returns>
    public int StoreRuntime(Models.RuntimeStore.RuntimeSetBatch batch)
    {
        // Blocks the calling thread until the asynchronous store completes.
        return StoreRuntimeAsync(batch).GetAwaiter().GetResult();
    }

    /// <summary>
    /// 同步运行数据集合
    /// </summary>
    /// <param name="batch">运行态变更批量对象</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>删除与变更行数</returns>
    public Task<int> StoreRuntimeAsync(Models.RuntimeStore.RuntimeSetBatch batch, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // An empty batch returns 0 without touching the database. Otherwise CopyForStore is passed
        // as the factory, so the copy is taken inside WriteAsync's prepare step.
        return batch.IsEmpty ? Task.FromResult<int>(0) : ApplyRuntimeAsync(batch.CopyForStore, cancellationToken);
    }

    /// <summary>
    /// 运行变更计算与写入
    /// </summary>
    /// <param name="createBatch">编辑工作树工厂</param>
    /// <param name="cancellationToken">取消令牌</param>
    /// <returns>删除与变更行数</returns>
    public Task<int> ApplyRuntimeAsync(Func<Models.RuntimeStore.RuntimeSetBatch> createBatch, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(createBatch);
        // Filled by the prepare callback below, which WriteAsync invokes before the write
        // delegate; the write depends on that order.
        Models.RuntimeStore.RuntimeSetBatch? work = null;
        return WriteAsync(_frameContext, async token =>
        {
            long started = MeasureStart();
            int deleted = 0;
            // Task instance roots are deleted before instant action roots, and both are deleted
            // before sanitizing and storing.
            if (work!.DeletedTaskIds.Count > 0)
            {
                deleted += await DeleteRootsAsync<Entities.Flow.TaskInstanceEntity>(_frameContext, _frameContext.Set<Entities.Flow.TaskInstanceEntity>(), work.DeletedTaskIds, token).ConfigureAwait(false);
            }

            if (work.DeletedInstantIds.Count > 0)
            {
                deleted += await DeleteRootsAsync<Entities.Instant.CarInstantActionEntity>(_frameContext, _frameContext.Set<Entities.Instant.CarInstantActionEntity>(), work.DeletedInstantIds, token).ConfigureAwait(false);
            }

            // Sanitizing runs after the root deletions and before the core store.
            await SanitizeBatchAsync(work, token).ConfigureAwait(false);
            MeasureEnd("store.sanitize", started);
            // The total is the deleted root rows plus whatever StoreRuntimeCoreAsync reports.
            return deleted + await StoreRuntimeCoreAsync(work, token).ConfigureAwait(false);
        }, cancellationToken, () =>
        {
            long started = MeasureStart();
            // Each prepare call builds a fresh working batch from the factory, and a null batch
            // raises RuntimeSnapshotException.
            work = createBatch() ?? throw new RuntimeSnapshotException("运行态工作树工厂返回空载荷。");
            MeasureEnd("store.copy", started);
            // An empty copy makes WriteAsync return 0 without writing anything.
            return !work.IsEmpty;
        });
    }

    /// <summary>
    /// 在单一事务中写入运行态数据
    /// </summary>
    /// <param name="context">数据库上下文</param>
    /// <param name="write">写入访问器</param>
    /// <param name="token">取消令牌</param>
    /// <param name="prepare">写入前准备，返回 false 时跳过写入</param>
    /// <returns>写入行数</returns>
    internal static async Task<int> WriteAsync(DbContext context, Func<CancellationToken, Task<int>> write, CancellationToken token = default, Func<bool>? prepare = null)
    {
        token.ThrowIfCancellationRequested();
        // When joining an ambient transaction, it must already be serializable. No transaction is
        // begun or committed here, so commit, rollback and retry belong to the caller.
        if (context.Database.CurrentTransaction is not null)
        {
            if (context.Database.CurrentTransaction.GetDbTransaction().IsolationLevel is not IsolationLevel.Serializable)
            {
                throw new InvalidOperationException("运行态聚合写入要求串行化事务，外部事务须保证相同隔离级别并负责重试。");
            }
            return prepare?.Invoke() is false ? 0 : await write(token).ConfigureAwait(false);
        }
        // Without an ambient transaction, prepare, transaction and write all run inside one
        // RuntimeWriteStrategy delegate, so every run of that delegate starts with a new prepare.
        return await new RuntimeWriteStrategy(context).RunAsync(async token =>
        {
            if (prepare?.Invoke() is false)
            {
                return 0;
            }
            long started = MeasureStart();
            // Disposing the transaction without a commit rolls it back, which covers every
            // exception path below.
            await using IDbContextTransaction transaction = await context.Database.BeginTransactionAsync(IsolationLevel.Serializable, token).ConfigureAwait(false);
            MeasureEnd("transaction.begin", started);
            started = MeasureStart();
            DbConnection connection = context.Database.GetDbConnection();
            bool connectionLost = false;
            // Records a drop only on a transition from Open, Executing or Fetching to Closed or
            // Broken. A connection that was never open does not count.
            void OnStateChange(object? sender, StateChangeEventArgs e) => connectionLost |= e.OriginalState is ConnectionState.Open or ConnectionState.Executing or ConnectionState.Fetching && e.CurrentState is ConnectionState.Closed or ConnectionState.Broken;
            connection.StateChange += OnStateChange;
            int result;
            try
            {
                result = await write(token).ConfigureAwait(false);
            }
            catch (InvalidOperationException ex) when (connectionLost)
            {
                // An InvalidOperationException after such a drop becomes
                // RuntimeConnectionException, unless the token was cancelled, in which case
                // cancellation is thrown instead.
                token.ThrowIfCancellationRequested();
                throw new RuntimeConnectionException(ex);
            }
            finally
            {
                // Unsubscribed on every path, so the handler does not outlive this run on a
                // connection that may be reused.
                connection.StateChange -= OnStateChange;
            }
            MeasureEnd("transaction.write", started);
            // This is the last cancellation point. The commit itself uses CancellationToken.None.
            token.ThrowIfCancellationRequested();
            started = MeasureStart();
            await transaction.CommitAsync(CancellationToken.None).ConfigureAwait(false);
            MeasureEnd("transaction.commit", started);
            return result;
        }, token).ConfigureAwait(false);
    }

    /// <summary>
    /// 验证输入是否来自当前记录父级范围
    /// </summary>
    /// <typeparam name="TEntity">实体类型</typeparam>
    /// <param name="context">数据库上下文</param>
    /// <param name="parent">父级标识访问器</param>
    /// <param name="scope">已经授权的父级标识范围</param>
    /// <param name="entities">输入记录</param>
    /// <param name="token">取消令牌</param>
    internal static async Task CheckScopeAsync<TEntity>(DbContext context, Expression<Func<TEntity, string>> parent, IReadOnlySet<string> scope, List<TEntity> entities, CancellationToken token) where TEntity : AuditEntity
    {
        // Empty input has nothing to check.
        string[] ids = [.. entities.Select(item => item.Id).Distinct()];
        if (ids.Length == 0)
        {
            return;
        }
        // Reads parents of stored rows only, so ids not yet in the table return no parent and
        // pass.
        List<string> parents = await context.Set<TEntity>().Where(item => ids.Contains(item.Id)).Select(parent).ToListAsync(token).ConfigureAwait(false);
        // One out-of-scope parent fails the whole list; for example, parents ["p1","p2"] with
        // scope {"p1"} throws.
        if (!parents.All(scope.Contains))
        {
            throw new InvalidOperationException($"{typeof(TEntity).Name}不能跨父级修改。");
        }
    }

    /// <summary>
    /// 删除输入中不存在的范围记录
    /// </summary>
    /// <typeparam name="TEntity">实体类型</typeparam>
    /// <param name="scope">授权后的记录查询</param>
    /// <param name="entities">输入记录</param>
    /// <param name="token">取消令牌</param>
    /// <returns>删除行数</returns>
    internal static Task<int> DeleteMissingAsync<TEntity>(IQueryable<TEntity> scope, List<TEntity> entities, CancellationToken token) where TEntity : AuditEntity
    {
        string[] keepIds = [.. entities.Select(static item => item.Id).Distinct()];
        // An empty input deletes every row in scope. Otherwise rows absent from the input are
        // deleted; for example, scope rows a, b and c with input b leave only b.
        return (keepIds.Length == 0 ? scope : scope.Where(item => !keepIds.Contains(item.Id))).DeleteFromQueryAsync(token);
    }

    /// <summary>
    /// 删除父级集合标识下子记录
    /// </summary>
    /// <typeparam name="TEntity">实体类型</typeparam>
    /// <param name="context">数据库上下文</param>
    /// <param name="query">子级记录</param>
    /// <param name="parent">父级标识访问器</param>
    /// <param name="instant">是否为即时任务车子级记录</param>
    /// <returns>删除行数</returns>
    internal static Task<int> DeleteChildrenAsync<TEntity>(DbContext context, IQueryable<TEntity> query, Expression<Func<TEntity, string>> parent, bool instant = false) where TEntity : AuditEntity => WriteAsync(context, async token =>
    {
        // Collects distinct parent ids only to decide whether query has any rows.
        string[] ids = [.. await query.Select(parent).Distinct().ToArrayAsync(token).ConfigureAwait(false)];
        // If no parent matches, no delete is sent. Otherwise every row of query is deleted in one
        // statement, and the whole call runs with CancellationToken.None.
        return ids.Length == 0 ? 0 : await query.DeleteFromQueryAsync(token).ConfigureAwait(false);
    }, CancellationToken.None);

    #endregion
}
