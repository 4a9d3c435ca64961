/*
 * Reads the runtime configuration without change tracking: cars with their type, type actions and
 * per-car child collections, plus standbys, charges and avoids, each with its node. Every query
 * orders its top-level rows by CreateAt, oldest first, so callers get a stable order across loads.
 */
using EFCore.BulkExtensions;

using WELBEZO.Data.Entities.Data;
using WELBEZO.Data.Services.Runtime.Interfaces;

using Microsoft.EntityFrameworkCore;

namespace WELBEZO.Data.Services.Runtime;

/// <summary>
/// 运行时状态存储服务
/// </summary>
public sealed partial class RuntimeStoreService : IRuntimeStoreService, IResourceStateStoreService
{
    /// <summary>
    /// Filtered includes sort each child collection by SortNumber, so the car's actions, nodes and
    /// edges arrive in their configured sequence. The results are untracked, so edits to them are
    /// not saved through this context.
    /// </summary>
    private async Task<List<CarEntity>> GetCars(CancellationToken token)
    => await lx.Set<CarEntity>()
                      .AsNoTracking()
                      .Include(e => e.CarType!)
                      .ThenInclude(e => e.CarActions.OrderBy(e => e.SortNumber))
                      .Include(e => e.CarExtends.OrderBy(e => e.SortNumber))
                      .Include(e => e.CarStandbys.OrderBy(e => e.SortNumber))
                      .Include(e => e.CarCharges.OrderBy(e => e.SortNumber))
                      .Include(e => e.CarAvoids.OrderBy(e => e.SortNumber))
                      .Include(e => e.CarNodes.OrderBy(e => e.SortNumber))
                      .Include(e => e.CarEdges.OrderBy(e => e.SortNumber))
                      .OrderBy(e => e.CreateAt)
                      .ToListAsync(token);

    /// <summary>
    /// The Node is included so each standby's position comes back with it.
    /// </summary>
    private async Task<List<StandbyEntity>> GetStandbys(CancellationToken token)
    => await lx.Set<StandbyEntity>()
                      .AsNoTracking()
                      .Include(e => e.Node!)
                      .OrderBy(e => e.CreateAt)
                      .ToListAsync(token);

    /// <summary>
    /// Loads charges with their Node, in the same untracked, oldest-first form.
    /// </summary>
    private async Task<List<ChargeEntity>> GetCharges(CancellationToken token)
    => await lx.Set<ChargeEntity>()
                      .AsNoTracking()
                      .Include(e => e.Node!)
                      .OrderBy(e => e.CreateAt)
                      .ToListAsync(token);

    /// <summary>
    /// Loads avoids with their Node, matching the standby and charge queries.
    /// </summary>
    private async Task<List<AvoidEntity>> GetAvoids(CancellationToken token)
    => await lx.Set<AvoidEntity>()
                    .AsNoTracking()
                    .Include(e => e.Node!)
                    .OrderBy(e => e.CreateAt)
                    .ToListAsync(token)
                    ;
}
