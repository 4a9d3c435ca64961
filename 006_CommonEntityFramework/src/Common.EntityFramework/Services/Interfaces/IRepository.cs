/*
 * Declares the contract for a generic data-access repository tied to one context type derived from
 * Context and one entity class, using Entity Framework Core transaction and query types. Its
 * members cover transaction control (Begin, Commit, Rollback, CommitOrRollback), writes, and
 * reads. Writes take an entity, a list, a key array or a filter expression. Reads filter, order,
 * count and page. Most operations come as a synchronous form and an awaitable form ending with an
 * optional CancellationToken. GetRepository yields a repository for another entity over the same
 * context type, and the whole contract is disposable.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Common.NETCore.Models;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Storage;

namespace Common.EntityFramework.Services.Interfaces;

/// <summary>
/// The out modifier makes the interface covariant in the context type, so an
/// IRepository&lt;DerivedContext, Order&gt; can be assigned to IRepository&lt;Context, Order&gt;.
/// TEntity stays invariant because it appears as a parameter in the write methods. Implementers
/// must keep TDbContext in output positions only, or the declaration stops compiling.
/// </summary>
public interface IRepository<out TDbContext, TEntity> : IDisposable where TDbContext : Context where TEntity : class
{
    /// <summary>
    /// Read-only here, which is what lets TDbContext be covariant; a setter would be an input
    /// position.
    /// </summary>
    TDbContext DbContext { get; }

    /// <summary>
    /// Exposed read-only, so callers can inspect the transaction but cannot replace it through this
    /// contract.
    /// </summary>
    IDbContextTransaction DbContextTransaction { get; }

    /// <summary>
    /// The result keeps TDbContext as its first type argument, which is still an output position
    /// for a covariant interface, so the out modifier stays valid.
    /// </summary>
    IRepository<TDbContext, TOtherEntity> GetRepository<TOtherEntity>() where TOtherEntity : class;

    IDbContextTransaction Begin();

    /// <summary>
    /// IsolationLevel comes from System.Data; the parameterless overload fixes no level in the
    /// contract.
    /// </summary>
    IDbContextTransaction Begin(IsolationLevel isolationLevel);

    Task<IDbContextTransaction> BeginAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// The level precedes the token so the token can keep its default.
    /// </summary>
    Task<IDbContextTransaction> BeginAsync(IsolationLevel isolationLevel, CancellationToken cancellationToken = default);

    int Commit();

    Task<int> CommitAsync(CancellationToken cancellationToken = default);

    void Rollback();

    Task RollbackAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Passing an async lambda here compiles as async void, so this method cannot wait for that
    /// work; awaited work belongs in CommitOrRollbackAsync, which takes Func&lt;Task&gt;.
    /// </summary>
    int CommitOrRollback(Action action);

    Task<int> CommitOrRollbackAsync(Func<Task> action, CancellationToken cancellationToken = default);

    int Add(TEntity entity);

    Task<int> AddAsync(TEntity entity, CancellationToken cancellationToken = default);

    /// <summary>
    /// Takes List&lt;TEntity&gt; rather than IEnumerable, so arrays or queries must be materialised
    /// with ToList() first.
    /// </summary>
    int Add(List<TEntity> entities);

    Task<int> AddAsync(List<TEntity> entities, CancellationToken cancellationToken = default);

    int AddOrUpdate(TEntity entity);

    Task<int> AddOrUpdateAsync(TEntity entity, CancellationToken cancellationToken = default);

    int AddOrUpdate(List<TEntity> entities);

    Task<int> AddOrUpdateAsync(List<TEntity> entities, CancellationToken cancellationToken = default);

    int Update(TEntity entity);

    Task<int> UpdateAsync(TEntity entity, CancellationToken cancellationToken = default);

    int Update(List<TEntity> entities);

    Task<int> UpdateAsync(List<TEntity> entities, CancellationToken cancellationToken = default);

    /// <summary>
    /// Properties are chosen by name and values are typed object, so a misspelt name or wrong value
    /// type compiles and can only surface at run time.
    /// </summary>
    int Update(Expression<Func<TEntity, bool>> whereExpression, IDictionary<string, object> propertyValues);

    Task<int> UpdateAsync(Expression<Func<TEntity, bool>> whereExpression, IDictionary<string, object> propertyValues, CancellationToken cancellationToken = default);

    /// <summary>
    /// TProperty is inferred from propertyExpression, but value is object, so x =&gt; x.Age with
    /// the value "ten" still compiles.
    /// </summary>
    int Update<TProperty>(Expression<Func<TEntity, bool>> whereExpression, Expression<Func<TEntity, TProperty>> propertyExpression, object value);

    Task<int> UpdateAsync<TProperty>(Expression<Func<TEntity, bool>> whereExpression, Expression<Func<TEntity, TProperty>> propertyExpression, object value, CancellationToken cancellationToken = default);

    /// <summary>
    /// Update(entity) with no names binds to Update(TEntity), because C# prefers an overload
    /// applicable in normal form over a params overload in expanded form.
    /// </summary>
    int Update(TEntity entity, params string[] propertyNames);

    /// <summary>
    /// The async forms drop params because a params array must be the last parameter and the token
    /// is last, so callers write UpdateAsync(entity, new[] { "Name" }).
    /// </summary>
    Task<int> UpdateAsync(TEntity entity, string[] propertyNames, CancellationToken cancellationToken = default);

    int Update(List<TEntity> entities, params string[] propertyNames);

    Task<int> UpdateAsync(List<TEntity> entities, string[] propertyNames, CancellationToken cancellationToken = default);

    /// <summary>
    /// For a value-type property, x =&gt; x.Age becomes a Convert(x.Age, object) node inside
    /// Expression&lt;Func&lt;TEntity, object&gt;&gt;, so any code reading the member must look
    /// through that conversion.
    /// </summary>
    int Update(TEntity entity, params Expression<Func<TEntity, object>>[] propertyExpressions);

    Task<int> UpdateAsync(TEntity entity, Expression<Func<TEntity, object>>[] propertyExpressions, CancellationToken cancellationToken = default);

    int Update(List<TEntity> entities, params Expression<Func<TEntity, object>>[] propertyExpressions);

    Task<int> UpdateAsync(List<TEntity> entities, Expression<Func<TEntity, object>>[] propertyExpressions, CancellationToken cancellationToken = default);

    int Update(Expression<Func<TEntity, bool>> whereExpression, params Expression<Func<TEntity, object>>[] propertyExpressions);

    Task<int> UpdateAsync(Expression<Func<TEntity, bool>> whereExpression, Expression<Func<TEntity, object>>[] propertyExpressions, CancellationToken cancellationToken = default);

    /// <summary>
    /// Each tuple pairs a property name with its value, e.g. ("Name", "Bob"); values are unchecked
    /// object.
    /// </summary>
    int Update(TEntity entity, params (string propertyName, object value)[] keyValues);

    Task<int> UpdateAsync(TEntity entity, (string propertyName, object value)[] keyValues, CancellationToken cancellationToken = default);

    int Update(List<TEntity> entities, params (string propertyName, object value)[] keyValues);

    Task<int> UpdateAsync(List<TEntity> entities, (string propertyName, object value)[] keyValues, CancellationToken cancellationToken = default);

    int Update(Expression<Func<TEntity, bool>> whereExpression, params (string propertyName, object value)[] keyValues);

    Task<int> UpdateAsync(Expression<Func<TEntity, bool>> whereExpression, (string propertyName, object value)[] keyValues, CancellationToken cancellationToken = default);

    int Update(TEntity entity, params (Expression<Func<TEntity, object>> propertyExpression, object value)[] propertyExpressions);

    Task<int> UpdateAsync(TEntity entity, (Expression<Func<TEntity, object>> propertyExpression, object value)[] propertyExpressions, CancellationToken cancellationToken = default);

    int Update(List<TEntity> entities, params (Expression<Func<TEntity, object>> propertyExpression, object value)[] propertyExpressions);

    Task<int> UpdateAsync(List<TEntity> entities, (Expression<Func<TEntity, object>> propertyExpression, object value)[] propertyExpressions, CancellationToken cancellationToken = default);

    int Update(Expression<Func<TEntity, bool>> whereExpression, params (Expression<Func<TEntity, object>> propertyExpression, object value)[] propertyExpressions);

    Task<int> UpdateAsync(Expression<Func<TEntity, bool>> whereExpression, (Expression<Func<TEntity, object>> propertyExpression, object value)[] propertyExpressions, CancellationToken cancellationToken = default);

    /// <summary>
    /// UpdateSettersBuilder is the Entity Framework Core query type used to declare property
    /// setters; here the setters are supplied as an Action that configures it.
    /// </summary>
    int ExecuteUpdate(Expression<Func<TEntity, bool>> whereExpression, Action<UpdateSettersBuilder<TEntity>> setPropertyCalls);

    Task<int> ExecuteUpdateAsync(Expression<Func<TEntity, bool>> whereExpression, Action<UpdateSettersBuilder<TEntity>> setPropertyCalls, CancellationToken cancellationToken = default);

    int ExecuteUpdate(Expression<Func<TEntity, bool>> whereExpression, IDictionary<string, object> propertyValues);

    Task<int> ExecuteUpdateAsync(Expression<Func<TEntity, bool>> whereExpression, IDictionary<string, object> propertyValues, CancellationToken cancellationToken = default);

    int ExecuteUpdate(Expression<Func<TEntity, bool>> whereExpression, params (Expression<Func<TEntity, object>> propertyExpression, object value)[] propertyValues);

    Task<int> ExecuteUpdateAsync(Expression<Func<TEntity, bool>> whereExpression, (Expression<Func<TEntity, object>> propertyExpression, object value)[] propertyValues, CancellationToken cancellationToken = default);

    /// <summary>
    /// One object[] identifies a single key, with one element per key part.
    /// </summary>
    int ExecuteUpdate(object[] keyValues, IDictionary<string, object> propertyValues);

    Task<int> ExecuteUpdateAsync(object[] keyValues, IDictionary<string, object> propertyValues, CancellationToken cancellationToken = default);

    /// <summary>
    /// One array per key, e.g. [[1], [2]] for two single-part keys.
    /// </summary>
    int ExecuteUpdate(IEnumerable<object[]> keyValues, IDictionary<string, object> propertyValues);

    Task<int> ExecuteUpdateAsync(IEnumerable<object[]> keyValues, IDictionary<string, object> propertyValues, CancellationToken cancellationToken = default);

    int ExecuteUpdate(object[] keyValues, params (Expression<Func<TEntity, object>> propertyExpression, object value)[] propertyValues);

    Task<int> ExecuteUpdateAsync(object[] keyValues, (Expression<Func<TEntity, object>> propertyExpression, object value)[] propertyValues, CancellationToken cancellationToken = default);

    int ExecuteUpdate(IEnumerable<object[]> keyValues, params (Expression<Func<TEntity, object>> propertyExpression, object value)[] propertyValues);

    Task<int> ExecuteUpdateAsync(IEnumerable<object[]> keyValues, (Expression<Func<TEntity, object>> propertyExpression, object value)[] propertyValues, CancellationToken cancellationToken = default);

    /// <summary>
    /// Mirrors the Update shapes that take names or expressions, with the same params and async
    /// array rules.
    /// </summary>
    int UpdateWithout(TEntity entity, params string[] propertyNames);

    Task<int> UpdateWithoutAsync(TEntity entity, string[] propertyNames, CancellationToken cancellationToken = default);

    int UpdateWithout(List<TEntity> entities, params string[] propertyNames);

    Task<int> UpdateWithoutAsync(List<TEntity> entities, string[] propertyNames, CancellationToken cancellationToken = default);

    int UpdateWithout(TEntity entity, params Expression<Func<TEntity, object>>[] propertyExpressions);

    Task<int> UpdateWithoutAsync(TEntity entity, Expression<Func<TEntity, object>>[] propertyExpressions, CancellationToken cancellationToken = default);

    int UpdateWithout(List<TEntity> entities, params Expression<Func<TEntity, object>>[] propertyExpressions);

    Task<int> UpdateWithoutAsync(List<TEntity> entities, Expression<Func<TEntity, object>>[] propertyExpressions, CancellationToken cancellationToken = default);

    /// <summary>
    /// Not params, so Delete(5) does not compile as a key lookup; the key must be passed as new
    /// object[] { 5 }.
    /// </summary>
    int Delete(object[] keyValues);

    Task<int> DeleteAsync(object[] keyValues, CancellationToken cancellationToken = default);

    int Delete(TEntity entity);

    Task<int> DeleteAsync(TEntity entity, CancellationToken cancellationToken = default);

    int Delete(List<TEntity> entities);

    Task<int> DeleteAsync(List<TEntity> entities, CancellationToken cancellationToken = default);

    int Delete(Expression<Func<TEntity, bool>> whereExpression);

    Task<int> DeleteAsync(Expression<Func<TEntity, bool>> whereExpression, CancellationToken cancellationToken = default);

    /// <summary>
    /// Same filter shape as Delete(whereExpression), with a separate name so the two cannot be
    /// confused by overload resolution.
    /// </summary>
    int ExecuteDelete(Expression<Func<TEntity, bool>> whereExpression);

    Task<int> ExecuteDeleteAsync(Expression<Func<TEntity, bool>> whereExpression, CancellationToken cancellationToken = default);

    int ExecuteDelete(object[] keyValues);

    Task<int> ExecuteDeleteAsync(object[] keyValues, CancellationToken cancellationToken = default);

    int ExecuteDelete(IEnumerable<object[]> keyValues);

    Task<int> ExecuteDeleteAsync(IEnumerable<object[]> keyValues, CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike Delete and ExecuteDelete, this is params, so Find(5) is accepted directly.
    /// </summary>
    TEntity Find(params object[] keyValues);

    /// <summary>
    /// Returns ValueTask, which must be awaited only once and not awaited concurrently; use
    /// AsTask() if it must be stored or awaited twice.
    /// </summary>
    ValueTask<TEntity> FindAsync(object[] keyValues, CancellationToken cancellationToken = default);

    bool Any(Expression<Func<TEntity, bool>> whereExpression);

    Task<bool> AnyAsync(Expression<Func<TEntity, bool>> whereExpression, CancellationToken cancellationToken = default);

    int Count(Expression<Func<TEntity, bool>> whereExpression);

    Task<int> CountAsync(Expression<Func<TEntity, bool>> whereExpression, CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns long for counts that can exceed int.MaxValue, 2,147,483,647, the ceiling of Count's
    /// int result.
    /// </summary>
    long LongCount(Expression<Func<TEntity, bool>> whereExpression);

    Task<long> LongCountAsync(Expression<Func<TEntity, bool>> whereExpression, CancellationToken cancellationToken = default);

    TEntity FirstOrDefault(Expression<Func<TEntity, bool>> whereExpression);

    Task<TEntity> FirstOrDefaultAsync(Expression<Func<TEntity, bool>> whereExpression, CancellationToken cancellationToken = default);

    /// <summary>
    /// TProperty is inferred from the ordering lambda, and isAsc defaults to true.
    /// </summary>
    TEntity FirstOrDefault<TProperty>(Expression<Func<TEntity, bool>> whereExpression, Expression<Func<TEntity, TProperty>> orderByExpression, bool isAsc = true);

    /// <summary>
    /// Because isAsc precedes the token, callers that keep the default pass the token by name, as
    /// cancellationToken: token.
    /// </summary>
    Task<TEntity> FirstOrDefaultAsync<TProperty>(Expression<Func<TEntity, bool>> whereExpression, Expression<Func<TEntity, TProperty>> orderByExpression, bool isAsc = true, CancellationToken cancellationToken = default);

    List<TEntity> ToList(Expression<Func<TEntity, bool>> whereExpression);

    Task<List<TEntity>> ToListAsync(Expression<Func<TEntity, bool>> whereExpression, CancellationToken cancellationToken = default);

    /// <summary>
    /// count is a plain int with no range expressed in the contract.
    /// </summary>
    List<TEntity> ToList<TProperty>(Expression<Func<TEntity, bool>> whereExpression, Expression<Func<TEntity, TProperty>> orderByExpression, int count, bool isAsc = true);

    Task<List<TEntity>> ToListAsync<TProperty>(Expression<Func<TEntity, bool>> whereExpression, Expression<Func<TEntity, TProperty>> orderByExpression, int count, bool isAsc = true, CancellationToken cancellationToken = default);

    /// <summary>
    /// pageNumber and pageSize are both int and adjacent, so swapping them compiles silently;
    /// IPagedListResult comes from Common.NETCore.Models.
    /// </summary>
    IPagedListResult<TEntity> Paged<TProperty>(int pageNumber, int pageSize, Expression<Func<TEntity, bool>> whereExpression, Expression<Func<TEntity, TProperty>> orderByExpression, bool isAsc = true);

    Task<IPagedListResult<TEntity>> PagedAsync<TProperty>(int pageNumber, int pageSize, Expression<Func<TEntity, bool>> whereExpression, Expression<Func<TEntity, TProperty>> orderByExpression, bool isAsc = true, CancellationToken cancellationToken = default);
}
