/*
 * Defines ServiceDatabase, the shared collection fixture for service tests. It builds the data
 * services the way the program does, against its own PostgreSQL database: it drops that database
 * first, then runs UseData. Its Use and UseAsync helpers resolve one service in a fresh scope per
 * call. SaveMap, which other test classes also use, saves a two-node map through MapService.Save,
 * with codes prefixed so tests sharing the database do not collide. The tests here page, update
 * and delete the saved rows. They also check that saving a map again replaces its graph and that
 * deleting a node clears its edges, zone links and positions.
 */
using Common.Frame.Contexts;
using Common.Service.Pager.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using WELBEZO.Data.Dtos.Base;
using WELBEZO.Data.Entities.Base;
using WELBEZO.Data.Extensions;
using WELBEZO.Data.Services.Base.Interfaces;
using WELBEZO.Tests;

namespace WELBEZO.Data.Tests;

/// <summary>服务层测试的数据库：按程序的方式组合 AddData/UseData / the services' database, composed with AddData/UseData as the program does</summary>
public sealed class ServiceDatabase : IDisposable
{
    public ServiceProvider Provider { get; }

    /// <remarks>JIT 关闭：未分析的小表上，PostgreSQL 会为多表 Include 查询花数秒编译 / JIT off: on small unanalyzed tables PostgreSQL spends seconds JIT-compiling the include-heavy queries</remarks>
    public ServiceDatabase()
    {
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["ConnectionStrings:WELBEZO"] = TestDatabase.ConnectionString("welbezo_data_services") + ";Options=-c jit=off" })
            .Build();
        Provider = new ServiceCollection().AddData(configuration, "").BuildServiceProvider();
        // The context is resolved only after the provider is built. The drop happens before
        // UseData, so UseData always works on a freshly deleted database.
        Use<FrameContext, bool>(context => context.Database.EnsureDeleted());
        Provider.UseData();
    }

    /// <summary>在新作用域里调用一个服务 / call one service in a fresh scope</summary>
    public TResult Use<TService, TResult>(Func<TService, TResult> action) where TService : notnull
    {
        // Each call gets its own scope, so the context and other scoped services are disposed
        // after the call. Nothing tracked carries over, which is why tests read saved rows back
        // through a new call.
        using var scope = Provider.CreateScope();
        return action(scope.ServiceProvider.GetRequiredService<TService>());
    }

    /// <summary>在新作用域里异步调用一个服务 / call one service asynchronously in a fresh scope</summary>
    public async Task<TResult> UseAsync<TService, TResult>(Func<TService, Task<TResult>> action) where TService : notnull
    {
        // The async scope is disposed only after the awaited action finishes, so the service stays
        // alive for the whole asynchronous call.
        await using var scope = Provider.CreateAsyncScope();
        return await action(scope.ServiceProvider.GetRequiredService<TService>());
    }

    public void Dispose() => Provider.Dispose();
}

/// <summary>
/// Every class marked with the "services" collection shares this one ServiceDatabase, and xUnit
/// runs those classes' tests one after another, not in parallel.
/// </summary>
[CollectionDefinition("services")]
public class ServiceCollectionDefinition : ICollectionFixture<ServiceDatabase>;

/// <summary>地图、节点、边、区域服务 / map, node, edge and zone services</summary>
[Collection("services")]
public class ServiceBaseTests(ServiceDatabase db)
{
    /// <summary>一张地图的编辑器输入 / the editor input of one map</summary>
    internal sealed record MapInput(MapDto Map, List<NodeDto> Nodes, List<NodePositionDto> Positions, List<EdgeDto> Edges, List<TrajectoryDto> Trajectories, List<ControlPointDto> Points, List<ZoneDto> Zones, List<ZoneNodeDto> ZoneNodes)
    {
        /// <summary>
        /// From and To index Nodes by position, relying on SaveMap putting N1 first and N2 second.
        /// </summary>
        public NodeDto From => Nodes[0];
        public NodeDto To => Nodes[1];

        /// <summary>
        /// Parts this helper never builds are passed as empty lists, in the positions
        /// MapService.Save expects them.
        /// </summary>
        public int Save(ServiceDatabase db) => db.Use<IMapService, int>(s => s.Save(Map, [], Nodes, Positions, [], [], [], Edges, Trajectories, Points, [], [], [], Zones, ZoneNodes, []));
    }

    /// <summary>经 MapService.Save 保存一张地图：两个节点、一条带轨迹的边、一个含两节点的区域 / saves a map through MapService.Save</summary>
    internal static MapInput SaveMap(ServiceDatabase db, string prefix)
    {
        // Code and NodeId both get the prefix, so "B1" yields B1N1 and B1N2.
        NodeDto Node(string code) => new() { Kind = "Map", Type = "Normal", Code = prefix + code, NodeId = prefix + code, Name = code };
        var from = Node("N1");
        var to = Node("N2");
        // Ids of the DTOs are read before anything is saved, so the edge, trajectory and zone
        // links can reference them directly.
        var edge = new EdgeDto { Kind = "Map", Type = "Line", Code = prefix + "E1", EdgeId = prefix + "E1", StartNodeId = from.Id!, EndNodeId = to.Id!, Length = 4 };
        var trajectory = new TrajectoryDto { EdgeId = edge.Id!, Degree = 1, KnotVector = [0, 0, 1, 1] };
        var zone = new ZoneDto { Kind = "Area", Type = "Lock", Code = prefix + "Z1", MaxCar = 1 };
        var input = new MapInput(new MapDto { Code = prefix + "M" }, [from, to],
            [new NodePositionDto { NodeId = from.Id!, X = 1, Y = 2, MapId = prefix + "M" }, new NodePositionDto { NodeId = to.Id!, X = 5, Y = 2, MapId = prefix + "M" }],
            [edge], [trajectory], [new ControlPointDto { TrajectoryId = trajectory.Id!, X = 3 }],
            [zone], [new ZoneNodeDto { ZoneId = zone.Id!, NodeId = from.Id! }, new ZoneNodeDto { ZoneId = zone.Id!, NodeId = to.Id! }]);
        input.Save(db);
        return input;
    }

    /// <summary>
    /// Filters codes starting with the prefix and sorts them descending. For "B1" with page 2 of
    /// size 1: the order is B1N2, B1N1, so the page holds only B1N1 and TotalCount is 2.
    /// </summary>
    private static Page CodePage(string prefix, int number, int size) => new()
    {
        Number = number, Size = size,
        Where = [new Where { Field = nameof(NodeDto.Code), Operator = WhereOperator.StartsWith, Value = prefix }],
        Order = [new Order { Field = nameof(NodeDto.Code), Sequence = OrderSequence.DESC }]
    };

    [Fact]
    public async Task Map_nodes_edges_and_zones_are_saved_paged_updated_and_deleted()
    {
        var map = SaveMap(db, "B1");

        var page = await db.UseAsync<INodeService, Common.Service.Pager.IPage<NodeDto>>(s => s.ToPageAsync(CodePage("B1", 2, 1)));
        Assert.Equal((2, 1, "B1N1"), (page.TotalCount, page.Data.Count, page.Data[0].Code));
        Assert.Equal(map.To.Id, db.Use<IEdgeService, string?>(s => s.ToList(e => e.Code == "B1E1").Single().EndNodeId));
        // The zone holds both nodes and the edge's trajectory has one control point, as SaveMap
        // built them.
        Assert.Equal(2, db.Use<IZoneService, int>(s => s.GetNodes(map.Zones[0]).Count));
        Assert.Equal(1, db.Use<IEdgeService, int>(s => s.GetControlPoints(map.Edges[0]).Count));

        map.From.Name = "renamed";
        Assert.Equal(1, db.Use<INodeService, int>(s => s.Update(map.From)));
        Assert.Equal("renamed", db.Use<INodeService, string?>(s => s.FirstOrDefault(map.From.Id!).Name));

        Assert.Equal(1, db.Use<IZoneService, int>(s => s.Delete(map.Zones[0].Id!)));
        Assert.False(db.Use<IZoneService, bool>(s => s.Any(e => e.Id == map.Zones[0].Id)));
    }

    [Fact]
    public void Saving_the_map_again_replaces_the_graph_and_deleting_a_node_removes_its_links()
    {
        var map = SaveMap(db, "B2");
        (map with { Nodes = [map.From], Positions = [map.Positions[0]], Edges = [], Trajectories = [], Points = [], ZoneNodes = [map.ZoneNodes[0]] }).Save(db);
        Assert.Equal(["B2N1"], db.Use<INodeService, List<string>>(s => s.ToList(e => e.Code.StartsWith("B2")).Select(e => e.Code).ToList()));
        Assert.Equal(0, db.Use<FrameContext, int>(c => c.Set<EdgeEntity>().Count(e => e.Code == "B2E1")));

        // A separate "B3" map is used so this node deletion does not touch the B2 rows checked
        // just above.
        var node = SaveMap(db, "B3").From;
        Assert.Equal(1, db.Use<INodeService, int>(s => s.Delete(node.Id!)));
        // The link tables are counted straight from the context, not through the services, to see
        // what is actually left in the database.
        var links = db.Use<FrameContext, (int, int, int)>(c => (
            c.Set<EdgeEntity>().Count(e => e.StartNodeId == node.Id || e.EndNodeId == node.Id),
            c.Set<ZoneNodeEntity>().Count(e => e.NodeId == node.Id),
            c.Set<NodePositionEntity>().Count(e => e.NodeId == node.Id)));
        Assert.Equal((0, 0, 0), links);
    }
}
