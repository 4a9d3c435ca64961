/*
 * Loads the map as read-only lists of zones, nodes and edges, each with its related rows and
 * sorted by creation time. All three queries follow one pattern: child collections that carry a
 * SortNumber come back already in that order.
 */
using Microsoft.EntityFrameworkCore;
using WELBEZO.Data.Entities.Base;
using WELBEZO.Data.Services.Runtime.Interfaces;

namespace WELBEZO.Data.Services.Runtime;

/// <summary>
/// 图元运行态存取服务。
/// </summary>
public sealed partial class RuntimeStoreService : IRuntimeStoreService, IResourceStateStoreService
{
    /// <summary>
    /// 读取全部区域及关联节点。
    /// </summary>
    private Task<List<ZoneEntity>> GetZones(CancellationToken token)
    {
        // AsNoTracking means edits to the returned zones are never saved back. Nodes are reached
        // through the ZoneNodes link rows.
        return this.lx.Set<ZoneEntity>().AsNoTracking()
            .Include(e => e.ZoneNodes).ThenInclude(e => e.Node)
            .Include(e => e.ZoneExtends.OrderBy(x => x.SortNumber))
            .OrderBy(e => e.CreateAt).ToListAsync(token);
    }

    /// <summary>
    /// 读取全部节点及关联节点动作。
    /// </summary>
    private Task<List<NodeEntity>> GetNodes(CancellationToken token)
    {
        // Action parameters are ordered by SortNumber within each action, and actions are ordered
        // too. EdgeStartNodes and EdgeEndNodes give the edges that leave and enter this node.
        return this.lx.Set<NodeEntity>().AsNoTracking()
            .Include(e => e.ZoneNodes).ThenInclude(e => e.Zone)
            .Include(e => e.Standbys)
            .Include(e => e.Charges)
            .Include(e => e.Avoids)
            .Include(e => e.NodePosition)
            .Include(e => e.NodeActions.OrderBy(x => x.SortNumber)).ThenInclude(e => e.NodeActionParameters.OrderBy(x => x.SortNumber))
            .Include(e => e.NodeExtends.OrderBy(x => x.SortNumber))
            .Include(e => e.EdgeStartNodes)
            .Include(e => e.EdgeEndNodes)
            .OrderBy(e => e.CreateAt).ToListAsync(token);
    }

    /// <summary>
    /// 读取全部边及关联轨迹、执行动作。
    /// </summary>
    private Task<List<EdgeEntity>> GetEdges(CancellationToken token)
    {
        // The trajectory's control points come back in SortNumber order. StartNode and EndNode are
        // loaded without their own related rows.
        return this.lx.Set<EdgeEntity>().AsNoTracking()
            .Include(e => e.Trajectory).ThenInclude(e => e.ControlPoints.OrderBy(x => x.SortNumber))
            .Include(e => e.EdgeActions.OrderBy(x => x.SortNumber)).ThenInclude(e => e.EdgeActionParameters.OrderBy(x => x.SortNumber))
            .Include(e => e.EdgeExtends.OrderBy(x => x.SortNumber))
            .Include(e => e.StartNode)
            .Include(e => e.EndNode)
            .OrderBy(e => e.CreateAt).ToListAsync(token);
    }
}
