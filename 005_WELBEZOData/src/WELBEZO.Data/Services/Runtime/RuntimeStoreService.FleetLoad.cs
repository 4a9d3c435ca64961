/*
 * Reads all base data for the fleet runtime in one serializable transaction and returns it as a
 * nested tuple. The per-type loaders run one after another, and maps are queried directly.
 * Flow-related lists are grouped in an inner tuple, with task instance data as a further tuple
 * inside it. The transaction is committed before the result is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using WELBEZO.Data.Entities.Base;
using WELBEZO.Data.Entities.Data;
using WELBEZO.Data.Entities.Flow;
using WELBEZO.Data.Entities.Instant;
using WELBEZO.Data.Services.Runtime.Interfaces;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace WELBEZO.Data.Services.Runtime
{
    /// <summary>运行时数据库读写实现。</summary>
    public sealed partial class RuntimeStoreService : IRuntimeStoreService, IResourceStateStoreService
    {
        /// <summary>加载资源状态运行时所需的全部基础数据。</summary>
        public async Task<(List<ZoneEntity> zones, List<NodeEntity> nodes, List<EdgeEntity> edges,
            List<CarEntity> cars, List<StandbyEntity> standbys, List<ChargeEntity> charges, List<AvoidEntity> avoids,
            (List<TaskTemplateEntity> templates, List<CarInstantActionEntity> instantActions,
            (List<TaskInstanceEntity> instances, List<TaskInstanceProcessEntity> processes,
             List<TaskInstanceActionEntity> actions, List<TaskInstanceParameterEntity> parameters) tasks,
            List<CarTrafficEntity> traffics, List<MapEntity> maps) flowData)> LoadFleetDataAsync(CancellationToken token)
        {
            // Serializable isolation gives all the reads below one consistent view. If a read
            // throws or the token is cancelled, the transaction is disposed uncommitted, which
            // rolls it back.
            await using var db = await Db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, token).ConfigureAwait(false);
            // Each loader is awaited before the next starts, so the queries never overlap on the
            // context.
            var zones = await GetZones(token).ConfigureAwait(false);
            var nodes = await GetNodes(token).ConfigureAwait(false);
            var edges = await GetEdges(token).ConfigureAwait(false);
            var cars = await GetCars(token).ConfigureAwait(false);
            var standbys = await GetStandbys(token).ConfigureAwait(false);
            var charges = await GetCharges(token).ConfigureAwait(false);
            var avoids = await GetAvoids(token).ConfigureAwait(false);
            var templates = await GetTaskTemplates(token).ConfigureAwait(false);
            var instantActions = await GetCarInstantActions(token).ConfigureAwait(false);
            // Returns a four-list tuple of instances, processes, actions and parameters, placed
            // into the result unchanged.
            var tasks = await GetTaskInstances(token).ConfigureAwait(false);
            var traffics = await GetCarTraffics(token).ConfigureAwait(false);
            // Loaded untracked, with each map's MapExtends ordered by SortNumber through a
            // filtered include.
            var maps = await Db.Set<MapEntity>().AsNoTracking()
                .Include(e => e.MapExtends.OrderBy(e => e.SortNumber))
                .ToListAsync(token).ConfigureAwait(false);
            var result = (zones, nodes, edges, cars, standbys, charges, avoids, (templates, instantActions, tasks, traffics, maps));
            // Only reads ran, so committing just ends the transaction and releases it.
            await db.CommitAsync(token).ConfigureAwait(false);
            return result;
        }
    }
}
