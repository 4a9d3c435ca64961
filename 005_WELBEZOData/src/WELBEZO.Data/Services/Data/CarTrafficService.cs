/*
 * Reads and stores car traffic records and purges old ones. Reads build an untracked query that
 * includes the FromCar and ToCar cars, and return either entities or CarTraffic models; model
 * predicates are first translated into entity predicates. Every write path funnels into
 * StoreRuntimeAsync, which stamps one shared UpdateAt on the batch and bulk upserts it. Purges
 * delete finished records whose EndTime is older than a cutoff counted back from Clock.Now.
 */
using Common.EntityFramework.Extensions;
using Common.EntityFramework.Services.Interfaces;
using Common.Frame.Contexts;
using Common.Mapping;
using Common.NETCore.Timing;
using Common.Service.Service;
using Common.Service.Services.Interfaces;
using EFCore.BulkExtensions;
using WELBEZO.Data.Dtos.Data;
using WELBEZO.Data.Entities.Data;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Services.Data.Interfaces;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace WELBEZO.Data.Services.Data;

public class CarTrafficService : AuditService<FrameContext, CarTrafficEntity, CarTrafficDto>, ICarTrafficService
{
    public CarTrafficService(IRepository<FrameContext, CarTrafficEntity> repository, IValidator<CarTrafficDto> validator)
        : base(repository, validator) { }

    #region CarTraffic

    /// <summary>
    /// Ordering by UpdateAt with Id as a tie-breaker keeps rows with equal timestamps in a
    /// repeatable order.
    /// </summary>
    public List<CarTrafficEntity> GetEntities(Expression<Func<CarTrafficEntity, bool>> whereExpression)
    {
        var query = CreateQuery(whereExpression);
        return
        [
            .. query
                .OrderBy(x => x.UpdateAt)
                .ThenBy(x => x.Id)
        ];
    }

    public CarTrafficEntity? GetEntity(Expression<Func<CarTrafficEntity, bool>> whereExpression)
    {
        return CreateQuery(whereExpression).FirstOrDefault();
    }

    private IQueryable<CarTrafficEntity> CreateQuery(Expression<Func<CarTrafficEntity, bool>> whereExpression)
    {
        // AsNoTracking means the returned entities are detached, so changing them does not write
        // back; writes go through StoreRuntimeAsync instead.
        return Repository.Set()
            .AsNoTracking()
            .Where(whereExpression)
            .Include(e => e.FromCar)
            .Include(e => e.ToCar);
    }

    public List<CarTraffic> GetModels(Expression<Func<CarTraffic, bool>> whereExpression)
    {
        List<CarTrafficEntity> entities = GetEntities(whereExpression.Map<Expression<Func<CarTrafficEntity, bool>>>());
        return entities.Map<List<CarTraffic>>(options =>
        {
            options.OverwriteNulls();
        });
    }

    public CarTraffic? GetModel(Expression<Func<CarTraffic, bool>> whereExpression)
    {
        CarTrafficEntity? entity = GetEntity(whereExpression.Map<Expression<Func<CarTrafficEntity, bool>>>());
        return entity.Map<CarTraffic>(options =>
        {
            options.OverwriteNulls();
        });
    }

    public int UpdateModels(List<CarTraffic> models)
    {
        return StoreRuntime(models);
    }

    public int UpdateModel(CarTraffic model)
    {
        return StoreRuntime([model]);
    }

    /// <summary>
    /// Insert and update are the same operation here because the bulk upsert handles both.
    /// </summary>
    public int AddOrUpdate(CarTraffic model)
    {
        return StoreRuntime([model]);
    }

    public int StoreRuntime(List<CarTraffic> carTraffics)
    {
        // Blocks the caller until the async upsert finishes.
        return StoreRuntimeAsync(carTraffics).GetAwaiter().GetResult();
    }

    public async Task<int> StoreRuntimeAsync(List<CarTraffic> carTraffics, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // An empty batch returns 0 without touching the database.
        if (carTraffics.Count == 0)
        {
            return 0;
        }

        List<CarTrafficEntity> entities = [.. carTraffics.Select(d => d.CopyValues<CarTraffic, CarTrafficEntity>())];
        // One timestamp for the whole batch, so records stored together share the same UpdateAt.
        DateTime updateAt = Clock.Now;
        foreach (CarTrafficEntity entity in entities)
        {
            entity.UpdateAt = updateAt;
        }

        await Repository.DbContext.BulkInsertOrUpdateAsync(entities, cancellationToken: cancellationToken)
            .ConfigureAwait(false);
        // Returns the number of models passed in, not a row count reported by the database.
        return carTraffics.Count;
    }
    #endregion

    #region Delete

    public Task<int> DeleteM3Async() => DeleteBeforeAsync(Clock.Now.AddMonths(-3));
    public Task<int> DeleteM1Async() => DeleteBeforeAsync(Clock.Now.AddMonths(-1));
    public Task<int> DeleteW1Async() => DeleteBeforeAsync(Clock.Now.AddDays(-7));
    public Task<int> DeleteD1Async() => DeleteBeforeAsync(Clock.Now.AddDays(-1));
    public Task<int> DeleteDayAsync(double day = 30, CancellationToken cancellationToken = default)
        => DeleteBeforeAsync(Clock.Now.AddDays(-day), cancellationToken);

    private Task<int> DeleteBeforeAsync(DateTime cutoff, CancellationToken cancellationToken = default)
    {
        // Only finished records are purged; for example, DeleteDayAsync(30) removes IsFinish rows
        // whose EndTime is more than 30 days before Clock.Now.
        Expression<Func<CarTrafficEntity, bool>> expression = e => e.IsFinish && e.EndTime < cutoff;
        return Repository.ExecuteDeleteAsync(expression, cancellationToken);
    }

    public Task<int> DeleteAllAsync()
    {
        // Deletes every row, finished or not.
        Expression<Func<CarTrafficEntity, bool>> expression = e => true;
        return Repository.ExecuteDeleteAsync(expression);
    }
    #endregion
}
