/*
 * Tests CoreService's task lifecycle on the line fleet that CoreFleet seeds in the "welbezo_core"
 * database, where each test gets freshly seeded tables and a new core. The tests play the vehicle
 * and the flow loop by hand: they add a task from the Move template, distribute it, then alternate
 * Arrive (a reported position) with Advance (one bounded flow round) and check task and process
 * states after each step. StateCore, a subclass, exposes the protected state setters so forbidden
 * transitions can be tried directly. Other tests cover the distribution handler event and the deep
 * data consistency check.
 */
using WELBEZO.Core.Services;
using WELBEZO.Data.Consts.Flow;
using WELBEZO.Data.Consts.Instant;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Flow;

namespace WELBEZO.Core.Tests;

/// <summary>任务派发与执行（经 CoreService）/ task dispatch and execution through CoreService</summary>
public class CoreFlowTests
{
    /// <summary>
    /// Shared by every test here; each CreateAsync truncates and reseeds it, which is safe only
    /// because tests of one class run one after another.
    /// </summary>
    private const string Database = "welbezo_core";

    [Fact]
    public async Task Released_task_goes_to_idle_car_of_its_type_and_its_processes_advance_at_their_nodes()
    {
        await using var fleet = await CoreFleet.CreateAsync(Database);
        var core = fleet.Core;
        var c1 = fleet.Car("C1");

        // The result 1 counts the one task "K1" built from template Move, whose process P1 goes to
        // N3 and P2 to N2.
        Assert.Equal(1, core.TaskInstanceAdd("Move", "K1"));
        Assert.True(core.TryDistributePendingTaskInstances(out var distributed));
        var task = Assert.Single(distributed);
        // C2 离起点 N3 更近，但车型不符 / C2 is nearer to the start N3 but of another car type
        Assert.Same(c1, task.Car);
        Assert.Equal(TaskInstanceConst.State.Distributed, task.State);

        // One Advance takes the task from Distributed to Running and starts P1, so the car's end
        // node becomes P1's node N3.
        fleet.Advance(c1);
        var (p1, p2) = (task.TaskInstanceProcesses[0], task.TaskInstanceProcesses[1]);
        Assert.Equal(TaskInstanceConst.State.Running, task.State);
        Assert.Equal(TaskInstanceProcessConst.State.Running, p1.State);
        Assert.Equal("N3", c1.EndNodeId);

        // 途经 N2 不完成 P1 / passing N2 does not complete P1
        fleet.Arrive(c1, "N2");
        fleet.Advance(c1);
        Assert.Equal(TaskInstanceProcessConst.State.Running, p1.State);

        // Reaching N3 completes P1, and the same Advance starts P2, moving the end node to N2.
        fleet.Arrive(c1, "N3");
        fleet.Advance(c1);
        Assert.Equal(TaskInstanceProcessConst.State.Completed, p1.State);
        Assert.Equal(TaskInstanceProcessConst.State.Running, p2.State);
        Assert.Equal("N2", c1.EndNodeId);

        fleet.Arrive(c1, "N2");
        fleet.Advance(c1);
        Assert.Equal(TaskInstanceProcessConst.State.Completed, p2.State);
        Assert.Equal(TaskInstanceConst.State.Completed, task.State);
        // Looking the task up by code shows the completion is also visible through the core's
        // index, not only on the object held since distribution.
        Assert.Equal(TaskInstanceConst.State.Completed, core.FindTaskInstanceByKey("K1")!.State);
    }

    [Fact]
    public async Task State_rules_refuse_forbidden_task_and_instant_action_transitions()
    {
        // Each setter returns 1 when the transition is applied and 0 when it is refused, and a
        // refused call leaves the state as it was.
        await using var fleet = await CoreFleet.CreateAsync<StateCore>(Database);
        var core = (StateCore)fleet.Core;
        core.TaskInstanceAdd("Move", "K1");
        var task = core.FindTaskInstanceByKey("K1")!;
        core.CarInstantActionAdd("C1", "pick");
        var instant = Assert.Single(core.CarInstantActionList);

        // 已发布的任务不能直接完成，只能派发或故障 / a released task cannot complete directly, only be distributed or fault
        Assert.Equal(0, core.SetTask(task.Id, TaskInstanceConst.State.Completed));
        Assert.Equal(TaskInstanceConst.State.Released, task.State);
        Assert.Equal(1, core.SetTask(task.Id, TaskInstanceConst.State.Faulted));
        // Faulted cannot go back to Released, so this returns 0 and the state stays Faulted.
        Assert.Equal(0, core.SetTask(task.Id, TaskInstanceConst.State.Released));
        Assert.Equal(TaskInstanceConst.State.Faulted, task.State);

        // 即时动作须经运行才能完成，运行后不能回到已发布 / an instant action completes only after running and cannot go back to released
        Assert.Equal(0, core.SetInstant(instant.Id, CarInstantActionConst.State.Completed));
        Assert.Equal(CarInstantActionConst.State.Released, instant.State);
        Assert.Equal(1, core.SetInstant(instant.Id, CarInstantActionConst.State.Running));
        Assert.Equal(0, core.SetInstant(instant.Id, CarInstantActionConst.State.Released));
        Assert.Equal(CarInstantActionConst.State.Running, instant.State);
    }

    [Fact]
    public async Task Execution_decision_holds_the_task_until_the_handler_lets_it_start()
    {
        await using var fleet = await CoreFleet.CreateAsync(Database);
        var core = fleet.Core;
        var c1 = fleet.Car("C1");
        core.TaskInstanceAdd("Move", "K1");
        core.TryDistributePendingTaskInstances(out _);
        var task = core.FindTaskInstanceByKey("K1")!;

        // 订阅者拿到的是副本；返回 false 拦住启动，不写结果的订阅者（置空）被忽略 /
        // subscribers get a copy; false holds the start, a subscriber that leaves the result empty is ignored
        bool? answer = false;
        var seen = new List<(Car Car, TaskInstance Task)>();
        TryTaskInstanceDistributedHandler hold = (Car car, ref TaskInstance result) =>
        {
            seen.Add((car, result));
            return answer;
        };
        TryTaskInstanceDistributedHandler blank = (Car car, ref TaskInstance result) =>
        {
            result = null!;
            return null;
        };
        // The blank handler is added first; the assertions on hold's copy below show that its
        // nulled result does not reach hold.
        core.TryTaskInstanceDistributed += blank;
        core.TryTaskInstanceDistributed += hold;

        // While hold answers false, the task stays Distributed however many passes Advance makes.
        fleet.Advance(c1);
        Assert.Equal(TaskInstanceConst.State.Distributed, task.State);
        var (car, copy) = seen[^1];
        // The handler gets copies of the car and the task that carry the same Id but are different
        // objects from the core's own.
        Assert.NotSame(c1, car);
        Assert.NotSame(task, copy);
        Assert.Equal(task.Id, copy.Id);

        // With no subscriber answering false, the start goes ahead and the next Advance moves the
        // task to Running.
        answer = null;
        fleet.Advance(c1);
        Assert.Equal(TaskInstanceConst.State.Running, task.State);
    }

    [Fact]
    public async Task Deep_consistency_check_counts_a_reference_that_disagrees_with_its_id()
    {
        await using var fleet = await CoreFleet.CreateAsync(Database);
        var core = fleet.Core;
        var c1 = fleet.Car("C1");
        // The true argument asks for the deep check; a freshly loaded fleet passes it.
        Assert.True(core.GetDataConsistencySnapshot(true).IsConsistent);

        // CurrNodeId now says N2 while CurrNode still refers to N1, so exactly one reference
        // disagrees with its id.
        core.WriteLock(() => c1.CurrNodeId = "N2");
        var snapshot = core.GetDataConsistencySnapshot(true);
        Assert.False(snapshot.IsConsistent);
        Assert.Equal(1, snapshot.ErrorCount);
        // Without the deep flag the same mismatch is not counted, and the snapshot still reports
        // the fleet as consistent.
        Assert.True(core.GetDataConsistencySnapshot().IsConsistent);
    }

    /// <summary>像 Boot 的 BootService 一样派生以使用受保护的状态设置 / derives as Boot's BootService does to reach the protected state setters</summary>
    private sealed class StateCore(IServiceProvider serviceProvider) : CoreService(serviceProvider)
    {
        /// <summary>
        /// Thin wrappers, so the test can call the protected setters of CoreService.
        /// </summary>
        public int SetTask(string id, string state) => SetTaskInstanceState(id, state);

        public int SetInstant(string id, string state) => SetCarInstantActionState(id, state);
    }
}
