/*
 * Loads instant actions with their car and parameters for the read methods, and hands runtime
 * model saves to RuntimeStoreService.WriteAsync.
 */
using WELBEZO.Data.Entities.Instant;
using WELBEZO.Data.Models.Instant;
using WELBEZO.Data.Services.Runtime;

using Microsoft.EntityFrameworkCore;

using Common.EntityFramework.Extensions;

namespace WELBEZO.Data.Services.Instant;

public partial class CarInstantActionService
{
    private IQueryable<CarInstantActionEntity> CreateQuery(System.Linq.Expressions.Expression<Func<CarInstantActionEntity, bool>> whereExpression)
    {
        // The query is untracked and ordered by CreateAt then Id, so rows with equal timestamps
        // still come back in a fixed order.
        return Repository.Set().AsNoTracking().Where(whereExpression)
            .OrderBy(e => e.CreateAt).ThenBy(e => e.Id)
            .Include(e => e.Car)
            .Include(e => e.CarInstantParameters);
    }

    public int StoreRuntime(List<CarInstantAction> carInstantActions)
        => StoreRuntimeAsync(carInstantActions).GetAwaiter().GetResult();

    public Task<int> StoreRuntimeAsync(List<CarInstantAction> carInstantActions, CancellationToken cancellationToken = default)
        => RuntimeStoreService.WriteAsync(Repository.DbContext, token => PersistModelsCoreAsync(carInstantActions, token), cancellationToken);
}
