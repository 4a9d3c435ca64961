// 替身 / Stand-in for the EFCore.BulkExtensions package (not served by the package registry).
// Written from its callers in 005_WELBEZOData: BulkInsertOrUpdate(Async), BulkUpdateAsync with BulkConfig.PropertiesToInclude,
// DeleteFromQueryAsync and InsertOnDeduplicateAsync. Rows are written as given, outside the change tracker and outside
// SaveChanges (so SaveChanges interceptors do not rewrite audit columns): existing keys are queried through EF Core,
// then the rows are inserted/updated with SQL built from the EF Core model (table, columns, type mappings).
using System.Data.Common;
using System.Linq.Expressions;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Storage;

namespace EFCore.BulkExtensions;

/// <summary>批量操作配置 / bulk operation options</summary>
public class BulkConfig
{
    /// <summary>更新时只写这些属性（CLR 属性名）/ when updating, write only these properties (CLR names)</summary>
    public List<string>? PropertiesToInclude { get; set; }
}

/// <summary>DbContext 批量扩展 / bulk extensions on DbContext</summary>
public static class DbContextBulkExtensions
{
    #region 公共方法

    /// <summary>按主键插入或更新 / insert missing rows and update existing rows by primary key</summary>
    public static void BulkInsertOrUpdate<T>(this DbContext context, IList<T> entities, BulkConfig? bulkConfig = null, Action<decimal>? progress = null, Type? type = null) where T : class
    {
        BulkWriter.WriteAsync(context, entities, bulkConfig, progress, type, insert: true, update: true, CancellationToken.None).GetAwaiter().GetResult();
    }

    /// <summary>按主键异步插入或更新 / insert missing rows and update existing rows by primary key</summary>
    public static Task BulkInsertOrUpdateAsync<T>(this DbContext context, IList<T> entities, BulkConfig? bulkConfig = null, Action<decimal>? progress = null, Type? type = null, CancellationToken cancellationToken = default) where T : class
    {
        return BulkWriter.WriteAsync(context, entities, bulkConfig, progress, type, insert: true, update: true, cancellationToken);
    }

    /// <summary>按主键异步更新已存在的行 / update the rows that exist, by primary key</summary>
    public static Task BulkUpdateAsync<T>(this DbContext context, IList<T> entities, BulkConfig? bulkConfig = null, Action<decimal>? progress = null, Type? type = null, CancellationToken cancellationToken = default) where T : class
    {
        return BulkWriter.WriteAsync(context, entities, bulkConfig, progress, type, insert: false, update: true, cancellationToken);
    }

    #endregion
}

/// <summary>查询与集合批量扩展 / bulk extensions on queries and sets</summary>
public static class QueryableBulkExtensions
{
    #region 公共方法

    /// <summary>按查询删除（不经过变更跟踪）/ delete the rows of a query, without the change tracker</summary>
    public static Task<int> DeleteFromQueryAsync<T>(this IQueryable<T> query, CancellationToken cancellationToken = default) where T : class
    {
        return query.ExecuteDeleteAsync(cancellationToken);
    }

    /// <summary>插入并忽略主键已存在的行；upsert 为 true 时更新这些行 / insert, skip rows whose key exists (update them when upsert)</summary>
    /// <returns>写入行数 / rows written</returns>
    public static Task<int> InsertOnDeduplicateAsync<T>(this DbSet<T> set, IEnumerable<T> entities, bool upsert = false, CancellationToken cancellationToken = default) where T : class
    {
        return BulkWriter.WriteAsync(set.GetService<ICurrentDbContext>().Context, entities.ToList(), null, null, null, insert: true, update: upsert, cancellationToken);
    }

    #endregion
}

/// <summary>批量写入实现 / the bulk writer</summary>
internal static class BulkWriter
{
    #region 内部字段

    /// <summary>每条命令的参数上限 / parameters per command</summary>
    private const int MaxParameters = 30000;

    #endregion

    #region 方法

    /// <summary>查询已存在的主键，再插入缺少的行、更新已存在的行 / query the existing keys, then insert and update</summary>
    internal static async Task<int> WriteAsync<T>(DbContext context, IList<T> entities, BulkConfig? config, Action<decimal>? progress, Type? type, bool insert, bool update, CancellationToken token) where T : class
    {
        ArgumentNullException.ThrowIfNull(entities);
        if (entities.Count == 0)
        {
            return 0;
        }
        IEntityType entityType = context.Model.FindEntityType(type ?? typeof(T)) ?? throw new InvalidOperationException($"{typeof(T).Name} is not an entity type of {context.GetType().Name}.");
        IProperty key = entityType.FindPrimaryKey()?.Properties is [var single] ? single : throw new NotSupportedException($"{entityType.DisplayName()}: only a single-column primary key is supported.");

        // 同一主键只写最后一条 / the last row of a key wins
        Dictionary<object, T> rows = [];
        foreach (T entity in entities)
        {
            rows[GetValue(key, entity) ?? throw new InvalidOperationException($"{entityType.DisplayName()}: primary key is null.")] = entity;
        }
        HashSet<object> existing = await LoadKeysAsync(context, entityType, key, rows.Keys, token).ConfigureAwait(false);

        StoreObjectIdentifier table = StoreObjectIdentifier.Create(entityType, StoreObjectType.Table) ?? throw new InvalidOperationException($"{entityType.DisplayName()} is not mapped to a table.");
        List<(IProperty Property, string Column)> columns = [.. entityType.GetProperties()
            .Where(p => !p.IsShadowProperty() && p.GetColumnName(table) is not null)
            .Select(p => (p, p.GetColumnName(table)!))];
        List<(IProperty Property, string Column)> setColumns = [.. columns.Where(c => !c.Property.IsPrimaryKey() && (config?.PropertiesToInclude is null || config.PropertiesToInclude.Contains(c.Property.Name)))];
        string keyColumn = key.GetColumnName(table)!;

        List<T> inserts = insert ? [.. rows.Where(row => !existing.Contains(row.Key)).Select(row => row.Value)] : [];
        List<T> updates = update && setColumns.Count > 0 ? [.. rows.Where(row => existing.Contains(row.Key)).Select(row => row.Value)] : [];
        int total = inserts.Count + updates.Count, done = 0, written = 0;

        ISqlGenerationHelper sql = context.GetService<ISqlGenerationHelper>();
        string tableName = sql.DelimitIdentifier(table.Name, table.Schema);
        using DbCommand factory = context.Database.GetDbConnection().CreateCommand();

        // 插入 / INSERT ... VALUES (...), (...)
        foreach (T[] chunk in inserts.Chunk(Math.Max(1, MaxParameters / columns.Count)))
        {
            List<DbParameter> parameters = [];
            StringBuilder text = new($"INSERT INTO {tableName} ({string.Join(", ", columns.Select(c => sql.DelimitIdentifier(c.Column)))}) VALUES ");
            for (int i = 0; i < chunk.Length; i++)
            {
                text.Append(i == 0 ? "(" : ", (");
                text.Append(string.Join(", ", columns.Select(c => AddParameter(factory, sql, parameters, c.Property, GetValue(c.Property, chunk[i])))));
                text.Append(')');
            }
            written += await context.Database.ExecuteSqlRawAsync(text.ToString(), parameters, token).ConfigureAwait(false);
            progress?.Invoke(total == 0 ? 1m : (decimal)(done += chunk.Length) / total);
        }

        // 更新 / UPDATE ... SET ... WHERE key = ...
        foreach (T[] chunk in updates.Chunk(Math.Max(1, MaxParameters / (setColumns.Count + 1))))
        {
            List<DbParameter> parameters = [];
            StringBuilder text = new();
            foreach (T entity in chunk)
            {
                text.Append($"UPDATE {tableName} SET ");
                text.Append(string.Join(", ", setColumns.Select(c => $"{sql.DelimitIdentifier(c.Column)} = {AddParameter(factory, sql, parameters, c.Property, GetValue(c.Property, entity))}")));
                text.Append($" WHERE {sql.DelimitIdentifier(keyColumn)} = {AddParameter(factory, sql, parameters, key, GetValue(key, entity))}");
                text.Append(sql.StatementTerminator).AppendLine();
            }
            written += await context.Database.ExecuteSqlRawAsync(text.ToString(), parameters, token).ConfigureAwait(false);
            progress?.Invoke((decimal)(done += chunk.Length) / total);
        }
        return written;
    }

    /// <summary>读取 CLR 属性值 / read a CLR property value</summary>
    private static object? GetValue(IProperty property, object entity)
    {
        return property.PropertyInfo is { } info ? info.GetValue(entity) : property.FieldInfo?.GetValue(entity);
    }

    /// <summary>按列的类型映射创建参数 / create a parameter with the column's type mapping</summary>
    private static string AddParameter(DbCommand factory, ISqlGenerationHelper sql, List<DbParameter> parameters, IProperty property, object? value)
    {
        string name = "p" + parameters.Count;
        parameters.Add(property.GetRelationalTypeMapping().CreateParameter(factory, sql.GenerateParameterName(name), value, property.IsNullable));
        return sql.GenerateParameterNamePlaceholder(name);
    }

    /// <summary>查询已存在的主键（含被查询过滤器隐藏的行）/ query the keys that exist (also rows hidden by query filters)</summary>
    private static Task<HashSet<object>> LoadKeysAsync(DbContext context, IEntityType entityType, IProperty key, IEnumerable<object> keys, CancellationToken token)
    {
        return (Task<HashSet<object>>)typeof(BulkWriter).GetMethod(nameof(LoadKeysCoreAsync), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!
            .MakeGenericMethod(entityType.ClrType, key.ClrType)
            .Invoke(null, [context, key.Name, keys, token])!;
    }

    /// <summary>按主键类型查询 / the typed key query</summary>
    private static async Task<HashSet<object>> LoadKeysCoreAsync<TEntity, TKey>(DbContext context, string keyName, IEnumerable<object> keys, CancellationToken token) where TEntity : class
    {
        List<TKey> values = [.. keys.Cast<TKey>()];
        ParameterExpression item = Expression.Parameter(typeof(TEntity), "item");
        Expression<Func<TEntity, TKey>> selector = Expression.Lambda<Func<TEntity, TKey>>(Expression.Call(typeof(EF), nameof(EF.Property), [typeof(TKey)], item, Expression.Constant(keyName)), item);
        HashSet<object> result = [];
        foreach (TKey[] chunk in values.Chunk(MaxParameters))
        {
            foreach (TKey found in await context.Set<TEntity>().IgnoreQueryFilters().AsNoTracking().Select(selector).Where(value => chunk.Contains(value)).ToListAsync(token).ConfigureAwait(false))
            {
                result.Add(found!);
            }
        }
        return result;
    }

    #endregion
}
