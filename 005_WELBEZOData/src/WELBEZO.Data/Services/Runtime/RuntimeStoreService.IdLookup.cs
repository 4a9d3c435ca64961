/*
 * Finds which of the given ids exist in an audited entity table and returns them as an ordinal,
 * case-sensitive set.
 */
using Common.Service.Entities;
using WELBEZO.Data.Services.Runtime.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace WELBEZO.Data.Services.Runtime;

public sealed partial class RuntimeStoreService : IRuntimeStoreService, IResourceStateStoreService
{
    private async Task<IReadOnlySet<string>> LoadIdsAsync<TEntity>(HashSet<string> ids, CancellationToken token)
        where TEntity : AuditEntity
    {
        // An empty request returns the shared NoIds set without querying.
        if (ids.Count == 0)
        {
            return NoIds;
        }

        return await this._context.Set<TEntity>()
            .AsNoTracking()
            .Where(entity => ids.Contains(entity.Id))
            .Select(entity => entity.Id)
            .ToHashSetAsync(StringComparer.Ordinal, token)
            .ConfigureAwait(false);
    }
}
