/*
 * Checks the EF Core schema and entity graphs against the PostgreSQL database
 * "welbezo_data_model". ModelDatabase, shared by the "model" collection, composes the services
 * with AddFrame, deletes the database, then calls UseFrame; each call to Use runs on a
 * FrameContext from a new scope. The tests check that every entity type has a table, and that a
 * map, a zone and a task instance tree saved through one context come back whole when loaded with
 * Include through another. Each test prefixes its codes so rows written by different tests in the
 * one database stay apart.
 */
using Common.Frame.Contexts;
using Common.Frame.Extensions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using WELBEZO.Data.Entities.Base;
using WELBEZO.Data.Entities.Flow;
using WELBEZO.Tests;

namespace WELBEZO.Data.Tests;

/// <summary>模型层测试的数据库：按程序的方式组合 AddFrame/UseFrame / the database of the model tests, composed with AddFrame/UseFrame as the program does</summary>
public sealed class ModelDatabase : IDisposable
{
    public ServiceProvider Provider { get; }

    public ModelDatabase()
    {
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["ConnectionStrings:WELBEZO"] = TestDatabase.ConnectionString("welbezo_data_model") })
            .Build();
        Provider = new ServiceCollection().AddFrame(configuration, "WELBEZO", "test").BuildServiceProvider();
        // The database is deleted before UseFrame runs, so rows from an earlier process are gone.
        Use(context => context.Database.EnsureDeleted());
        Provider.UseFrame();
    }

    /// <summary>
    /// The scope and its context are disposed when this returns, so entities handed back are no
    /// longer tracked by it.
    /// </summary>
    public T Use<T>(Func<FrameContext, T> action)
    {
        using var scope = Provider.CreateScope();
        return action(scope.ServiceProvider.GetRequiredService<FrameContext>());
    }

    public void Dispose() => Provider.Dispose();
}

[CollectionDefinition("model")]
public class ModelCollection : ICollectionFixture<ModelDatabase>;

/// <summary>数据结构与聚合在 PostgreSQL 上的往返 / the schema and the aggregates' round trips on PostgreSQL</summary>
[Collection("model")]
public class ModelDatabaseTests(ModelDatabase db)
{
    /// <summary>建一张小地图：两个节点、一条带轨迹的边、一个区域 / seeds a small map: two nodes, one edge with a trajectory, one zone</summary>
    internal static (NodeEntity From, NodeEntity To, EdgeEntity Edge) SeedMap(FrameContext context, string prefix)
    {
        NodeEntity Node(string code, double x) => new()
        {
            Kind = "Map", Type = "Normal", Code = prefix + code, NodeId = prefix + code,
            NodePosition = new NodePositionEntity { NodeId = "", X = x, Y = 2, MapId = prefix + "M" }
        };
        var from = Node("N1", 1);
        var to = Node("N2", 5);
        // StartNodeId and EndNodeId read the node Ids before SaveChanges, so those Ids must
        // already be set on the new entities.
        var edge = new EdgeEntity
        {
            Kind = "Map", Type = "Line", Code = prefix + "E1", EdgeId = prefix + "E1", StartNodeId = from.Id!, EndNodeId = to.Id!, Length = 4,
            Trajectory = new TrajectoryEntity { EdgeId = "", Degree = 1, KnotVector = [0, 0, 1, 1], ControlPoints = [new ControlPointEntity { TrajectoryId = "", X = 1, Y = 2 }] }
        };
        var zone = new ZoneEntity { Kind = "Area", Type = "Lock", Code = prefix + "Z1", MaxCar = 1 };
        // The zone links to both nodes through join rows built from the same Ids.
        zone.ZoneNodes = [new ZoneNodeEntity { ZoneId = zone.Id!, NodeId = from.Id! }, new ZoneNodeEntity { ZoneId = zone.Id!, NodeId = to.Id! }];
        zone.ZoneExtends = [new ZoneExtendEntity { Key = "color", Value = "red" }];
        // A single AddRange and SaveChanges also write the children reached through navigations:
        // extends, positions, the trajectory and its control points.
        context.AddRange(new MapEntity { Code = prefix + "M", MapExtends = [new MapExtendEntity { Key = "scale", Value = "1" }] }, from, to, edge, zone);
        context.SaveChanges();
        return (from, to, edge);
    }

    [Fact]
    public void Schema_has_a_table_for_every_entity_type()
    {
        // SqlQueryRaw<string> reads a scalar from a column named Value, hence the alias; table
        // names are compared only within schema 'public'.
        var (expected, tables) = db.Use(context => (
            context.Model.GetEntityTypes().Select(e => e.GetTableName()!).ToList(),
            context.Database.SqlQueryRaw<string>("select table_name as \"Value\" from information_schema.tables where table_schema = 'public'").ToHashSet()));

        // A floor on the count guards against a model that found no entities, which would make the
        // next assertion pass trivially.
        Assert.True(expected.Count > 90);
        Assert.Empty(expected.Where(table => !tables.Contains(table)));
    }

    [Fact]
    public void Map_with_nodes_edges_and_zones_round_trips()
    {
        db.Use(context => SeedMap(context, "map-"));

        // Include(ZoneNodes) is repeated to start the second branch: node → edges starting there →
        // trajectory → control points.
        var zone = db.Use(context => context.Set<ZoneEntity>().AsNoTracking()
            .Include(e => e.ZoneExtends)
            .Include(e => e.ZoneNodes).ThenInclude(e => e.Node).ThenInclude(e => e.NodePosition)
            .Include(e => e.ZoneNodes).ThenInclude(e => e.Node).ThenInclude(e => e.EdgeStartNodes).ThenInclude(e => e.Trajectory).ThenInclude(e => e.ControlPoints)
            .Single(e => e.Code == "map-Z1"));
        var map = db.Use(context => context.Set<MapEntity>().AsNoTracking().Include(e => e.MapExtends).Single(e => e.Code == "map-M"));

        Assert.Equal("scale", Assert.Single(map.MapExtends).Key);
        Assert.Equal("red", Assert.Single(zone.ZoneExtends).Value);
        // Order() makes the check independent of the order in which included rows arrive.
        Assert.Equal(["map-N1", "map-N2"], zone.ZoneNodes.Select(e => e.Node.Code).Order());
        var from = zone.ZoneNodes.Single(e => e.Node.Code == "map-N1").Node;
        // X is 1 because Node("N1", 1) put it there, and MapId is the prefixed map code.
        Assert.Equal((1d, "map-M"), (from.NodePosition.X, from.NodePosition.MapId));
        var edge = Assert.Single(from.EdgeStartNodes);
        Assert.Equal([0d, 0, 1, 1], edge.Trajectory.KnotVector);
        Assert.Equal(1d, Assert.Single(edge.Trajectory.ControlPoints).X);
    }

    [Fact]
    public void Task_instance_with_its_tree_and_route_round_trips()
    {
        var (from, to, edge) = db.Use(context => SeedMap(context, "ti-"));
        db.Use(context =>
        {
            // Nodes and Edges store id lists on the task row itself, next to the separate join
            // entities set below.
            var task = new TaskInstanceEntity { Code = "ti-I1", State = "Released", IsLoop = false, Nodes = [from.Id!, to.Id!], Edges = [edge.Id!], TaskDate = DateTime.Today };
            task.TaskInstanceNodes = [new TaskInstanceNodeEntity { TaskInstanceId = task.Id!, NodeId = to.Id! }];
            task.TaskInstanceEdges = [new TaskInstanceEdgeEntity { TaskInstanceId = task.Id!, EdgeId = edge.Id! }];
            // Each child takes its parent's Id before saving, so the whole tree is added by the
            // one context.Add(task).
            var process = new TaskInstanceProcessEntity { TaskInstanceId = task.Id!, NodeId = to.Id, Code = "ti-P1", State = "Released" };
            var action = new TaskInstanceActionEntity { TaskInstanceProcessId = process.Id!, ActionType = "drop", BlockingType = "SOFT", State = "Released" };
            action.TaskInstanceParameters = [new TaskInstanceParameterEntity { ActionId = action.Id!, Key = "slot", Value = "3" }];
            process.TaskInstanceActions = [action];
            task.TaskInstanceProcesses = [process];
            context.Add(task);
            return context.SaveChanges();
        });

        var loaded = db.Use(context => context.Set<TaskInstanceEntity>().AsNoTracking()
            .Include(e => e.TaskInstanceNodes).ThenInclude(e => e.Node)
            .Include(e => e.TaskInstanceEdges).ThenInclude(e => e.Edge)
            .Include(e => e.TaskInstanceProcesses).ThenInclude(e => e.TaskInstanceActions).ThenInclude(e => e.TaskInstanceParameters)
            .Single(e => e.Code == "ti-I1"));

        Assert.Equal([from.Id!, to.Id!], loaded.Nodes!);
        // DateTime.Today is midnight, so the stored date can be compared exactly once it is read
        // back.
        Assert.Equal((DateTime.Today, "ti-N2", "ti-E1"), (loaded.TaskDate, Assert.Single(loaded.TaskInstanceNodes).Node.Code, Assert.Single(loaded.TaskInstanceEdges).Edge.Code));
        var action = Assert.Single(Assert.Single(loaded.TaskInstanceProcesses).TaskInstanceActions);
        Assert.Equal(("drop", "3"), (action.ActionType, Assert.Single(action.TaskInstanceParameters).Value));
    }
}
