/*
 * End-to-end tests that run the composed program against a freshly dropped PostgreSQL database and
 * an in-process AgvSimulator whose MQTT broker listens on a free loopback port.
 * EndToEndFixture.InitializeAsync picks the port, starts the simulator and drops the database. It
 * then builds the provider with Program.Compose, seeds maps, nodes, edges, a car and task
 * templates through the virtual SeedAsync, shortens the boot loops' periods and starts the boot
 * service. HeadOnFixture and CorridorFixture override the database name, vehicles, node count or
 * seed data to build other layouts. Tests poll read views, the simulated vehicle and the database
 * with EventuallyAsync, because every effect arrives through timer loops and MQTT messages.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using AgvSimulation;
using Common.Frame.Contexts;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using WELBEZO.Boot.Services;
using WELBEZO.Data.Consts.Base;
using WELBEZO.Data.Consts.Data;
using WELBEZO.Data.Entities.Base;
using WELBEZO.Data.Entities.Data;
using WELBEZO.Data.Entities.Flow;
using WELBEZO.Data.Dtos.Flow;
using WELBEZO.Data.Dtos.Instant;
using WELBEZO.Data.Services.Flow.Interfaces;
using WELBEZO.Tests;

namespace WELBEZO.Boot.Tests;

/// <summary>
/// 端到端夹具：程序按 Program.Compose 组合，车辆链路经进程内模拟器的 MQTT 代理连到一辆模拟车（环回端口）；
/// 数据库与启动服务在本类的测试间共用（各测试不依赖先后次序）。
/// End-to-end fixture: the program as Program.Compose builds it, its vehicle link talking MQTT to one simulated vehicle on a
/// loopback port; database and boot service are shared by the tests of the class, which do not depend on their order.
/// </summary>
public class EndToEndFixture : IAsyncLifetime
{
    /// <summary>
    /// Subclasses override this so each fixture gets its own database; the name is placed unquoted
    /// into the DROP DATABASE command and into the connection string.
    /// </summary>
    protected virtual string Database => "welbezo_e2e";
    /// <summary>
    /// Seconds of silence before the car counts as offline; used both to set CarOfflineTime and for
    /// the timing bounds in the offline tests.
    /// </summary>
    public const int OfflineSeconds = 2;

    public AgvSimulator Simulator { get; private set; } = default!;
    public IServiceProvider Provider { get; private set; } = default!;
    public IBootService Boot { get; private set; } = default!;

    /// <summary>
    /// The first configured vehicle; in HeadOnFixture, which configures two, this property reaches
    /// only the first one.
    /// </summary>
    public SimulatedVehicle Vehicle => Simulator.Vehicles[0];

    /// <summary> 模拟器日志（收到的订单、完成的动作） / the simulator's log: orders received, actions finished </summary>
    public System.Collections.Concurrent.ConcurrentQueue<string> Log { get; } = new();

    public async Task InitializeAsync()
    {
        int port;
        // Port 0 asks the OS for a free loopback port; the listener is closed right after the port
        // is read, so the simulator can bind that same port.
        using (var listener = new TcpListener(IPAddress.Loopback, 0))
        {
            listener.Start();
            port = ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        // 模拟车停在 N1 (0, 0)、电量 77，数据库里的车还记着 N2 (1000, 0)、电量 0、离线
        // the vehicle stands at N1 with 77 % battery; the stored car is still at N2, empty and offline
        Simulator = new AgvSimulator(new AgvSimulatorOptions
        {
            Port = port,
            IntervalMilliseconds = 100,
            Vehicles = Vehicles,
        }, Log.Enqueue);
        await Simulator.StartAsync();

        // Connects to the postgres maintenance database, because PostgreSQL cannot drop the
        // database a session is connected to; WITH (FORCE) ends other sessions on it.
        await using (var connection = new NpgsqlConnection(TestDatabase.ConnectionString("postgres")))
        {
            await connection.OpenAsync();
            await using var drop = new NpgsqlCommand($"DROP DATABASE IF EXISTS {Database} WITH (FORCE)", connection);
            await drop.ExecuteNonQueryAsync();
        }
        // Pooled connections may still refer to the dropped database, so the pools are cleared
        // before the new provider opens connections.
        NpgsqlConnection.ClearAllPools();

        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["ConnectionStrings:WELBEZO"] = TestDatabase.ConnectionString(Database) })
            .Build();
        Provider = Program.Compose(configuration);
        // SeedAsync receives the port so that the stored car points its link at the simulator's
        // broker.
        await SeedAsync(port);

        Boot = Provider.GetRequiredService<IBootService>();
        // Due times are set after resolving the service and before StartAsync, so the loops start
        // with short periods: 100 ms for flow, traffic, update and car requests, and 50 ms for car
        // responses.
        Boot.FlowDueTime = 100;
        Boot.TrafficDueTime = 100;
        Boot.UpdateDueTime = 100;
        Boot.CarRequestDueTime = 100;
        Boot.CarResponseDueTime = 50;
        // Given in seconds, unlike the millisecond due times above.
        Boot.CarOfflineTime = OfflineSeconds;
        await Boot.StartAsync();
    }

    protected virtual int NodeCount => 3;

    /// <summary>
    /// The vehicle starts at N1 with battery 77, while the stored car says N2, X 1000 and battery
    /// 0, so the tests can tell reported state from stored state.
    /// </summary>
    protected virtual List<VehicleOptions> Vehicles => [new VehicleOptions { Manufacturer = "E2E", SerialNumber = "SIM-1", NodeId = "N1", X = 0, Y = 0, MapId = "M1", Battery = 77 }];

    /// <summary>
    /// Stops in reverse order of start: the boot loops first, then the provider and its database
    /// contexts, and last the broker the links used.
    /// </summary>
    public async Task DisposeAsync()
    {
        await Boot.StopAsync();
        await ((IAsyncDisposable)Provider).DisposeAsync();
        await Simulator.StopAsync();
    }

    protected virtual async Task SeedAsync(int port)
    {
        await using var scope = Provider.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<FrameContext>();
        db.Set<MapEntity>().Add(new MapEntity { Id = "M1", Code = "M1" });
        for (var i = 1; i <= NodeCount; i++)
        {
            db.Set<NodeEntity>().Add(new NodeEntity { Id = $"N{i}", Code = $"N{i}", NodeId = $"N{i}", Kind = "Node", Type = NodeConst.Type.NodeRect });
            // X is (i - 1) * 1000, so with NodeCount 8 the nodes run from N1 at 0 to N8 at 7000.
            db.Set<NodePositionEntity>().Add(new NodePositionEntity { Id = $"NP{i}", NodeId = $"N{i}", MapId = "M1", X = (i - 1) * 1000, Y = 0 });
        }
        // Each neighbouring pair gets an edge in both directions, for example E12 and E21 for N1
        // and N2.
        for (var i = 1; i < NodeCount; i++)
        {
            db.Set<EdgeEntity>().Add(Edge(i, i + 1));
            db.Set<EdgeEntity>().Add(Edge(i + 1, i));
        }

        db.Set<CarTypeEntity>().Add(new CarTypeEntity { Id = "CT1", Code = "CT1", Name = "AGV" });
        // Port points the car's link at the simulator's broker, and manufacturer E2E with serial
        // SIM-1 matches the simulated vehicle.
        db.Set<CarEntity>().Add(new CarEntity
        {
            Id = "C1", Code = "C1", Name = "C1", CarTypeId = "CT1", IpAddress = "127.0.0.1", Port = port, Manufacturer = "E2E", SerialNumber = "SIM-1",
            CurrNodeId = "N2", X = 1000, IsOnline = false, IsNormal = true, ControlType = CarConst.ControlType.Automatic, CurrState = CarConst.State.None,
        });
        // Template MOVE has a single process to N3 with a HARD pick action; the task tests expect
        // this shape when they check for completion.
        db.Set<TaskTemplateEntity>().Add(new TaskTemplateEntity { Id = "T1", Code = "MOVE", Name = "搬运", CarTypeId = "CT1", Type = "Normal" });
        db.Set<TaskTemplateProcessEntity>().Add(new TaskTemplateProcessEntity { Id = "TP1", TaskTemplateId = "T1", Code = "P1", NodeId = "N3", Type = "Default" });
        db.Set<TaskTemplateActionEntity>().Add(new TaskTemplateActionEntity { Id = "TA1", TaskTemplateProcessId = "TP1", ActionType = "pick", BlockingType = "HARD" });
        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Ids join the two node numbers, for example E12 for N1 to N2; they stay distinct only while
    /// the node numbers are single digits.
    /// </summary>
    protected static EdgeEntity Edge(int from, int to) => new()
    {
        Id = $"E{from}{to}", Code = $"E{from}{to}", EdgeId = $"E{from}{to}", Kind = "Edge", Type = EdgeConst.Type.EdgeBeeline,
        StartNodeId = $"N{from}", EndNodeId = $"N{to}", Length = 1000, MaxSpeed = 1,
    };

    public async Task<T> DbAsync<T>(Func<FrameContext, Task<T>> work)
    {
        // Each call gets a new async scope, so each piece of work has its own FrameContext,
        // disposed with the scope once the work completes.
        await using var scope = Provider.CreateAsyncScope();
        return await work(scope.ServiceProvider.GetRequiredService<FrameContext>());
    }

    /// <summary>
    /// Polls every 50 ms until the condition holds or the given seconds pass, then checks once more
    /// after the deadline; false means the condition never held.
    /// </summary>
    public static async Task<bool> EventuallyAsync(Func<Task<bool>> condition, int seconds = 20)
    {
        var until = Stopwatch.StartNew();
        while (until.Elapsed < TimeSpan.FromSeconds(seconds))
        {
            if (await condition()) return true;
            await Task.Delay(50);
        }
        return await condition();
    }

    /// <summary>
    /// Wraps a synchronous condition for the polling overload; the condition is evaluated afresh on
    /// every poll.
    /// </summary>
    public static Task<bool> EventuallyAsync(Func<bool> condition, int seconds = 20) => EventuallyAsync(() => Task.FromResult(condition()), seconds);
}

/// <summary>
/// 端到端：联机与位置、按模版编码加任务直到完成并入库、cancelOrder 即时动作、停发消息后离线。
/// End to end: online and position, a task by template code driven to Completed and stored, a cancelOrder instant action,
/// offline after the vehicle goes silent.
/// </summary>
[Collection("EndToEnd")]
public class EndToEndTests(EndToEndFixture fixture) : IClassFixture<EndToEndFixture>
{
    private IBootService Boot => fixture.Boot;

    /// <summary>
    /// Waits up to the default 20 s for C1 to read online; the tests start with it so that they
    /// work whichever test ran before.
    /// </summary>
    private Task<bool> OnlineAsync() => EndToEndFixture.EventuallyAsync(() => Boot.GetCarReadView("C1") is { Online: true });

    [Fact]
    public async Task The_car_goes_online_and_its_position_follows_the_state()
    {
        // 数据库里是 N2 / 1000 / 电量 0，车辆报告的是它所在的节点 / the database said N2, the vehicle reports where it is
        Assert.True(await EndToEndFixture.EventuallyAsync(() =>
            Boot.GetCarReadView("C1") is { Online: true } car && car.NodeId == fixture.Vehicle.LastNodeId && !fixture.Vehicle.IsSilent));

        // NodeId looks like N1; its digit gives X as (n - 1) * 1000, so N1 gives 0 and N3 gives
        // 2000. This is computed rather than fixed, because an earlier test may have moved the
        // vehicle.
        var view = Boot.GetCarReadView("C1")!;
        var x = (int.Parse(view.NodeId[1..]) - 1) * 1000d;
        Assert.Equal((x, 0d, 77d), (view.X, view.Y, view.Battery));
        Assert.True(view.Normal);
    }

    [Fact]
    public async Task A_task_added_by_template_code_is_driven_by_the_vehicle_and_completed_in_the_database()
    {
        Assert.True(await OnlineAsync());

        // Adds task TASK-1 from template code MOVE without naming a car; 1 means it was accepted.
        Assert.Equal(1, await Boot.TaskInstanceAddAsync("MOVE", "TASK-1"));

        // 完成后运行时会移除它，所以留住这个对象 / the runtime drops it once finished, so keep the object
        var task = Boot.FindTaskInstanceByKey("TASK-1");
        Assert.NotNull(task);
        Assert.True(await EndToEndFixture.EventuallyAsync(() => task.State == "Completed"));
        Assert.Equal("C1", task.CarId);
        Assert.All(task.TaskInstanceProcesses, process => Assert.Equal("Completed", process.State));
        Assert.All(task.TaskInstanceProcesses.SelectMany(process => process.TaskInstanceActions), action => Assert.Equal("Completed", action.State));
        // The vehicle's order id is the task id, and the vehicle ended at N3, the node of the
        // template's only process.
        Assert.Equal((task.Id, "N3"), (fixture.Vehicle.OrderId, fixture.Vehicle.LastNodeId));
        // X 2000 is the seeded position of N3.
        Assert.True(Boot.GetCarReadView("C1") is { NodeId: "N3", X: 2000 });

        // Rows reach the database through the update loop after the runtime state changes, so this
        // is polled separately.
        Assert.True(await EndToEndFixture.EventuallyAsync(() => fixture.DbAsync(async db =>
            await db.Set<TaskInstanceEntity>().AnyAsync(item => item.Code == "TASK-1" && item.State == "Completed") &&
            await db.Set<TaskInstanceProcessEntity>().CountAsync(item => item.TaskInstanceId == task.Id && item.State == "Completed") == 1 &&
            await db.Set<TaskInstanceActionEntity>().CountAsync(item => item.ActionType == "pick" && item.State == "Completed") == 1)));
    }

    [Fact]
    public async Task A_car_disabled_and_enabled_again_takes_a_task_bound_to_it_and_completes_it()
    {
        Assert.True(await OnlineAsync());
        // Disabling and then re-enabling restarts the car's service before a task is bound to the
        // car through carId.
        Assert.Equal(1, await Boot.CarEnableAsync("C1", false));
        Assert.Equal(1, await Boot.CarEnableAsync("C1", true));

        Assert.Equal(1, await Boot.TaskInstanceAddAsync("MOVE", "TASK-2", carId: "C1"));

        Assert.True(await EndToEndFixture.EventuallyAsync(() => fixture.DbAsync(db =>
            db.Set<TaskInstanceEntity>().AnyAsync(item => item.Code == "TASK-2" && item.CarId == "C1" && item.State == "Completed"))));
    }

    [Fact]
    public async Task A_second_task_for_the_busy_car_waits_and_is_completed_after_the_first()
    {
        Assert.True(await OnlineAsync());

        // Both tasks need the single car, so TASK-4 can only complete after TASK-3 has.
        Assert.Equal(1, await Boot.TaskInstanceAddAsync("MOVE", "TASK-3"));
        Assert.Equal(1, await Boot.TaskInstanceAddAsync("MOVE", "TASK-4"));

        Assert.True(await EndToEndFixture.EventuallyAsync(() => fixture.DbAsync(async db =>
            await db.Set<TaskInstanceEntity>().CountAsync(item => (item.Code == "TASK-3" || item.Code == "TASK-4") && item.State == "Completed") == 2)));
    }

    [Fact]
    public async Task A_task_added_as_Created_stays_in_the_runtime_until_it_is_released()
    {
        Assert.True(await OnlineAsync());
        // Adding with state Created keeps the task unreleased.
        Assert.Equal(1, await Boot.TaskInstanceAddAsync("MOVE", "TASK-C", state: "Created"));
        // The id is read from the view because SetTaskInstanceStateAsync takes the task's id, not
        // its code.
        var id = Boot.GetTaskInstanceReadView("TASK-C")!.Id;

        // 更新循环每 100 ms 运行一次 / the update loop runs every 100 ms
        Assert.False(await EndToEndFixture.EventuallyAsync(() => Boot.GetTaskInstanceReadView("TASK-C") is null, 3));

        // Once released, the task is driven to Completed like a task that was added as Released.
        Assert.Equal(1, await Boot.SetTaskInstanceStateAsync(id, "Released"));
        Assert.True(await EndToEndFixture.EventuallyAsync(() => fixture.DbAsync(db =>
            db.Set<TaskInstanceEntity>().AnyAsync(item => item.Code == "TASK-C" && item.State == "Completed"))));
    }

    [Fact]
    public async Task A_task_stored_Released_while_the_program_is_stopped_is_completed_after_it_starts_again()
    {
        Assert.True(await OnlineAsync());
        // The boot is stopped and the task is written through ITaskInstanceService in its own
        // scope, so when StartAsync runs, the task exists only in the database.
        await Boot.StopAsync();
        var task = new TaskInstanceDto { Code = "TASK-DB", State = "Released", Type = "Normal", TaskTemplateId = "T1", CarTypeId = "CT1" };
        task.TaskInstanceProcesses = [new TaskInstanceProcessDto { TaskInstanceId = task.Id!, Code = "P1", NodeId = "N3", Type = "Default", State = "Released" }];
        await using (var scope = fixture.Provider.CreateAsyncScope())
            await scope.ServiceProvider.GetRequiredService<ITaskInstanceService>().AddAsync(task);

        // 车辆在程序启动后一秒才开始报告 / the vehicle reports only a second after the program starts
        fixture.Vehicle.IsSilent = true;
        // StartAsync runs while the vehicle is silent; the test then needs the stored task to be
        // found and completed once the vehicle speaks again.
        await Boot.StartAsync();
        await Task.Delay(1000);
        fixture.Vehicle.IsSilent = false;

        Assert.True(await EndToEndFixture.EventuallyAsync(() => fixture.DbAsync(db =>
            db.Set<TaskInstanceEntity>().AnyAsync(item => item.Code == "TASK-DB" && item.State == "Completed"))));
    }

    [Fact]
    public async Task A_cancelOrder_instant_action_is_reported_finished_and_completed()
    {
        Assert.True(await OnlineAsync());

        // This overload takes a full DTO with an explicit id, which is what lets the action be
        // found as IA-1 below.
        Assert.Equal(1, await Boot.CarInstantActionAddAsync(new CarInstantActionDto
        {
            Id = "IA-1", CarId = "C1", ActionType = "cancelOrder", BlockingType = "HARD", State = "Released", CarInstantParameters = [],
        }));

        // 完成后运行时会移除它，所以留住这个对象 / the runtime drops it once finished, so keep the object
        var action = Boot.FindCarInstantActionById("IA-1");
        Assert.NotNull(action);
        // Polls the kept object; EndTime must be set by the time it reads Completed.
        Assert.True(await EndToEndFixture.EventuallyAsync(() => action.State == "Completed"));
        Assert.NotNull(action.EndTime);
    }

    [Fact]
    public async Task A_car_whose_vehicle_stops_publishing_goes_offline_after_CarOfflineTime()
    {
        Assert.True(await OnlineAsync());

        // Silences the shared vehicle; the finally block restores it, so a failed assertion does
        // not leave it silent for later tests.
        fixture.Vehicle.IsSilent = true;
        try
        {
            var silent = Stopwatch.StartNew();
            Assert.True(await EndToEndFixture.EventuallyAsync(() => Boot.GetCarReadView("C1") is { Online: false }, EndToEndFixture.OfflineSeconds + 5));
            // Going offline must take between 1700 ms (2 s less 300 ms of slack) and 5000 ms of
            // silence.
            Assert.InRange(silent.ElapsedMilliseconds, EndToEndFixture.OfflineSeconds * 1000 - 300, (EndToEndFixture.OfflineSeconds + 3) * 1000);
        }
        finally
        {
            fixture.Vehicle.IsSilent = false;
        }
        // Once the vehicle publishes again, the car must come back online by itself.
        Assert.True(await OnlineAsync());
    }

    [Fact]
    public async Task After_the_broker_restarts_the_link_reconnects_and_the_car_comes_back_online()
    {
        Assert.True(await OnlineAsync());

        // 代理停掉：车辆先报 OFFLINE 再断开 / broker down: the vehicle reports OFFLINE, then the link drops
        await fixture.Simulator.StopAsync();
        // Allows up to OfflineSeconds + 5, that is 7 s, for the car to read offline.
        Assert.True(await EndToEndFixture.EventuallyAsync(() => Boot.GetCarReadView("C1") is { Online: false }, EndToEndFixture.OfflineSeconds + 5));

        await fixture.Simulator.StartAsync();
        // After the broker starts again, the link must reconnect without any command, and the car
        // must read online at N1.
        Assert.True(await EndToEndFixture.EventuallyAsync(() => Boot.GetCarReadView("C1") is { Online: true, NodeId: "N1" }));
    }
}

/// <summary>
/// 相向夹具：走廊 N8—N1—N3（双向），N1 旁有避让点 A5（N5）；C1（SIM-1）在 N3，C2（SIM-2）在 N8；避让模版可抢占、优先级更高。
/// Head-on fixture: a two-way corridor N8—N1—N3 with the avoid point A5 (N5) off N1; C1 (SIM-1) at N3, C2 (SIM-2) at N8; the
/// Avoid template preempts with a higher priority.
/// </summary>
public sealed class HeadOnFixture : EndToEndFixture
{
    protected override string Database => "welbezo_headon";

    /// <summary>
    /// Two vehicles of manufacturer HEAD, SIM-1 at N3 (x 2000) and SIM-2 at N8 (x 0), match the
    /// seeded cars C1 and C2.
    /// </summary>
    protected override List<VehicleOptions> Vehicles =>
    [
        new() { Manufacturer = "HEAD", SerialNumber = "SIM-1", NodeId = "N3", X = 2000, MapId = "M1" },
        new() { Manufacturer = "HEAD", SerialNumber = "SIM-2", NodeId = "N8", X = 0, MapId = "M1" },
    ];

    protected override async Task SeedAsync(int port)
    {
        await using var scope = Provider.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<FrameContext>();
        db.Set<MapEntity>().Add(new MapEntity { Id = "M1", Code = "M1" });
        // N8, N1 and N3 lie on the corridor at x 0, 1000 and 2000; N5 sits 1000 above N1, off the
        // corridor.
        foreach (var (id, x, y) in new[] { (8, 0, 0), (1, 1000, 0), (3, 2000, 0), (5, 1000, 1000) })
        {
            db.Set<NodeEntity>().Add(new NodeEntity { Id = $"N{id}", Code = $"N{id}", NodeId = $"N{id}", Kind = "Node", Type = NodeConst.Type.NodeRect });
            db.Set<NodePositionEntity>().Add(new NodePositionEntity { Id = $"NP{id}", NodeId = $"N{id}", MapId = "M1", X = x, Y = y });
        }
        // Edges run both ways only along N8–N1–N3 and between N1 and N5, so N5 is a spur reachable
        // only through N1.
        foreach (var (from, to) in new[] { (8, 1), (1, 8), (1, 3), (3, 1), (1, 5), (5, 1) })
            db.Set<EdgeEntity>().Add(Edge(from, to));

        db.Set<CarTypeEntity>().Add(new CarTypeEntity { Id = "CT1", Code = "CT1", Name = "AGV" });
        foreach (var (car, node) in new[] { ("C1", "N3"), ("C2", "N8") })
        {
            db.Set<CarEntity>().Add(new CarEntity
            {
                Id = car, Code = car, Name = car, CarTypeId = "CT1", IpAddress = "127.0.0.1", Port = port, Manufacturer = "HEAD", SerialNumber = $"SIM-{car[1]}",
                CurrNodeId = node, IsNormal = true, ControlType = CarConst.ControlType.Automatic,
            });
            // Both cars are linked to avoid point A5 at node N5.
            db.Set<CarAvoidEntity>().Add(new CarAvoidEntity { Id = $"CA{car}", CarId = car, AvoidId = "A5" });
        }
        db.Set<AvoidEntity>().Add(new AvoidEntity { Id = "A5", Code = "A5", NodeId = "N5", State = AvoidConst.State.Normal });
        db.Set<TaskTemplateEntity>().Add(new TaskTemplateEntity { Id = "TA", Code = "Avoid", Name = "避让", Type = "Avoid", IsPreempt = true, Priority = 100 });
        db.Set<TaskTemplateProcessEntity>().Add(new TaskTemplateProcessEntity { Id = "TAP", TaskTemplateId = "TA", Code = "P1", NodeId = "N5", Type = "Default" });
        db.Set<TaskTemplateEntity>().Add(new TaskTemplateEntity { Id = "T1", Code = "GO", Name = "去", CarTypeId = "CT1", Type = "Normal" });
        // GO's only process goes to N1, the middle node; the tests also pass extra target nodes
        // when adding tasks.
        db.Set<TaskTemplateProcessEntity>().Add(new TaskTemplateProcessEntity { Id = "TP1", TaskTemplateId = "T1", Code = "P1", NodeId = "N1", Type = "Default" });
        await db.SaveChangesAsync();
    }
}

/// <summary>
/// 相向而行、优先级相同的两车：一车避让，两任务都完成（与 EndToEndTests 同一集合，不并行计时）/
/// two cars of equal priority meeting head-on: one avoids, both tasks complete (one collection with EndToEndTests: no parallel timing)
/// </summary>
[Collection("EndToEnd")]
public class HeadOnTests(HeadOnFixture fixture) : IClassFixture<HeadOnFixture>
{
    [Fact]
    public async Task Two_cars_of_equal_priority_meeting_head_on_both_complete_and_never_share_a_node()
    {
        var boot = fixture.Boot;
        Assert.True(await EndToEndFixture.EventuallyAsync(() => boot.GetCarReadView("C1") is { Online: true } && boot.GetCarReadView("C2") is { Online: true }));

        // C1 at N3 heads for N8 and C2 at N8 heads for N3, both through N1, so they meet head-on
        // in the corridor with tasks of equal priority.
        Assert.Equal(1, await boot.TaskInstanceAddAsync("GO", "H-1", carId: "C1", nodes: ["N8"]));
        Assert.Equal(1, await boot.TaskInstanceAddAsync("GO", "H-2", carId: "C2", nodes: ["N3"]));

        var shared = false;
        Assert.True(await EndToEndFixture.EventuallyAsync(async () =>
        {
            // Evaluated on every poll; a single poll where both cars report the same node sets
            // shared for good.
            shared |= boot.GetCarReadView("C1")?.NodeId == boot.GetCarReadView("C2")?.NodeId;
            return await fixture.DbAsync(db => db.Set<TaskInstanceEntity>().CountAsync(item => item.Code.StartsWith("H-") && item.State == "Completed")) == 2;
        }, 40));
        Assert.False(shared);
        // A completed task of type Avoid shows that one car went into the spur.
        Assert.True(await fixture.DbAsync(db => db.Set<TaskInstanceEntity>().AnyAsync(item => item.Type == "Avoid" && item.State == "Completed")));
    }
}

/// <summary>
/// 走廊夹具：N1…N8（双向），模版 LONG 到 N8 取货、回 N1 放货 / Corridor fixture: N1…N8 both ways; template LONG picks at N8, drops back at N1.
/// </summary>
public sealed class CorridorFixture : EndToEndFixture
{
    protected override string Database => "welbezo_corridor";

    protected override int NodeCount => 8;

    protected override async Task SeedAsync(int port)
    {
        // The base seed runs and saves first, so the car and the MOVE template exist; this second
        // scope only adds the LONG template.
        await base.SeedAsync(port);
        await using var scope = Provider.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<FrameContext>();
        db.Set<TaskTemplateEntity>().Add(new TaskTemplateEntity { Id = "TL", Code = "LONG", Name = "往返", CarTypeId = "CT1", Type = "Normal" });
        // SortNumber orders the processes: first to N8 to pick, then back to N1 to drop.
        db.Set<TaskTemplateProcessEntity>().Add(new TaskTemplateProcessEntity { Id = "TL1", TaskTemplateId = "TL", Code = "P1", NodeId = "N8", Type = "Default", SortNumber = 1 });
        db.Set<TaskTemplateProcessEntity>().Add(new TaskTemplateProcessEntity { Id = "TL2", TaskTemplateId = "TL", Code = "P2", NodeId = "N1", Type = "Default", SortNumber = 2 });
        db.Set<TaskTemplateActionEntity>().Add(new TaskTemplateActionEntity { Id = "TLA1", TaskTemplateProcessId = "TL1", ActionType = "pick", BlockingType = "HARD" });
        db.Set<TaskTemplateActionEntity>().Add(new TaskTemplateActionEntity { Id = "TLA2", TaskTemplateProcessId = "TL2", ActionType = "drop", BlockingType = "HARD" });
        await db.SaveChangesAsync();
    }
}

/// <summary>
/// 任务中重启车辆链路：新链路续接车辆持有的订单，任务完成 / a link restarted during a task goes on with the vehicle's order; the task completes
/// </summary>
[Collection("EndToEnd")]
public class CorridorTests(CorridorFixture fixture) : IClassFixture<CorridorFixture>
{
    [Fact]
    public async Task A_link_restarted_during_a_task_goes_on_with_the_order_the_vehicle_holds_and_the_task_completes()
    {
        var boot = fixture.Boot;
        Assert.True(await EndToEndFixture.EventuallyAsync(() => boot.GetCarReadView("C1") is { Online: true }));
        Assert.Equal(1, await boot.TaskInstanceAddAsync("LONG", "B-T"));
        // N3 lies on the way from N1 to N8, so reaching it means the link is restarted in the
        // middle of the task.
        Assert.True(await EndToEndFixture.EventuallyAsync(() => fixture.Vehicle.LastNodeId == "N3"));

        // Only C1's link is stopped and started again; the vehicle keeps its order meanwhile.
        Assert.Equal(1, await boot.CarServiceStopAsync("C1"));
        Assert.Equal(1, await boot.CarServiceStartAsync("C1"));

        Assert.True(await EndToEndFixture.EventuallyAsync(() => fixture.DbAsync(db =>
            db.Set<TaskInstanceEntity>().AnyAsync(item => item.Code == "B-T" && item.State == "Completed"))));
    }

    [Fact]
    public async Task A_task_that_ends_while_ReloadDataAsync_loads_stays_Completed_and_no_order_goes_out_for_it()
    {
        var boot = fixture.Boot;
        // N1 is both the vehicle's start node and where LONG ends, so the MOVE task to N3 starts
        // from a known node.
        Assert.True(await EndToEndFixture.EventuallyAsync(() => boot.GetCarReadView("C1") is { Online: true, NodeId: "N1" }));
        Assert.Equal(1, await boot.TaskInstanceAddAsync("MOVE", "B-R"));
        // Allows up to 30 s; once the vehicle is at N3, the pick of the last process is running or
        // done.
        Assert.True(await EndToEndFixture.EventuallyAsync(() => fixture.Vehicle.LastNodeId == "N3", 30));

        // 末个动作（N3 取货）执行时重载：任务入库为完成后，运行时不再读到它未完成，车辆也不再收到它的订单 /
        // reload while the last action (pick at N3) runs: once stored Completed, the task never reads unfinished again and gets no order
        var reload = boot.ReloadDataAsync("test");
        Assert.True(await EndToEndFixture.EventuallyAsync(() => fixture.DbAsync(db => db.Set<TaskInstanceEntity>().AnyAsync(item => item.Code == "B-R" && item.State == "Completed"))));
        // Log lines after this count are checked below for any new order for this task.
        var ended = fixture.Log.Count;
        var states = new HashSet<string?>();
        // Samples every 10 ms at least 200 times, about 2 s, and keeps sampling while the reload
        // is still running.
        for (var i = 0; i < 200 || !reload.IsCompleted; i++)
        {
            states.Add(boot.GetTaskInstanceReadView("B-R")?.State);
            await Task.Delay(10);
        }

        // Each sampled state must be null, meaning the task has left the runtime, or Completed;
        // reading any unfinished state fails the test.
        Assert.Subset(new HashSet<string?> { null, "Completed" }, states);
        Assert.Equal("Completed", await fixture.DbAsync(db => db.Set<TaskInstanceEntity>().Where(item => item.Code == "B-R").Select(item => item.State).SingleAsync()));
        // No simulator log line after completion may contain "order <id>/" for this task's order
        // id.
        Assert.DoesNotContain(fixture.Log.Skip(ended), line => line.Contains($"order {fixture.Vehicle.OrderId}/"));
    }
}
