/*
 * Wraps one DbContext and one entity type with transaction helpers and many overloads for adding,
 * updating, deleting and querying. Tracked writes go through a few private Track* helpers. When
 * another instance with the same key is already tracked, these helpers reuse that instance; they
 * then call SaveChanges and return its row count. Execute* overloads become single set-based
 * statements that bypass the change tracker. The overloads that take names, expressions or tuples
 * are reduced to name/value pairs by ToPairs, ToDictionary and PropertyNames. Key getters are
 * built lazily for each instance, and the SetProperty handle once for each entity type.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Common.EntityFramework.Services.Interfaces;
using Common.EntityFramework.Utility;
using Common.NETCore.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Storage;

namespace Common.EntityFramework.Services
{
    /// <summary>
    /// 仓储 / repository of one entity type on a DbContext.
    /// 写方法返回 SaveChanges 影响的行数; Execute* 直接在数据库执行, 不经过变更跟踪 /
    /// write methods return the rows of SaveChanges; Execute* run in the database, outside the change tracker.
    /// </summary>
    public class Repository<TDbContext, TEntity>(TDbContext dbContext) : IRepository<TDbContext, TEntity>
        where TDbContext : Context
        where TEntity : class
    {
        #region Field

        /// <summary>
        /// Reflection handle for the SetProperty overload of UpdateSettersBuilder that takes a
        /// plain value (its second parameter is the bare generic parameter) rather than a value
        /// expression; Setters closes it over each property's CLR type. As a static field in a
        /// generic class, it is resolved once for each closed entity type, and Single throws at
        /// type initialization unless exactly one overload matches.
        /// </summary>
        private static readonly MethodInfo SetPropertyMethod = typeof(UpdateSettersBuilder<TEntity>).GetMethods()
            .Single(method => method.Name == nameof(UpdateSettersBuilder<TEntity>.SetProperty) && method.IsGenericMethodDefinition &&
                              method.GetParameters()[1].ParameterType.IsGenericParameter);

        /// <summary>
        /// Cache behind KeyValueGetters: one getter for each primary-key property, built from the
        /// DbContext model on first use and reused for every later key extraction by this instance.
        /// </summary>
        private Func<TEntity, object>[]? _keyValueGetters;

        #endregion

        #region Prop

        /// <summary>数据库上下文 / the DbContext</summary>
        public TDbContext DbContext { get; } = dbContext;

        /// <summary>当前事务 / the current transaction, if any</summary>
        public IDbContextTransaction DbContextTransaction => DbContext.Database.CurrentTransaction!;

        /// <summary>实体集 / the entity set</summary>
        protected DbSet<TEntity> Set => DbContext.Set<TEntity>();

        /// <summary>主键读取器 / getters of the primary key values</summary>
        private Func<TEntity, object>[] KeyValueGetters => _keyValueGetters ??= Build.GetKeyValueGetters<TEntity>(Build.GetPrimaryKey<TEntity>(DbContext));

        #endregion

        #region Repository / Transaction 事务

        /// <summary>
        /// The new repository wraps the same DbContext, so it shares this repository's pending
        /// changes, SaveChanges calls and current transaction; each call allocates a new wrapper.
        /// </summary>
        public IRepository<TDbContext, TOtherEntity> GetRepository<TOtherEntity>() where TOtherEntity : class
        {
            return new Repository<TDbContext, TOtherEntity>(DbContext);
        }

        /// <summary>
        /// The opened transaction becomes Database.CurrentTransaction, which Commit, Rollback and
        /// the CommitOrRollback overloads inspect; EF Core refuses to open a second one while it is
        /// active.
        /// </summary>
        public IDbContextTransaction Begin() => DbContext.Database.BeginTransaction();

        public IDbContextTransaction Begin(IsolationLevel isolationLevel) => DbContext.Database.BeginTransaction(isolationLevel);

        public Task<IDbContextTransaction> BeginAsync(CancellationToken cancellationToken = default)
            => DbContext.Database.BeginTransactionAsync(cancellationToken);

        public Task<IDbContextTransaction> BeginAsync(IsolationLevel isolationLevel, CancellationToken cancellationToken = default)
            => DbContext.Database.BeginTransactionAsync(isolationLevel, cancellationToken);

        /// <summary>
        /// Saves first, then commits the open transaction if there is one; without a transaction
        /// the save alone is final. The result is the SaveChanges row count.
        /// </summary>
        public int Commit()
        {
            var rows = DbContext.SaveChanges();
            DbContext.Database.CurrentTransaction?.Commit();
            return rows;
        }

        /// <summary>
        /// Same order as Commit: pending changes are written inside the transaction before the
        /// commit, so a failing save leaves the transaction open for the caller to roll back.
        /// </summary>
        public async Task<int> CommitAsync(CancellationToken cancellationToken = default)
        {
            var rows = await DbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            if (DbContext.Database.CurrentTransaction is { } transaction)
            {
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            }

            return rows;
        }

        /// <summary>
        /// Clearing the change tracker detaches every entity on this shared DbContext, not only
        /// this repository's type, so a later SaveChanges does not write the rolled-back changes
        /// again.
        /// </summary>
        public void Rollback()
        {
            DbContext.Database.CurrentTransaction?.Rollback();
            DbContext.ChangeTracker.Clear();
        }

        public async Task RollbackAsync(CancellationToken cancellationToken = default)
        {
            if (DbContext.Database.CurrentTransaction is { } transaction)
            {
                await transaction.RollbackAsync(cancellationToken).ConfigureAwait(false);
            }

            DbContext.ChangeTracker.Clear();
        }

        /// <summary>
        /// 在事务中执行并保存, 出错回滚 / runs the action in a transaction, saves and commits; rolls back on an exception.
        /// 已在事务中时只执行并保存 / inside an outer transaction it only runs and saves.
        /// </summary>
        public int CommitOrRollback(Action action)
        {
            // Nested case: the outer transaction owns commit and rollback, so an exception from
            // the action or the save propagates without a rollback here, and the tracker keeps its
            // entries.
            if (DbContext.Database.CurrentTransaction != null)
            {
                action();
                return DbContext.SaveChanges();
            }

            // The transaction is owned here, and the using disposes it after the commit or
            // rollback on every path.
            using var transaction = Begin();
            try
            {
                action();
                var rows = DbContext.SaveChanges();
                transaction.Commit();
                return rows;
            }
            catch
            {
                // The rollback undoes the database writes, and clearing the tracker stops the next
                // SaveChanges on this context from retrying the failed entities; the original
                // exception is rethrown unchanged.
                transaction.Rollback();
                DbContext.ChangeTracker.Clear();
                throw;
            }
        }

        public async Task<int> CommitOrRollbackAsync(Func<Task> action, CancellationToken cancellationToken = default)
        {
            if (DbContext.Database.CurrentTransaction != null)
            {
                await action().ConfigureAwait(false);
                return await DbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }

            await using var transaction = await BeginAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                await action().ConfigureAwait(false);
                var rows = await DbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
                await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
                return rows;
            }
            catch
            {
                // CancellationToken.None lets the rollback run even when the failure was a
                // cancellation of cancellationToken, which would otherwise make RollbackAsync stop
                // with an OperationCanceledException.
                await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
                DbContext.ChangeTracker.Clear();
                throw;
            }
        }

        #endregion

        #region Add 新增

        /// <summary>
        /// Every Add, Update and Delete overload ends with its own SaveChanges. That call writes
        /// all pending changes on the DbContext, including changes made outside this repository,
        /// and returns the total of affected rows.
        /// </summary>
        public int Add(TEntity entity)
        {
            Set.Add(entity);
            return DbContext.SaveChanges();
        }

        public async Task<int> AddAsync(TEntity entity, CancellationToken cancellationToken = default)
        {
            await Set.AddAsync(entity, cancellationToken).ConfigureAwait(false);
            return await DbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }

        public int Add(List<TEntity> entities)
        {
            Set.AddRange(entities);
            return DbContext.SaveChanges();
        }

        public async Task<int> AddAsync(List<TEntity> entities, CancellationToken cancellationToken = default)
        {
            await Set.AddRangeAsync(entities, cancellationToken).ConfigureAwait(false);
            return await DbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Single-entity overloads wrap the entity in a one-element list and reuse the list path,
        /// so both follow the same key lookup and tracking rules.
        /// </summary>
        public int AddOrUpdate(TEntity entity) => AddOrUpdate([entity]);

        public Task<int> AddOrUpdateAsync(TEntity entity, CancellationToken cancellationToken = default)
            => AddOrUpdateAsync([entity], cancellationToken);

        /// <summary>主键已存在的修改, 其余新增 / updates the entities whose key exists, adds the rest</summary>
        public int AddOrUpdate(List<TEntity> entities)
        {
            // An empty list returns 0 before any query or SaveChanges, so this call saves no other
            // pending changes on the context.
            if (entities.Count == 0) return 0;

            // Existing rows are read with AsNoTracking, so the loaded copies never enter the
            // tracker and cannot clash with the caller's instances of the same keys; they only
            // decide between update and insert.
            var existing = Set.AsNoTracking().Where(Build.BuildKeyPredicate<TEntity>(DbContext, KeysOf(entities))).ToList();
            TrackAddOrUpdate(entities, existing);
            return DbContext.SaveChanges();
        }

        public async Task<int> AddOrUpdateAsync(List<TEntity> entities, CancellationToken cancellationToken = default)
        {
            if (entities.Count == 0) return 0;

            var existing = await Set.AsNoTracking().Where(Build.BuildKeyPredicate<TEntity>(DbContext, KeysOf(entities)))
                .ToListAsync(cancellationToken).ConfigureAwait(false);
            TrackAddOrUpdate(entities, existing);
            return await DbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }

        #endregion

        #region Update 修改

        public int Update(TEntity entity) => Update([entity]);

        public Task<int> UpdateAsync(TEntity entity, CancellationToken cancellationToken = default) => UpdateAsync([entity], cancellationToken);

        /// <summary>
        /// Whole-entity update: all properties of each entity are written. Because it goes through
        /// TrackModified, an already tracked copy with the same key is updated instead of attaching
        /// a second instance.
        /// </summary>
        public int Update(List<TEntity> entities)
        {
            foreach (var entity in entities) TrackModified(entity);
            return DbContext.SaveChanges();
        }

        public Task<int> UpdateAsync(List<TEntity> entities, CancellationToken cancellationToken = default)
        {
            foreach (var entity in entities) TrackModified(entity);
            return DbContext.SaveChangesAsync(cancellationToken);
        }

        /// <summary>
        /// Loads the matching rows as tracked entities, applies the name/value pairs to each entry,
        /// and saves. This costs one read plus row-by-row updates, unlike ExecuteUpdate, but the
        /// loaded entities stay tracked with their new values.
        /// </summary>
        public int Update(Expression<Func<TEntity, bool>> whereExpression, IDictionary<string, object> propertyValues)
        {
            foreach (var entity in Set.Where(whereExpression).ToList()) Build.ApplyPropertyValues(DbContext.Entry(entity), ToPairs(propertyValues));
            return DbContext.SaveChanges();
        }

        public async Task<int> UpdateAsync(Expression<Func<TEntity, bool>> whereExpression, IDictionary<string, object> propertyValues, CancellationToken cancellationToken = default)
        {
            foreach (var entity in await Set.Where(whereExpression).ToListAsync(cancellationToken).ConfigureAwait(false))
            {
                Build.ApplyPropertyValues(DbContext.Entry(entity), ToPairs(propertyValues));
            }

            return await DbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// The expression is reduced to its member name and sent to the dictionary overload, so e
        /// =&gt; e.Name with value x becomes { ["Name"] = x }.
        /// </summary>
        public int Update<TProperty>(Expression<Func<TEntity, bool>> whereExpression, Expression<Func<TEntity, TProperty>> propertyExpression, object value)
            => Update(whereExpression, new Dictionary<string, object> { [PropertyName(propertyExpression)] = value });

        public Task<int> UpdateAsync<TProperty>(Expression<Func<TEntity, bool>> whereExpression, Expression<Func<TEntity, TProperty>> propertyExpression, object value, CancellationToken cancellationToken = default)
            => UpdateAsync(whereExpression, new Dictionary<string, object> { [PropertyName(propertyExpression)] = value }, cancellationToken);

        public int Update(TEntity entity, params string[] propertyNames) => Update([entity], propertyNames);

        public Task<int> UpdateAsync(TEntity entity, string[] propertyNames, CancellationToken cancellationToken = default)
            => UpdateAsync([entity], propertyNames, cancellationToken);

        /// <summary>只修改指定属性 / updates only the named properties</summary>
        public int Update(List<TEntity> entities, params string[] propertyNames)
        {
            foreach (var entity in entities) TrackModifiedOnly(entity, propertyNames);
            return DbContext.SaveChanges();
        }

        public Task<int> UpdateAsync(List<TEntity> entities, string[] propertyNames, CancellationToken cancellationToken = default)
        {
            foreach (var entity in entities) TrackModifiedOnly(entity, propertyNames);
            return DbContext.SaveChangesAsync(cancellationToken);
        }

        public int Update(TEntity entity, params Expression<Func<TEntity, object>>[] propertyExpressions)
            => Update([entity], PropertyNames(propertyExpressions));

        public Task<int> UpdateAsync(TEntity entity, Expression<Func<TEntity, object>>[] propertyExpressions, CancellationToken cancellationToken = default)
            => UpdateAsync([entity], PropertyNames(propertyExpressions), cancellationToken);

        public int Update(List<TEntity> entities, params Expression<Func<TEntity, object>>[] propertyExpressions)
            => Update(entities, PropertyNames(propertyExpressions));

        public Task<int> UpdateAsync(List<TEntity> entities, Expression<Func<TEntity, object>>[] propertyExpressions, CancellationToken cancellationToken = default)
            => UpdateAsync(entities, PropertyNames(propertyExpressions), cancellationToken);

        /// <summary>重新写入符合条件的实体的指定属性 / writes the named properties of the matching entities again</summary>
        public int Update(Expression<Func<TEntity, bool>> whereExpression, params Expression<Func<TEntity, object>>[] propertyExpressions)
            => Update(Set.AsNoTracking().Where(whereExpression).ToList(), PropertyNames(propertyExpressions));

        /// <summary>
        /// Entities are read untracked and passed to TrackModifiedOnly with their own loaded
        /// values. If another instance with the same key is already tracked, these database values
        /// are copied into it for the named properties, replacing its in-memory values before the
        /// save.
        /// </summary>
        public async Task<int> UpdateAsync(Expression<Func<TEntity, bool>> whereExpression, Expression<Func<TEntity, object>>[] propertyExpressions, CancellationToken cancellationToken = default)
        {
            var entities = await Set.AsNoTracking().Where(whereExpression).ToListAsync(cancellationToken).ConfigureAwait(false);
            return await UpdateAsync(entities, PropertyNames(propertyExpressions), cancellationToken).ConfigureAwait(false);
        }

        public int Update(TEntity entity, params (string propertyName, object value)[] keyValues) => Update([entity], keyValues);

        public Task<int> UpdateAsync(TEntity entity, (string propertyName, object value)[] keyValues, CancellationToken cancellationToken = default)
            => UpdateAsync([entity], keyValues, cancellationToken);

        /// <summary>给属性赋新值并只修改这些属性 / sets the values and updates only these properties</summary>
        public int Update(List<TEntity> entities, params (string propertyName, object value)[] keyValues)
        {
            // Assigns each pair to the entity, or to the tracked copy with the same key, and flags
            // only those properties; all other properties keep the state the tracker already has.
            foreach (var entity in entities) TrackModifiedValues(entity, ToPairs(keyValues));
            return DbContext.SaveChanges();
        }

        public Task<int> UpdateAsync(List<TEntity> entities, (string propertyName, object value)[] keyValues, CancellationToken cancellationToken = default)
        {
            foreach (var entity in entities) TrackModifiedValues(entity, ToPairs(keyValues));
            return DbContext.SaveChangesAsync(cancellationToken);
        }

        public int Update(Expression<Func<TEntity, bool>> whereExpression, params (string propertyName, object value)[] keyValues)
            => Update(whereExpression, ToDictionary(keyValues));

        public Task<int> UpdateAsync(Expression<Func<TEntity, bool>> whereExpression, (string propertyName, object value)[] keyValues, CancellationToken cancellationToken = default)
            => UpdateAsync(whereExpression, ToDictionary(keyValues), cancellationToken);

        public int Update(TEntity entity, params (Expression<Func<TEntity, object>> propertyExpression, object value)[] propertyExpressions)
            => Update([entity], propertyExpressions);

        public Task<int> UpdateAsync(TEntity entity, (Expression<Func<TEntity, object>> propertyExpression, object value)[] propertyExpressions, CancellationToken cancellationToken = default)
            => UpdateAsync([entity], propertyExpressions, cancellationToken);

        public int Update(List<TEntity> entities, params (Expression<Func<TEntity, object>> propertyExpression, object value)[] propertyExpressions)
        {
            foreach (var entity in entities) TrackModifiedValues(entity, ToPairs(propertyExpressions));
            return DbContext.SaveChanges();
        }

        public Task<int> UpdateAsync(List<TEntity> entities, (Expression<Func<TEntity, object>> propertyExpression, object value)[] propertyExpressions, CancellationToken cancellationToken = default)
        {
            foreach (var entity in entities) TrackModifiedValues(entity, ToPairs(propertyExpressions));
            return DbContext.SaveChangesAsync(cancellationToken);
        }

        public int Update(Expression<Func<TEntity, bool>> whereExpression, params (Expression<Func<TEntity, object>> propertyExpression, object value)[] propertyExpressions)
            => Update(whereExpression, ToDictionary(propertyExpressions));

        public Task<int> UpdateAsync(Expression<Func<TEntity, bool>> whereExpression, (Expression<Func<TEntity, object>> propertyExpression, object value)[] propertyExpressions, CancellationToken cancellationToken = default)
            => UpdateAsync(whereExpression, ToDictionary(propertyExpressions), cancellationToken);

        #endregion

        #region ExecuteUpdate 数据库直接修改

        /// <summary>
        /// Runs one set-based UPDATE in the database. Tracked entities are not refreshed and no
        /// SaveChanges happens; the result is the row count the statement reports.
        /// </summary>
        public int ExecuteUpdate(Expression<Func<TEntity, bool>> whereExpression, Action<UpdateSettersBuilder<TEntity>> setPropertyCalls)
            => Set.Where(whereExpression).ExecuteUpdate(setPropertyCalls);

        public Task<int> ExecuteUpdateAsync(Expression<Func<TEntity, bool>> whereExpression, Action<UpdateSettersBuilder<TEntity>> setPropertyCalls, CancellationToken cancellationToken = default)
            => Set.Where(whereExpression).ExecuteUpdateAsync(setPropertyCalls, cancellationToken);

        /// <summary>
        /// Setters turns the name/value overloads into SetProperty calls; an unknown property name
        /// throws while the setters are built, before any statement is sent.
        /// </summary>
        public int ExecuteUpdate(Expression<Func<TEntity, bool>> whereExpression, IDictionary<string, object> propertyValues)
            => ExecuteUpdate(whereExpression, Setters(ToPairs(propertyValues)));

        public Task<int> ExecuteUpdateAsync(Expression<Func<TEntity, bool>> whereExpression, IDictionary<string, object> propertyValues, CancellationToken cancellationToken = default)
            => ExecuteUpdateAsync(whereExpression, Setters(ToPairs(propertyValues)), cancellationToken);

        public int ExecuteUpdate(Expression<Func<TEntity, bool>> whereExpression, params (Expression<Func<TEntity, object>> propertyExpression, object value)[] propertyValues)
            => ExecuteUpdate(whereExpression, Setters(ToPairs(propertyValues)));

        public Task<int> ExecuteUpdateAsync(Expression<Func<TEntity, bool>> whereExpression, (Expression<Func<TEntity, object>> propertyExpression, object value)[] propertyValues, CancellationToken cancellationToken = default)
            => ExecuteUpdateAsync(whereExpression, Setters(ToPairs(propertyValues)), cancellationToken);

        /// <summary>
        /// The key overloads turn one key array, or several, into a where predicate with
        /// Build.BuildKeyPredicate and then take the predicate path.
        /// </summary>
        public int ExecuteUpdate(object[] keyValues, IDictionary<string, object> propertyValues)
            => ExecuteUpdate(Build.BuildKeyPredicate<TEntity>(DbContext, keyValues), propertyValues);

        public Task<int> ExecuteUpdateAsync(object[] keyValues, IDictionary<string, object> propertyValues, CancellationToken cancellationToken = default)
            => ExecuteUpdateAsync(Build.BuildKeyPredicate<TEntity>(DbContext, keyValues), propertyValues, cancellationToken);

        public int ExecuteUpdate(IEnumerable<object[]> keyValues, IDictionary<string, object> propertyValues)
            => ExecuteUpdate(Build.BuildKeyPredicate<TEntity>(DbContext, keyValues), propertyValues);

        public Task<int> ExecuteUpdateAsync(IEnumerable<object[]> keyValues, IDictionary<string, object> propertyValues, CancellationToken cancellationToken = default)
            => ExecuteUpdateAsync(Build.BuildKeyPredicate<TEntity>(DbContext, keyValues), propertyValues, cancellationToken);

        public int ExecuteUpdate(object[] keyValues, params (Expression<Func<TEntity, object>> propertyExpression, object value)[] propertyValues)
            => ExecuteUpdate(Build.BuildKeyPredicate<TEntity>(DbContext, keyValues), propertyValues);

        public Task<int> ExecuteUpdateAsync(object[] keyValues, (Expression<Func<TEntity, object>> propertyExpression, object value)[] propertyValues, CancellationToken cancellationToken = default)
            => ExecuteUpdateAsync(Build.BuildKeyPredicate<TEntity>(DbContext, keyValues), propertyValues, cancellationToken);

        public int ExecuteUpdate(IEnumerable<object[]> keyValues, params (Expression<Func<TEntity, object>> propertyExpression, object value)[] propertyValues)
            => ExecuteUpdate(Build.BuildKeyPredicate<TEntity>(DbContext, keyValues), propertyValues);

        public Task<int> ExecuteUpdateAsync(IEnumerable<object[]> keyValues, (Expression<Func<TEntity, object>> propertyExpression, object value)[] propertyValues, CancellationToken cancellationToken = default)
            => ExecuteUpdateAsync(Build.BuildKeyPredicate<TEntity>(DbContext, keyValues), propertyValues, cancellationToken);

        #endregion

        #region UpdateWithout 排除属性修改

        public int UpdateWithout(TEntity entity, params string[] propertyNames) => UpdateWithout([entity], propertyNames);

        public Task<int> UpdateWithoutAsync(TEntity entity, string[] propertyNames, CancellationToken cancellationToken = default)
            => UpdateWithoutAsync([entity], propertyNames, cancellationToken);

        /// <summary>修改除指定属性外的全部属性 / updates every property except the named ones</summary>
        public int UpdateWithout(List<TEntity> entities, params string[] propertyNames)
        {
            // For each entity, every non-key property except the named ones is marked modified; a
            // tracked copy with the same key receives the same values first.
            foreach (var entity in entities) TrackModifiedWithout(entity, propertyNames);
            return DbContext.SaveChanges();
        }

        public Task<int> UpdateWithoutAsync(List<TEntity> entities, string[] propertyNames, CancellationToken cancellationToken = default)
        {
            foreach (var entity in entities) TrackModifiedWithout(entity, propertyNames);
            return DbContext.SaveChangesAsync(cancellationToken);
        }

        public int UpdateWithout(TEntity entity, params Expression<Func<TEntity, object>>[] propertyExpressions)
            => UpdateWithout([entity], PropertyNames(propertyExpressions));

        public Task<int> UpdateWithoutAsync(TEntity entity, Expression<Func<TEntity, object>>[] propertyExpressions, CancellationToken cancellationToken = default)
            => UpdateWithoutAsync([entity], PropertyNames(propertyExpressions), cancellationToken);

        public int UpdateWithout(List<TEntity> entities, params Expression<Func<TEntity, object>>[] propertyExpressions)
            => UpdateWithout(entities, PropertyNames(propertyExpressions));

        public Task<int> UpdateWithoutAsync(List<TEntity> entities, Expression<Func<TEntity, object>>[] propertyExpressions, CancellationToken cancellationToken = default)
            => UpdateWithoutAsync(entities, PropertyNames(propertyExpressions), cancellationToken);

        #endregion

        #region Delete 删除

        /// <summary>按主键删除, 不存在时返回 0 / deletes by key; 0 when there is no such entity</summary>
        public int Delete(object[] keyValues)
        {
            // Find checks the tracked entities before querying the database. An entity still
            // pending insertion can therefore be found, and Set.Remove then detaches it rather
            // than deleting it.
            var entity = Set.Find(keyValues);
            return entity == null ? 0 : Delete(entity);
        }

        public async Task<int> DeleteAsync(object[] keyValues, CancellationToken cancellationToken = default)
        {
            var entity = await Set.FindAsync(keyValues, cancellationToken).ConfigureAwait(false);
            return entity == null ? 0 : await DeleteAsync(entity, cancellationToken).ConfigureAwait(false);
        }

        public int Delete(TEntity entity) => Delete([entity]);

        public Task<int> DeleteAsync(TEntity entity, CancellationToken cancellationToken = default) => DeleteAsync([entity], cancellationToken);

        public int Delete(List<TEntity> entities)
        {
            foreach (var entity in entities) TrackDeleted(entity);
            return DbContext.SaveChanges();
        }

        public Task<int> DeleteAsync(List<TEntity> entities, CancellationToken cancellationToken = default)
        {
            foreach (var entity in entities) TrackDeleted(entity);
            return DbContext.SaveChangesAsync(cancellationToken);
        }

        /// <summary>
        /// Loads the matching rows and removes them through the tracker, which issues deletes for
        /// each loaded row on save; ExecuteDelete applies the same filter as one DELETE without
        /// loading anything.
        /// </summary>
        public int Delete(Expression<Func<TEntity, bool>> whereExpression)
        {
            Set.RemoveRange(Set.Where(whereExpression).ToList());
            return DbContext.SaveChanges();
        }

        public async Task<int> DeleteAsync(Expression<Func<TEntity, bool>> whereExpression, CancellationToken cancellationToken = default)
        {
            Set.RemoveRange(await Set.Where(whereExpression).ToListAsync(cancellationToken).ConfigureAwait(false));
            return await DbContext.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Bypasses the tracker: entities already tracked for the deleted rows stay tracked with
        /// their previous state.
        /// </summary>
        public int ExecuteDelete(Expression<Func<TEntity, bool>> whereExpression) => Set.Where(whereExpression).ExecuteDelete();

        public Task<int> ExecuteDeleteAsync(Expression<Func<TEntity, bool>> whereExpression, CancellationToken cancellationToken = default)
            => Set.Where(whereExpression).ExecuteDeleteAsync(cancellationToken);

        public int ExecuteDelete(object[] keyValues) => ExecuteDelete(Build.BuildKeyPredicate<TEntity>(DbContext, keyValues));

        public Task<int> ExecuteDeleteAsync(object[] keyValues, CancellationToken cancellationToken = default)
            => ExecuteDeleteAsync(Build.BuildKeyPredicate<TEntity>(DbContext, keyValues), cancellationToken);

        public int ExecuteDelete(IEnumerable<object[]> keyValues) => ExecuteDelete(Build.BuildKeyPredicate<TEntity>(DbContext, keyValues));

        public Task<int> ExecuteDeleteAsync(IEnumerable<object[]> keyValues, CancellationToken cancellationToken = default)
            => ExecuteDeleteAsync(Build.BuildKeyPredicate<TEntity>(DbContext, keyValues), cancellationToken);

        #endregion

        #region Query 查询

        /// <summary>
        /// A missing key yields null. An entity that is found is tracked, unlike the AsNoTracking
        /// reads that follow.
        /// </summary>
        public TEntity Find(params object[] keyValues) => Set.Find(keyValues)!;

        public ValueTask<TEntity> FindAsync(object[] keyValues, CancellationToken cancellationToken = default)
            => Set.FindAsync(keyValues, cancellationToken)!;

        public bool Any(Expression<Func<TEntity, bool>> whereExpression) => Set.Any(whereExpression);

        public Task<bool> AnyAsync(Expression<Func<TEntity, bool>> whereExpression, CancellationToken cancellationToken = default)
            => Set.AnyAsync(whereExpression, cancellationToken);

        public int Count(Expression<Func<TEntity, bool>> whereExpression) => Set.Count(whereExpression);

        public Task<int> CountAsync(Expression<Func<TEntity, bool>> whereExpression, CancellationToken cancellationToken = default)
            => Set.CountAsync(whereExpression, cancellationToken);

        public long LongCount(Expression<Func<TEntity, bool>> whereExpression) => Set.LongCount(whereExpression);

        public Task<long> LongCountAsync(Expression<Func<TEntity, bool>> whereExpression, CancellationToken cancellationToken = default)
            => Set.LongCountAsync(whereExpression, cancellationToken);

        /// <summary>
        /// The read queries use AsNoTracking, so edits to the returned entities are saved only when
        /// those entities are passed to an Update overload.
        /// </summary>
        public TEntity FirstOrDefault(Expression<Func<TEntity, bool>> whereExpression) => Set.AsNoTracking().FirstOrDefault(whereExpression)!;

        public Task<TEntity> FirstOrDefaultAsync(Expression<Func<TEntity, bool>> whereExpression, CancellationToken cancellationToken = default)
            => Set.AsNoTracking().FirstOrDefaultAsync(whereExpression, cancellationToken)!;

        public TEntity FirstOrDefault<TProperty>(Expression<Func<TEntity, bool>> whereExpression, Expression<Func<TEntity, TProperty>> orderByExpression, bool isAsc = true)
            => Query(whereExpression, orderByExpression, isAsc).FirstOrDefault()!;

        public Task<TEntity> FirstOrDefaultAsync<TProperty>(Expression<Func<TEntity, bool>> whereExpression, Expression<Func<TEntity, TProperty>> orderByExpression, bool isAsc = true, CancellationToken cancellationToken = default)
            => Query(whereExpression, orderByExpression, isAsc).FirstOrDefaultAsync(cancellationToken)!;

        public List<TEntity> ToList(Expression<Func<TEntity, bool>> whereExpression) => Set.AsNoTracking().Where(whereExpression).ToList();

        public Task<List<TEntity>> ToListAsync(Expression<Func<TEntity, bool>> whereExpression, CancellationToken cancellationToken = default)
            => Set.AsNoTracking().Where(whereExpression).ToListAsync(cancellationToken);

        /// <summary>
        /// Take applies after ordering, so count selects the first rows in the chosen order.
        /// </summary>
        public List<TEntity> ToList<TProperty>(Expression<Func<TEntity, bool>> whereExpression, Expression<Func<TEntity, TProperty>> orderByExpression, int count, bool isAsc = true)
            => Query(whereExpression, orderByExpression, isAsc).Take(count).ToList();

        public Task<List<TEntity>> ToListAsync<TProperty>(Expression<Func<TEntity, bool>> whereExpression, Expression<Func<TEntity, TProperty>> orderByExpression, int count, bool isAsc = true, CancellationToken cancellationToken = default)
            => Query(whereExpression, orderByExpression, isAsc).Take(count).ToListAsync(cancellationToken);

        /// <summary>
        /// pageNumber is 1-based: pageNumber 3 with pageSize 20 skips 40 rows and takes rows 41 to
        /// 60. The total is a separate count query, run before the page query over the same filter.
        /// </summary>
        public IPagedListResult<TEntity> Paged<TProperty>(int pageNumber, int pageSize, Expression<Func<TEntity, bool>> whereExpression, Expression<Func<TEntity, TProperty>> orderByExpression, bool isAsc = true)
        {
            var query = Query(whereExpression, orderByExpression, isAsc);
            var totalCount = query.Count();
            var data = query.Skip((pageNumber - 1) * pageSize).Take(pageSize).ToList();
            return new PagedListResult(data, pageNumber, pageSize, totalCount);
        }

        public async Task<IPagedListResult<TEntity>> PagedAsync<TProperty>(int pageNumber, int pageSize, Expression<Func<TEntity, bool>> whereExpression, Expression<Func<TEntity, TProperty>> orderByExpression, bool isAsc = true, CancellationToken cancellationToken = default)
        {
            var query = Query(whereExpression, orderByExpression, isAsc);
            var totalCount = await query.CountAsync(cancellationToken).ConfigureAwait(false);
            var data = await query.Skip((pageNumber - 1) * pageSize).Take(pageSize).ToListAsync(cancellationToken).ConfigureAwait(false);
            return new PagedListResult(data, pageNumber, pageSize, totalCount);
        }

        #endregion

        #region Dispose

        /// <summary>上下文属于其作用域, 这里不释放 / the DbContext belongs to its scope and is not disposed here</summary>
        public void Dispose() => GC.SuppressFinalize(this);

        #endregion

        #region 内部方法

        /// <summary>
        /// Shared untracked, filtered and ordered base for the ordered FirstOrDefault, the Take
        /// overloads and paging; isAsc picks OrderBy or OrderByDescending.
        /// </summary>
        private IQueryable<TEntity> Query<TProperty>(Expression<Func<TEntity, bool>> whereExpression, Expression<Func<TEntity, TProperty>> orderByExpression, bool isAsc)
        {
            var query = Set.AsNoTracking().Where(whereExpression);
            return isAsc ? query.OrderBy(orderByExpression) : query.OrderByDescending(orderByExpression);
        }

        /// <summary>
        /// One object[] for each entity, read with the cached key getters and used by AddOrUpdate
        /// to build its key filter.
        /// </summary>
        private List<object[]> KeysOf(IEnumerable<TEntity> entities) => entities.Select(entity => Build.GetEntityKeyValues(KeyValueGetters, entity)).ToList();

        /// <summary>已跟踪的同主键实体 / the tracked entry with the same key, if another instance is tracked</summary>
        private EntityEntry<TEntity>? FindTracked(TEntity entity)
        {
            var entry = Set.Local.FindEntryUntyped(Build.GetEntityKeyValues(KeyValueGetters, entity));
            // Null both when nothing is tracked under the key and when the tracked entity is this
            // very instance. A result comes back only when a different instance with the same key
            // is tracked, which is the case where attaching the given instance would make EF Core
            // throw an identity conflict.
            return entry == null || ReferenceEquals(entry.Entity, entity) ? null : entry;
        }

        /// <summary>整条修改 / marks the entity modified (the values of an already tracked copy are replaced)</summary>
        private void TrackModified(TEntity entity)
        {
            if (FindTracked(entity) is { } tracked)
            {
                // Copies the given instance's values into the tracked instance instead of
                // attaching a second one.
                tracked.CurrentValues.SetValues(entity);
                // An entry still Added stays Added, so the row is inserted on save; any other
                // state becomes Modified.
                tracked.State = tracked.State == EntityState.Added ? EntityState.Added : EntityState.Modified;
                return;
            }

            // Set.Update attaches the instance and marks its properties modified, so every column
            // is written.
            Set.Update(entity);
        }

        /// <summary>
        /// 跟踪为未修改: 已跟踪同主键的其他实例时返回它 / tracks the entity unchanged; when another instance with the same key
        /// is tracked, that entry is returned and the caller copies the values it updates
        /// </summary>
        private EntityEntry<TEntity> TrackUnchanged(TEntity entity)
        {
            // The caller receives the other instance's entry and moves the chosen values into it
            // with CopyValues.
            if (FindTracked(entity) is { } tracked) return tracked;

            var entry = DbContext.Entry(entity);
            // A detached instance is attached as Unchanged, so only the properties flagged
            // afterwards are written; an instance that is already tracked keeps its state, so an
            // Added one stays Added.
            if (entry.State == EntityState.Detached) entry.State = EntityState.Unchanged;
            return entry;
        }

        /// <summary>只修改指定属性 / updates only the named properties</summary>
        private void TrackModifiedOnly(TEntity entity, IEnumerable<string> propertyNames)
        {
            // Ordinal set: property names must match the model names exactly, including case.
            var names = new HashSet<string>(propertyNames, StringComparer.Ordinal);
            var entry = TrackUnchanged(entity);
            // Values are copied only for the named properties; Build.ApplyPropertyStates then sets
            // the entry's property states from the same name set.
            CopyValues(entity, entry, property => names.Contains(property.Metadata.Name));
            Build.ApplyPropertyStates(entry, names);
        }

        /// <summary>赋值并只修改这些属性 / sets the values and updates only these properties</summary>
        private void TrackModifiedValues(TEntity entity, IEnumerable<(string PropertyName, object? Value)> propertyValues)
        {
            // Materialized once, because the pairs are enumerated twice: once to assign values and
            // once to flag properties.
            var values = propertyValues.ToList();
            var entry = TrackUnchanged(entity);
            Build.ApplyPropertyValues(entry, values);
            // Flagging each named property puts it into the UPDATE even when its value equals the
            // original; entry.Property throws for a name the model does not define.
            foreach (var value in values) entry.Property(value.PropertyName).IsModified = true;
        }

        /// <summary>修改除指定属性 (和主键) 外的全部属性 / updates every property except the named ones and the key</summary>
        private void TrackModifiedWithout(TEntity entity, IEnumerable<string> propertyNames)
        {
            // Names are matched ordinally; an empty exclusion list turns this into a full-row
            // update through an entry that starts Unchanged and is then flagged.
            var excluded = new HashSet<string>(propertyNames, StringComparer.Ordinal);
            var entry = TrackUnchanged(entity);
            CopyValues(entity, entry, property => !excluded.Contains(property.Metadata.Name));
            foreach (var property in entry.Properties)
            {
                // Key properties are never flagged, because the key identifies the row rather than
                // being written.
                if (property.Metadata.IsPrimaryKey()) continue;
                // Assigning IsModified explicitly also clears the flag on excluded properties that
                // an earlier call may have set.
                property.IsModified = !excluded.Contains(property.Metadata.Name);
            }
        }

        /// <summary>把实体的值复制到另一个已跟踪实例 / copies values of the entity into the tracked instance of the same key</summary>
        private static void CopyValues(TEntity entity, EntityEntry<TEntity> entry, Func<PropertyEntry, bool> predicate)
        {
            // When the entry already holds this instance, the values are already in place and
            // nothing is copied.
            if (ReferenceEquals(entry.Entity, entity)) return;

            foreach (var property in entry.Properties)
            {
                // Shadow properties (those without a CLR property) and key properties are skipped;
                // for the rest the predicate decides, so only the chosen columns move into the
                // tracked copy.
                if (property.Metadata.PropertyInfo is { } propertyInfo && !property.Metadata.IsPrimaryKey() && predicate(property))
                {
                    property.CurrentValue = propertyInfo.GetValue(entity);
                }
            }
        }

        private void TrackDeleted(TEntity entity)
        {
            if (FindTracked(entity) is { } tracked)
            {
                // A tracked copy in the Added state has no row yet, so it is detached rather than
                // deleted; any other state becomes Deleted.
                tracked.State = tracked.State == EntityState.Added ? EntityState.Detached : EntityState.Deleted;
                return;
            }

            // When the entity is untracked, or is itself the tracked instance, Set.Remove attaches
            // it if needed and marks it for deletion.
            Set.Remove(entity);
        }

        private void TrackAddOrUpdate(List<TEntity> entities, List<TEntity> existing)
        {
            foreach (var entity in entities)
            {
                var keyValues = Build.GetEntityKeyValues(KeyValueGetters, entity);
                // Matches each entity's key against the loaded rows with Build.KeysMatch; the scan
                // is linear in existing, so n entities against m loaded rows cost n × m
                // comparisons.
                if (existing.Any(item => Build.KeysMatch(KeyValueGetters, item, keyValues)))
                {
                    TrackModified(entity);
                }
                else
                {
                    // A key missing from the loaded rows means an insert, even when the caller
                    // filled the key in.
                    Set.Add(entity);
                }
            }
        }

        /// <summary>
        /// Only the member's Name is kept; nameof(propertyExpression) is passed on to
        /// Build.ExtractMemberExpression together with the lambda body.
        /// </summary>
        private static string PropertyName(LambdaExpression propertyExpression)
            => Build.ExtractMemberExpression(propertyExpression.Body, nameof(propertyExpression)).Member.Name;

        private static string[] PropertyNames(Expression<Func<TEntity, object>>[] propertyExpressions)
            => propertyExpressions.Select(PropertyName).ToArray();

        /// <summary>
        /// The ToPairs overloads materialize with ToList, so expression parsing and any resulting
        /// exception happen at the call rather than later during enumeration; values become object?
        /// for the shared Build helpers.
        /// </summary>
        private static IEnumerable<(string, object?)> ToPairs(IEnumerable<KeyValuePair<string, object>> propertyValues)
            => propertyValues.Select(pair => (pair.Key, (object?)pair.Value)).ToList();

        private static IEnumerable<(string, object?)> ToPairs(IEnumerable<(string propertyName, object value)> propertyValues)
            => propertyValues.Select(pair => (pair.propertyName, (object?)pair.value)).ToList();

        private static IEnumerable<(string, object?)> ToPairs(IEnumerable<(Expression<Func<TEntity, object>> propertyExpression, object value)> propertyValues)
            => propertyValues.Select(pair => (PropertyName(pair.propertyExpression), (object?)pair.value)).ToList();

        /// <summary>
        /// Ordinal keys make names case-sensitive, and a name given twice throws ArgumentException
        /// from ToDictionary before anything is read or written.
        /// </summary>
        private static Dictionary<string, object> ToDictionary(IEnumerable<(string propertyName, object value)> propertyValues)
            => propertyValues.ToDictionary(pair => pair.propertyName, pair => pair.value, StringComparer.Ordinal);

        private static Dictionary<string, object> ToDictionary(IEnumerable<(Expression<Func<TEntity, object>> propertyExpression, object value)> propertyValues)
            => propertyValues.ToDictionary(pair => PropertyName(pair.propertyExpression), pair => pair.value, StringComparer.Ordinal);

        /// <summary>按属性名生成 SetProperty 调用 / builds the SetProperty calls from property names and values</summary>
        private Action<UpdateSettersBuilder<TEntity>> Setters(IEnumerable<(string PropertyName, object? Value)> propertyValues)
        {
            // Fails with InvalidOperationException before any setter is built when TEntity is not
            // mapped in this DbContext's model.
            var entityType = DbContext.Model.FindEntityType(typeof(TEntity))
                             ?? throw new InvalidOperationException($"Type {typeof(TEntity).FullName} was not found in the DbContext model.");
            // ToList runs every lookup now, so every name error surfaces when Setters is called,
            // and the returned action only replays prepared calls.
            var setters = propertyValues.Select(pair =>
            {
                // Names are resolved against the EF model, so shadow properties are accepted as
                // long as the model defines them; an unknown name throws ArgumentException.
                var property = entityType.FindProperty(pair.PropertyName)
                               ?? throw new ArgumentException($"'{typeof(TEntity).Name}' has no property '{pair.PropertyName}'.", nameof(propertyValues));
                var parameter = Expression.Parameter(typeof(TEntity), "entity");
                var access = Build.EfPropertyMethod.MakeGenericMethod(property.ClrType);
                // Each setter targets its property through the lambda entity =>
                // Build.EfPropertyMethod<T>(entity, name), where T is the property's CLR type, so
                // the property is reached by its model name rather than by a CLR member.
                var lambda = Expression.Lambda(Expression.Call(access, parameter, Expression.Constant(property.Name)), parameter);
                // The boxed value goes through Build.EnsureValueAssignable for the property's CLR
                // type before it is stored for the SetProperty call.
                var value = Build.EnsureValueAssignable(pair.Value, property.ClrType);
                return (Method: SetPropertyMethod.MakeGenericMethod(property.ClrType), Lambda: lambda, Value: value);
            }).ToList();

            return builder =>
            {
                // Invokes the closed SetProperty once for each pair, in input order, on the
                // builder that EF supplies; the action can run any number of times.
                foreach (var setter in setters) setter.Method.Invoke(builder, [setter.Lambda, setter.Value]);
            };
        }

        /// <summary>分页结果 / one page of entities</summary>
        private sealed class PagedListResult(IReadOnlyList<TEntity> data, int pageNumber, int pageSize, int totalCount) : IPagedListResult<TEntity>
        {
            public IReadOnlyList<TEntity> Data { get; } = data;
            public int PageNumber { get; } = pageNumber;
            public int PageSize { get; } = pageSize;
            public int TotalCount { get; } = totalCount;
            /// <summary>
            /// Ceiling division: TotalCount 45 and PageSize 20 give (45 + 19) / 20 = 3 pages; a
            /// zero or negative page size yields 0 pages instead of dividing by zero.
            /// </summary>
            public int PageCount => PageSize <= 0 ? 0 : (TotalCount + PageSize - 1) / PageSize;
        }

        #endregion
    }
}
