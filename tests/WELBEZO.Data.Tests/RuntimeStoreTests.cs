/*
 * Runs the runtime store against the shared service database. The first test seeds a map, a car
 * and a stored task through the other test classes' helpers, then loads the runtime. It changes
 * the loaded models as the core would, stores them in one RuntimeSetBatch, and loads again to
 * check the changes came back. Lastly it deletes the task through a batch that holds only its id.
 * The second test sets resource state on a node and an edge and checks that only ids that exist
 * are touched.
 */
using WELBEZO.Data.Dtos.Base;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Record;
using WELBEZO.Data.Models.RuntimeStore;
using WELBEZO.Data.Services.Base.Interfaces;
using WELBEZO.Data.Services.Flow.Interfaces;
using WELBEZO.Data.Services.Runtime.Interfaces;
using WELBEZO.Data.Services.Record.Interfaces;

namespace WELBEZO.Data.Tests;

/// <summary>运行态存储：加载、写入、再加载，以及资源状态 / the runtime store: load, store, load again, and resource states</summary>
[Collection("services")]
public class RuntimeStoreTests(ServiceDatabase db)
{
    [Fact]
    public async Task Load_store_a_change_and_load_again_round_trips_the_runtime()
    {
        // The "R1" prefix keeps this test's rows apart from other tests that share the same
        // database, which is not reset between tests.
        var map = ServiceBaseTests.SaveMap(db, "R1");
        var carId = ServiceDataTests.AddCar(db, "R1").Id!;
        var task = ServiceFlowTests.RuntimeTask("R1T", "Created", DateTime.Now.AddSeconds(-5));
        await db.UseAsync<ITaskInstanceService, int>(s => s.StoreRuntimeAsync([task]));

        var first = await db.UseAsync<IRuntimeStoreService, RuntimeGetResult>(s => s.LoadRuntimeAsync());
        // The loaded node carries its zones: SaveMap puts both of its nodes in the zone R1Z1.
        Assert.Equal(["R1Z1"], first.Nodes.Single(e => e.Id == map.From.Id).Zones.Select(e => e.Code));
        Assert.Single(first.Edges.Single(e => e.Id == map.Edges[0].Id).Trajectory.ControlPoints);
        var car = first.Cars.Single(e => e.Id == carId);
        var loadedTask = first.TaskInstances.Single(e => e.Id == task.Id);
        // The stored task loads with its whole tree down to the parameter keyed "load" that
        // RuntimeTask creates.
        Assert.Equal("load", loadedTask.TaskInstanceProcesses.Single().TaskInstanceActions.Single().TaskInstanceParameters.Single().Key);

        // 核心改动：车辆位置与路径、任务状态，加上日志、告警、立即动作 / the core's change: car position and route, task state, plus records and an instant action
        car.CurrNodeId = map.From.Id!;
        car.Battery = 77;
        loadedTask.State = "Running";
        loadedTask.UpdateAt = DateTime.Now;
        var instant = ServiceInstantTests.Instant(carId, DateTime.Now, "speed");
        // CarNode.Next marks the route entry. After storing, it comes back as the car's single
        // CarNodes entry, pointing at the R1N2 node.
        var route = new CarNode { CarId = carId, NodeId = map.To.Id!, CarCode = "R1", NodeCode = "R1N2", Type = CarNode.Next };
        // One batch carries every kind of change at once: the car, its id, the route row, a diary,
        // an alarm, the instant action and the task.
        var batch = new RuntimeSetBatch([car], [carId], [route], [], [new Diary { Level = "Info", Type = "RS1", Code = "R1" }], [new Alarm { Level = "Error", Type = "RS1", Code = "R1" }], [instant], [loadedTask], []);
        // Only a positive affected count is checked, since one batch writes several tables.
        Assert.True(await db.UseAsync<IRuntimeStoreService, int>(s => s.StoreRuntimeAsync(batch)) > 0);

        var second = await db.UseAsync<IRuntimeStoreService, RuntimeGetResult>(s => s.LoadRuntimeAsync());
        var stored = second.Cars.Single(e => e.Id == carId);
        Assert.Equal((map.From.Id, 77d, map.To.Id), (stored.CurrNodeId, stored.Battery, stored.CarNodes.Single().NodeId));
        Assert.Equal("Running", second.TaskInstances.Single(e => e.Id == task.Id).State);
        Assert.Equal(["speed"], second.CarInstantActions.Single(e => e.Id == instant.Id).CarInstantParameters.Select(e => e.Key));
        // The diary and alarm are found by their Type "RS1", exactly one row each.
        Assert.Equal((1, 1), (db.Use<IDiaryService, int>(s => s.ToList(e => e.Type == "RS1").Count), db.Use<IAlarmService, int>(s => s.ToList(e => e.Type == "RS1").Count)));

        // 删除的任务随批次删除，不再加载 / a task deleted in a batch is gone from the next load
        var deletion = new RuntimeSetBatch([], [], [], [], [], [], [], [], []) { DeletedTaskIds = [task.Id!] };
        // A batch holding only a deleted task id reports 1, and the next load no longer contains
        // that task.
        Assert.Equal(1, await db.UseAsync<IRuntimeStoreService, int>(s => s.StoreRuntimeAsync(deletion)));
        Assert.DoesNotContain((await db.UseAsync<IRuntimeStoreService, RuntimeGetResult>(s => s.LoadRuntimeAsync())).TaskInstances, e => e.Id == task.Id);
    }

    [Fact]
    public async Task Resource_state_sets_lock_or_enable_on_the_matched_rows_only()
    {
        var map = ServiceBaseTests.SaveMap(db, "R2");
        // The call returns the ids that matched and a count. "missing-node" and the blank id match
        // nothing, so only the saved node comes back, with a count of 1.
        var (ids, count) = await db.UseAsync<IResourceStateStoreService, (List<string> Ids, int Count)>(s => s.SetResourceStateAsync(ResourceKind.Node, true, [map.From.Id!, "missing-node", " "], true));
        Assert.Equal((map.From.Id, 1), (ids.Single(), count));

        Assert.Equal(1, (await db.UseAsync<IResourceStateStoreService, (List<string> Ids, int Count)>(s => s.SetResourceStateAsync(ResourceKind.Edge, false, [map.Edges[0].Id!], false))).Count);
        var node = db.Use<INodeService, NodeDto>(s => s.FirstOrDefault(map.From.Id!));
        var edge = db.Use<IEdgeService, EdgeDto>(s => s.FirstOrDefault(map.Edges[0].Id!));
        // After the two calls the node is both locked and enabled, and the edge is neither.
        Assert.Equal((true, true, false, false), (node.IsLock, node.IsEnable, edge.IsLock, edge.IsEnable));
    }
}
