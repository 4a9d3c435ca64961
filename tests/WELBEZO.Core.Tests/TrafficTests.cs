/*
 * Places C1 at N2 and C2 at N3, each heading for the other's node. It then checks that SetTraffic
 * records one mutual traffic and that ProcessTrafficAvoids turns it into a single Avoid task to
 * N6, the avoid point linked to both cars. The finally block clears the headings, returns the cars
 * to N1 and N4 and runs SetTraffic again, leaving the shared fleet as it was seeded.
 */
namespace WELBEZO.Core.Tests;

[Collection("CoreB")]
public class TrafficTests(RouteFleet fixture)
{
    [Fact]
    public void RoundBetweenTwoCarsFacingEachOtherYieldsAnAvoidTask()
    {
        var fleet = fixture.Fleet;
        var core = fleet.Core;
        var c1 = fleet.Car("C1");
        var c2 = fleet.Car("C2");
        fleet.Arrive(c1, "N2");
        fleet.Arrive(c2, "N3");
        try
        {
            // 两车各自的下一站正是对方所在站点 / each car's next node is where the other one stands
            Heading(c1, "N3");
            Heading(c2, "N2");
            core.SetTraffic();
            var traffic = Assert.Single(core.NotFinishCarTrafficList);
            Assert.True(traffic.IsMutual);

            Assert.Equal(1, core.ProcessTrafficAvoids(out var tasks));

            var task = Assert.Single(tasks);
            Assert.Equal("Avoid", task.Type);
            Assert.Contains(task.CarId, new[] { "C1", "C2" });
            Assert.Equal(["N6"], task.Nodes);
            Assert.Equal(1, core.GetTrafficPredictHealthSnapshot().WindowAvoidTaskCount);

            // 让行车仍在冷却：紧接的一轮不再派避让 / the avoiding car is cooling down: the next round at once yields none
            Assert.Equal(0, core.ProcessTrafficAvoids(out _));
        }
        finally
        {
            Heading(c1, null);
            Heading(c2, null);
            fleet.Arrive(c1, "N1");
            fleet.Arrive(c2, "N4");
            core.SetTraffic();
        }
    }

    /// <summary>
    /// Sets NextNode and NextNodeId together under the write lock, so the reference and the id
    /// agree; null clears both.
    /// </summary>
    private void Heading(WELBEZO.Data.Models.Data.Car car, string? nodeCode)
    {
        var core = fixture.Fleet.Core;
        core.WriteLock(() =>
        {
            car.NextNode = nodeCode is null ? null : core.NodeDict[nodeCode];
            car.NextNodeId = car.NextNode?.Id;
        });
    }
}
