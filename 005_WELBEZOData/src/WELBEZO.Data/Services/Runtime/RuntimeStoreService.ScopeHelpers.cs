/*
 * Two helpers check and prune the child rows of a save scope. EnsureScopeAsync rejects duplicate
 * child IDs, and IDs already stored under a parent outside the allowed parent set.
 * ReplaceChildrenAsync deletes stored rows in the queried scope whose IDs are absent from the new
 * list, and returns the deleted count.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Common.Service.Entities;
using WELBEZO.Data.Services.Runtime.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace WELBEZO.Data.Services.Runtime;

/// <summary>
/// 运行态仓储服务实现
/// </summary>
public sealed partial class RuntimeStoreService : IRuntimeStoreService, IResourceStateStoreService
{
    private async Task EnsureScopeAsync<TEntity>(
        IReadOnlySet<string> scope,
        List<TEntity> entities,
        DbContext context,
        Expression<Func<TEntity, string>> parent,
        CancellationToken token)
        where TEntity : AuditEntity
    {
        if (entities.Count == 0) return;
        HashSet<string> ids = [.. entities
            .Select(entity => entity.Id)];
        // The set drops repeats, so IDs a, b, a give 2 against 3 entities and throw.
        if (ids.Count != entities.Count)
            throw new ArgumentException("保存范围内包含重复子项 ID。", nameof(entities));
        // Only IDs already stored yield a parent, so brand-new IDs always pass.
        List<string> owners = await context.Set<TEntity>()
            .Where(entity => ids.Contains(entity.Id))
            .Select(parent)
            .Distinct()
            .ToListAsync(token)
            .ConfigureAwait(false);
        if (owners.Any(id => !scope.Contains(id)))
            throw new InvalidOperationException(typeof(TEntity).Name + " 的 ID 已属于本次保存范围之外的记录。");
    }

    private async Task<int> ReplaceChildrenAsync<TEntity>(
        List<TEntity> entities,
        IQueryable<TEntity> scope,
        CancellationToken token)
        where TEntity : AuditEntity
    {
        if (entities.Count == 0)
        {
            // An empty list clears the whole scope.
            return await scope.ExecuteDeleteAsync(token).ConfigureAwait(false);
        }

        HashSet<string> ids = [.. entities
            .Select(entity => entity.Id)];
        List<string?> missing = await scope
            .Select(entity => entity.Id)
            .ToListAsync(token)
            .ConfigureAwait(false);
        // Keeps stored IDs not in the new list: stored a, b, c with new b, d leaves a, c to
        // delete.
        _ = missing.RemoveAll(ids.Contains);
        // Skips the delete query when nothing is stale.
        int removed = missing.Count == 0
            ? 0
            : await scope.Where(entity => missing.Contains(entity.Id)).ExecuteDeleteAsync(token).ConfigureAwait(false);
        return removed;
    }
}
