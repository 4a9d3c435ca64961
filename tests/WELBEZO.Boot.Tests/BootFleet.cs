using Common.Frame.Contexts;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Npgsql;
using WELBEZO.Boot.Services;
using WELBEZO.Boot.Services.Cars;
using WELBEZO.Boot.Services.Cars.Interfaces;
using WELBEZO.Data.Consts.Base;
using WELBEZO.Data.Consts.Data;
using WELBEZO.Data.Entities.Base;
using WELBEZO.Data.Entities.Data;
using WELBEZO.Data.Extensions;
using WELBEZO.Data.Models.Data;
using WELBEZO.Tests;

namespace WELBEZO.Boot.Tests;

/// <summary>
/// 测试车队：一张地图四个站点（直线双向连通）、一个车型、两辆车；按程序的组合方式注册服务 /
/// The test fleet: one map with four nodes on a two-way line, a car type and two cars; services composed as the program does.
/// </summary>
public sealed class BootFleet : IAsyncLifetime
{
    public const string Database = "welbezo_boot";

    public ServiceProvider Provider { get; private set; } = default!;

    public BootService Boot { get; private set; } = default!;

    /// <summary> 重建数据库并按程序的方式组装服务 / recreate the database and compose the services as the program does </summary>
    public async Task InitializeAsync()
    {
        // The drop runs from the postgres database, since a database cannot be dropped while
        // connected to it. FORCE ends leftover sessions.
        await using (var connection = new NpgsqlConnection(TestDatabase.ConnectionString("postgres")))
        {
            await connection.OpenAsync();
            await using var drop = new NpgsqlCommand($"DROP DATABASE IF EXISTS {Database} WITH (FORCE)", connection);
            await drop.ExecuteNonQueryAsync();
        }

        // Pooled connections to the dropped database would fail on reuse. Clearing the pools makes
        // later opens start fresh.
        NpgsqlConnection.ClearAllPools();

        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["ConnectionStrings:WELBEZO"] = TestDatabase.ConnectionString(Database) })
            .Build();
        var services = new ServiceCollection();
        // Console logging is on only when BOOT_TEST_LOG is "1", with EF Core limited to warnings.
        services.AddLogging(builder => { if (Environment.GetEnvironmentVariable("BOOT_TEST_LOG") == "1") builder.AddSimpleConsole(o => o.TimestampFormat = "HH:mm:ss.fff ").AddFilter("Microsoft.EntityFrameworkCore", LogLevel.Warning); });
        // The program's registrations come first, so the test session registered next is the last
        // one for the default key and wins on resolve.
        Program.AddServices(services, configuration);
        // 没有车辆：以替身取代默认会话（不连接），请求服务因此不发送，响应服务只执行各阶段（真实链路由 EndToEnd 测试配模拟器覆盖） /
        // no vehicle here: a double replaces the default session (no connection), so the request service sends nothing and the
        // response service only runs its stages (the real link is covered by the EndToEnd tests with the simulator)
        services.AddKeyedTransient<ICarSessionService, TestCarSession>(CarConst.Service.Default);

        Provider = services.BuildServiceProvider();
        Provider.UseData();
        // The cast reaches the interval properties. It throws if the registration yields another
        // type.
        Boot = (BootService)Provider.GetRequiredService<IBootService>();
    }

    /// <summary> 停止启动服务，清空数据库并重新播种车队 / stop the boot service, empty the database and seed the fleet again </summary>
    public async Task ResetAsync()
    {
        // Stop first so no loop writes while tables are truncated.
        await Boot.StopAsync();
        await DbAsync(db => db.Database.ExecuteSqlRawAsync(
            "DO $$ BEGIN EXECUTE (SELECT 'TRUNCATE TABLE ' || string_agg(format('%I.%I', schemaname, tablename), ', ') || ' CASCADE' FROM pg_tables WHERE schemaname = 'public'); END $$"));
        await SeedAsync(Provider);
        // 测试用短间隔 / short intervals for the tests
        Boot.ArchiveDueTime = 200;
        Boot.TrafficDueTime = 100;
        Boot.FlowDueTime = 100;
        Boot.UpdateDueTime = 100;
        Boot.CarRequestDueTime = 100;
        Boot.CarResponseDueTime = 50;
        Boot.CarOfflineTime = 600;
    }

    private static async Task SeedAsync(IServiceProvider provider)
    {
        await using var scope = provider.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<FrameContext>();
        db.Set<MapEntity>().Add(new MapEntity { Id = "M1", Code = "M1" });
        // Nodes N1 to N4 sit at x = 0, 1000, 2000, 3000 on y = 0.
        for (var i = 1; i <= 4; i++)
        {
            db.Set<NodeEntity>().Add(new NodeEntity { Id = $"N{i}", Code = $"N{i}", NodeId = $"N{i}", Kind = "Node", Type = NodeConst.Type.NodeRect });
            db.Set<NodePositionEntity>().Add(new NodePositionEntity { Id = $"NP{i}", NodeId = $"N{i}", MapId = "M1", X = (i - 1) * 1000, Y = 0 });
        }

        // Each neighbour pair gets two edges, E12 and E21 through E34 and E43. Length 1000 matches
        // the node spacing.
        for (var i = 1; i < 4; i++)
        {
            db.Set<EdgeEntity>().Add(Edge(i, i + 1));
            db.Set<EdgeEntity>().Add(Edge(i + 1, i));
        }

        db.Set<CarTypeEntity>().Add(new CarTypeEntity { Id = "CT1", Code = "CT1", Name = "AGV" });
        // The two cars start at opposite ends of the line.
        db.Set<CarEntity>().Add(Car("C1", "N1"));
        db.Set<CarEntity>().Add(Car("C2", "N4"));
        await db.SaveChangesAsync();
    }

    private static EdgeEntity Edge(int from, int to) => new()
    {
        Id = $"E{from}{to}", Code = $"E{from}{to}", EdgeId = $"E{from}{to}", Kind = "Edge", Type = EdgeConst.Type.EdgeBeeline,
        StartNodeId = $"N{from}", EndNodeId = $"N{to}", Length = 1000, MaxSpeed = 1
    };

    public static CarEntity Car(string code, string node) => new()
    {
        Id = code, Code = code, Name = code, CarTypeId = "CT1", IpAddress = "127.0.0.1", Port = 1883, Manufacturer = "test", SerialNumber = $"SN-{code}",
        CurrNodeId = node, IsOnline = true, IsNormal = true, Battery = 90, ControlType = CarConst.ControlType.Automatic, CurrState = CarConst.State.Running
    };

    /// <summary> 在新范围内读写数据库 / use the database in a new scope </summary>
    public async Task<T> DbAsync<T>(Func<FrameContext, Task<T>> work)
    {
        // A new scope gives a fresh context per call, so reads never see entities cached by
        // earlier calls.
        await using var scope = Provider.CreateAsyncScope();
        return await work(scope.ServiceProvider.GetRequiredService<FrameContext>());
    }

    /// <summary> 等待条件成立（最多 15 秒） / wait until the condition holds (15 s at most) </summary>
    public static async Task<bool> EventuallyAsync(Func<bool> condition)
    {
        // 300 tries at 50 ms make about 15 s. The check after the loop gives the condition one
        // last chance.
        for (var i = 0; i < 300; i++)
        {
            if (condition()) return true;
            await Task.Delay(50);
        }

        return condition();
    }

    public static async Task<bool> EventuallyAsync(Func<Task<bool>> condition)
    {
        for (var i = 0; i < 300; i++)
        {
            if (await condition()) return true;
            await Task.Delay(50);
        }

        return await condition();
    }

    public async Task DisposeAsync()
    {
        // Stop the loops before disposing the provider they resolve services from.
        await Boot.StopAsync();
        await Provider.DisposeAsync();
    }
}

/// <summary>
/// 测试用会话：不连接车辆，车辆状态保持数据库中的值 / Test session: reaches no vehicle, the car keeps its stored state.
/// </summary>
public sealed class TestCarSession : ICarSessionService
{
    /// <summary>
    /// Does nothing, so no connection is ever opened.
    /// </summary>
    public void Initialize(CarService carService)
    {
    }

    public void Request(Car car)
    {
    }
}
