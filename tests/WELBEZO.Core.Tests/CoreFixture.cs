using System.Collections.Concurrent;
using Common.Frame.Contexts;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Npgsql;
using WELBEZO.Core.Services;
using WELBEZO.Data.Consts.Base;
using WELBEZO.Data.Consts.Data;
using WELBEZO.Data.Entities.Base;
using WELBEZO.Data.Entities.Data;
using WELBEZO.Data.Entities.Flow;
using WELBEZO.Data.Extensions;
using WELBEZO.Data.Models.Data;
using WELBEZO.Tests;

namespace WELBEZO.Core.Tests;

/// <summary>
/// 测试车队 / the small test fleet, composed as the program does (AddData + Core AddService, UseData,
/// CoreService.InitializeAsync, LoadResourceDataAsync from PostgreSQL through IRuntimeStoreService):
/// <list type="bullet">
/// <item>地图 M1，节点 N1…N5 位于一条直线（x = 0, 1000, … 4000），相邻节点双向连边 E12/E21 …（长 1000，直线）/
/// map M1, nodes N1…N5 on a line, two-way edges E12/E21 … between neighbours (length 1000, beeline);</item>
/// <item>车型 CT1（AGV）与 CT2（叉车）；空闲车辆 C1（CT1）在 N1，C2（CT2）在 N4 /
/// car types CT1 and CT2; idle car C1 (CT1) at N1 and idle car C2 (CT2) at N4;</item>
/// <item>任务模板 Move（CT1）：工序 P1 到 N3，P2 到 N2，均无动作 / task template Move (CT1): process P1 to N3, then P2 to N2, no actions.</item>
/// </list>
/// 每个测试类使用自己的数据库名（同一类的测试依次运行）。每个库名在进程内只组合一次服务并重建数据库；每次 CreateAsync
/// 清空数据、重新播种，并像容器构造单例那样构造一个新的核心 /
/// Each test class passes its own database name (tests of one class run one after another). Per name the services are composed
/// and the database recreated once per process; every CreateAsync empties the tables, seeds again and constructs a fresh core
/// the way the container constructs the singleton.
/// </summary>
public sealed class CoreFleet : IAsyncDisposable
{
    /// <summary>
    /// The Lazy keeps each name's database to one compose. GetOrAdd may build a spare Lazy when two
    /// callers race, but only the stored one is ever run.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Lazy<Task<Store>>> Stores = new();

    public ServiceProvider Provider { get; }

    public CoreService Core { get; }

    private CoreFleet(ServiceProvider provider, CoreService core)
    {
        Provider = provider;
        Core = core;
    }

    /// <summary> 播种车队并装入一个新的核心服务 / seed the fleet and load it into a new core service </summary>
    /// <param name="database">本测试类的数据库名 / the test class's database name, e.g. "welbezo_core"</param>
    /// <param name="seed">额外播种（可选）/ extra seeding before the load (optional)</param>
    public static Task<CoreFleet> CreateAsync(string database, Action<FrameContext>? seed = null) => CreateAsync<CoreService>(database, seed);

    /// <summary> 同上，核心为 CoreService 的派生类（如 Boot 的 BootService）/ the same with a core derived from CoreService (as Boot's BootService is) </summary>
    public static async Task<CoreFleet> CreateAsync<TCore>(string database, Action<FrameContext>? seed = null) where TCore : CoreService
    {
        var store = await Stores.GetOrAdd(database, name => new Lazy<Task<Store>>(() => ComposeAsync(name))).Value;
        var provider = store.Provider;
        await using (var scope = provider.CreateAsyncScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<FrameContext>();
            // A new database is empty on first use; later uses empty every mapped table instead of
            // recreating the database.
            if (store.Used)
            {
                // Entity types without a table give a null name and are dropped. Distinct covers
                // types that share one table. The quotes keep the case of the names.
                var tables = db.Model.GetEntityTypes().Select(e => e.GetTableName()).Where(t => t is not null).Distinct().Select(t => $"\"{t}\"");
                // CASCADE lets the truncate go through despite foreign keys between the tables.
                await db.Database.ExecuteSqlRawAsync($"TRUNCATE {string.Join(", ", tables)} CASCADE");
            }

            // Set before seeding, so a failed seed still leads to a truncate on the next call.
            store.Used = true;
            Seed(db);
            // Extra seeding goes into the same SaveChanges as the base fleet.
            seed?.Invoke(db);
            await db.SaveChangesAsync();
        }

        // 与容器相同地构造单例核心（每个测试一个新实例）/ construct the core singleton as the container does (a new one per test)
        var core = ActivatorUtilities.CreateInstance<TCore>(provider);
        await core.InitializeAsync();
        // Loads only after InitializeAsync has run.
        await core.LoadResourceDataAsync(CancellationToken.None);
        return new CoreFleet(provider, core);
    }

    /// <summary> 按程序的方式组合服务并建库（每个数据库名一次）/ compose the services as the program does and create the database (once per name) </summary>
    private static async Task<Store> ComposeAsync(string database)
    {
        await using (var connection = new NpgsqlConnection(TestDatabase.ConnectionString("postgres")))
        {
            await connection.OpenAsync();
            await using var drop = new NpgsqlCommand($"DROP DATABASE IF EXISTS {database} WITH (FORCE)", connection);
            await drop.ExecuteNonQueryAsync();
        }

        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["ConnectionStrings:WELBEZO"] = TestDatabase.ConnectionString(database) })
            .Build();
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddData(configuration, "test");
        Extensions.ServiceExtension.AddService(services);
        // The provider lives for the whole process and is shared by every test using the name;
        // DisposeAsync disposes only the core.
        var provider = services.BuildServiceProvider();
        provider.UseData();
        return new Store(provider);
    }

    private sealed class Store(ServiceProvider provider)
    {
        public ServiceProvider Provider { get; } = provider;

        public bool Used { get; set; }
    }

    private static void Seed(FrameContext db)
    {
        db.Set<MapEntity>().Add(new MapEntity { Id = "M1", Code = "M1" });
        for (var i = 1; i <= 5; i++)
        {
            db.Set<NodeEntity>().Add(new NodeEntity { Id = $"N{i}", Code = $"N{i}", NodeId = $"N{i}", Kind = "Node", Type = NodeConst.Type.NodeRect });
            db.Set<NodePositionEntity>().Add(new NodePositionEntity { Id = $"NP{i}", NodeId = $"N{i}", MapId = "M1", X = (i - 1) * 1000, Y = 0 });
        }

        for (var i = 1; i < 5; i++)
        {
            db.Set<EdgeEntity>().Add(Edge(i, i + 1));
            db.Set<EdgeEntity>().Add(Edge(i + 1, i));
        }

        db.Set<CarTypeEntity>().Add(new CarTypeEntity { Id = "CT1", Code = "CT1", Name = "AGV" });
        db.Set<CarTypeEntity>().Add(new CarTypeEntity { Id = "CT2", Code = "CT2", Name = "Forklift" });
        db.Set<CarEntity>().Add(Car("C1", "CT1", "N1"));
        db.Set<CarEntity>().Add(Car("C2", "CT2", "N4"));
        db.Set<TaskTemplateEntity>().Add(new TaskTemplateEntity { Id = "T1", Code = "Move", Name = "搬运", CarTypeId = "CT1", Type = "Normal" });
        db.Set<TaskTemplateProcessEntity>().Add(new TaskTemplateProcessEntity { Id = "TP1", TaskTemplateId = "T1", Code = "P1", NodeId = "N3", Type = "Default", SortNumber = 1 });
        db.Set<TaskTemplateProcessEntity>().Add(new TaskTemplateProcessEntity { Id = "TP2", TaskTemplateId = "T1", Code = "P2", NodeId = "N2", Type = "Default", SortNumber = 2 });
    }

    private static EdgeEntity Edge(int from, int to) => new()
    {
        Id = $"E{from}{to}", Code = $"E{from}{to}", EdgeId = $"E{from}{to}", Kind = "Edge", Type = EdgeConst.Type.EdgeBeeline,
        StartNodeId = $"N{from}", EndNodeId = $"N{to}", Length = 1000, MaxSpeed = 1
    };

    private static CarEntity Car(string code, string carType, string node) => new()
    {
        Id = code, Code = code, Name = code, CarTypeId = carType, IpAddress = "127.0.0.1", Port = 1883, Manufacturer = "test", SerialNumber = $"SN-{code}",
        CurrNodeId = node, X = (node[1] - '1') * 1000, IsOnline = true, IsNormal = true, Battery = 90,
        ControlType = CarConst.ControlType.Automatic, CurrState = CarConst.State.Running
    };

    /// <summary> 按编码取车 / the car of that code </summary>
    public Car Car(string code) => Core.FindCarByKey(code)!;

    /// <summary>
    /// 模拟车辆上报已停在某节点（应答链路写入的位置字段）/ simulate the vehicle reporting that it stands on a node
    /// (the position fields the response side writes), then publish the car's runtime change.
    /// </summary>
    public void Arrive(Car car, string nodeCode)
    {
        // The previous node is saved before the current one is overwritten. All fields change
        // under the write lock, so readers never see half a move.
        Core.WriteLock(() =>
        {
            var node = Core.NodeDict[nodeCode];
            car.PrevNode = car.CurrNode;
            car.PrevNodeId = car.CurrNodeId;
            car.CurrNode = node;
            car.CurrNodeId = node.Id;
            car.CurrEdge = null;
            car.CurrEdgeId = null;
            car.X = node.NodePosition!.X;
            car.Y = node.NodePosition.Y;
        });
        // The change is announced after the lock is released.
        Core.MarkCarRuntimeStateChanged(car.Id, true);
    }

    /// <summary>
    /// 单车一轮任务流（与 Boot 的 CarFlowService 相同的有界收敛）/ one round of a car's task flow, the same bounded
    /// convergence as Boot's per-car flow stage: load the execution state, then advance until nothing changes.
    /// </summary>
    public void Advance(Car car)
    {
        // Six passes at most, so a flow whose state keeps changing cannot loop forever. The loop
        // stops at the first pass that leaves the execution state unchanged.
        Core.LoadExecutionState(car, true);
        for (var pass = 0; pass < 6; pass++)
        {
            var state = Core.GetCarExecutionState(car);
            Core.AdvanceTaskFlow(car);
            if (Core.GetCarExecutionState(car) == state) break;
            Core.LoadExecutionState(car, true);
        }
    }

    public ValueTask DisposeAsync() => Core.DisposeAsync();
}
