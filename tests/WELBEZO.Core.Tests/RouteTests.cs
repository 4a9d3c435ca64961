using Common.Frame.Contexts;
using WELBEZO.Data.Consts.Base;
using WELBEZO.Data.Consts.Data;
using WELBEZO.Data.Entities.Base;
using WELBEZO.Data.Entities.Data;
using WELBEZO.Data.Entities.Flow;

namespace WELBEZO.Core.Tests;

/// <summary>
/// 路线、占用、交通测试共用的车队（数据库 welbezo_core_b）：在 CoreFleet 的直线 N1…N5 上加
/// 绕行点 N6（N2↔N6↔N4，各长 1500，避让点 A1 在此，C1/C2 均可用）、孤立点 N7，以及独立小段 N8↔N9；
/// 另有任务模板 Avoid。各测试只动自己的资源，并在结束时恢复。
/// The fleet shared by the route, occupy and traffic tests (database welbezo_core_b): CoreFleet's line N1…N5 plus the
/// detour node N6 (N2↔N6↔N4, 1500 each, avoid point A1 there, linked to C1 and C2), the lone node N7, a separate
/// stretch N8↔N9, and the task template Avoid. Each test touches its own resources and restores them.
/// </summary>
public sealed class RouteFleet : IAsyncLifetime
{
    public CoreFleet Fleet { get; private set; } = null!;

    /// <summary>
    /// xUnit creates this fixture once for the CoreB collection. Seed adds its rows on top of
    /// CoreFleet's data.
    /// </summary>
    public async Task InitializeAsync() => Fleet = await CoreFleet.CreateAsync("welbezo_core_b", Seed);

    public async Task DisposeAsync() => await Fleet.DisposeAsync();

    private static void Seed(FrameContext db)
    {
        foreach (var (id, x, y) in new[] { ("N6", 2000, 1000), ("N7", 9000, 9000), ("N8", 0, 5000), ("N9", 1000, 5000) })
        {
            db.Set<NodeEntity>().Add(new NodeEntity { Id = id, Code = id, NodeId = id, Kind = "Node", Type = NodeConst.Type.NodeRect });
            db.Set<NodePositionEntity>().Add(new NodePositionEntity { Id = "NP" + id, NodeId = id, MapId = "M1", X = x, Y = y });
        }

        // Edges are directed, so each link is added both ways. The detour N2→N6→N4 is 1500 + 1500
        // = 3000 long.
        foreach (var (from, to, length) in new[] { (2, 6, 1500), (6, 2, 1500), (6, 4, 1500), (4, 6, 1500), (8, 9, 1000), (9, 8, 1000) })
        {
            db.Set<EdgeEntity>().Add(new EdgeEntity
            {
                Id = $"E{from}{to}", Code = $"E{from}{to}", EdgeId = $"E{from}{to}", Kind = "Edge", Type = EdgeConst.Type.EdgeBeeline,
                StartNodeId = $"N{from}", EndNodeId = $"N{to}", Length = length, MaxSpeed = 1
            });
        }

        db.Set<AvoidEntity>().Add(new AvoidEntity { Id = "A1", Code = "A1", NodeId = "N6", State = AvoidConst.State.Normal });
        // Both cars are linked to A1, so either one may be sent there when they block each other.
        db.Set<CarAvoidEntity>().Add(new CarAvoidEntity { Id = "CA1", CarId = "C1", AvoidId = "A1" });
        db.Set<CarAvoidEntity>().Add(new CarAvoidEntity { Id = "CA2", CarId = "C2", AvoidId = "A1" });
        // The traffic test expects avoid tasks of type "Avoid".
        db.Set<TaskTemplateEntity>().Add(new TaskTemplateEntity { Id = "TA", Code = "Avoid", Name = "避让", Type = "Avoid" });
    }
}

/// <summary>
/// Tests in one xUnit collection run one after another and share one RouteFleet, so the route,
/// occupy and traffic tests never use it at the same time.
/// </summary>
[CollectionDefinition("CoreB")]
public sealed class CoreBCollection : ICollectionFixture<RouteFleet>;

[Collection("CoreB")]
public class RouteTests(RouteFleet fixture)
{
    [Fact]
    public async Task RouteIsShortestAvoidsALockedNodeAndIsMissingBetweenUnconnectedNodes()
    {
        var core = fixture.Fleet.Core;
        var car = fixture.Fleet.Car("C1");
        var nodes = core.NodeDict;

        Assert.True(core.TryGetRoute(car, nodes["N1"], nodes["N5"], out var shortest));
        Assert.Equal(["E12", "E23", "E34", "E45"], shortest.Select(edge => edge.Code));

        // The lock is lifted in finally, so a failed assertion does not leave N3 locked for the
        // other CoreB tests.
        await core.SetNodeLockAsync(["N3"], true);
        try
        {
            Assert.True(core.TryGetRoute(car, nodes["N1"], nodes["N5"], out var detour));
            Assert.Equal(["E12", "E26", "E64", "E45"], detour.Select(edge => edge.Code));
        }
        finally
        {
            await core.SetNodeLockAsync(["N3"], false);
        }

        // N7 has no edges, and N8 connects only to N9, so neither can be reached from N1.
        Assert.False(core.TryGetRoute(car, nodes["N1"], nodes["N7"], out _));
        Assert.False(core.TryGetRoute(car, nodes["N1"], nodes["N8"], out _));
    }
}
