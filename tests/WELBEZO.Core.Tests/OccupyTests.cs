/*
 * Checks exclusive occupation on RouteFleet's separate N8↔N9 stretch, which the other tests leave
 * alone. While C1 holds node N8 or edge E89, C2's entry is refused; once C1 leaves, C2 gets in. C2
 * then leaves as well, so the shared fleet ends with both resources free.
 */
namespace WELBEZO.Core.Tests;

[Collection("CoreB")]
public class OccupyTests(RouteFleet fixture)
{
    [Fact]
    public void SecondCarIsRefusedAnOccupiedNodeOrEdgeUntilTheFirstLeaves()
    {
        var core = fixture.Fleet.Core;
        var c1 = fixture.Fleet.Car("C1");
        var c2 = fixture.Fleet.Car("C2");
        var node = core.NodeDict["N8"];
        var edge = core.EdgeDict["E89"];

        Assert.True(core.TryEnterNode(c1, node, out _, out _));
        Assert.False(core.TryEnterNode(c2, node, out _, out _));
        // The occupy snapshot names the holder by car id.
        Assert.Equal("C1", core.GetNodeOccupySnapshot("N8")?.CarId);
        Assert.True(core.TryLeaveNode(c1, node, out _, out _));
        Assert.False(node.IsOccupy);
        Assert.True(core.TryEnterNode(c2, node, out _, out _));
        Assert.True(core.TryLeaveNode(c2, node, out _, out _));

        Assert.True(core.TryEnterEdge(c1, edge, out _));
        Assert.False(core.TryEnterEdge(c2, edge, out _));
        Assert.True(core.TryLeaveEdge(c1, edge, out _));
        Assert.False(edge.IsOccupy);
        Assert.True(core.TryEnterEdge(c2, edge, out _));
        Assert.True(core.TryLeaveEdge(c2, edge, out _));
    }
}
