/*
 * Integration tests that drive one boot service, shared through the BootFleet class fixture,
 * against PostgreSQL. Each test calls StartAsync itself. It then asserts on the runtime's cars,
 * car services and health snapshot, and reads the database through the fixture's DbAsync to see
 * what the background loops stored. InitializeAsync awaits ResetAsync before every test, and
 * DisposeAsync awaits StopAsync after it. Effects of the background loops are checked by polling
 * with EventuallyAsync rather than by fixed waits, because the loops run on their own timers.
 */
using Microsoft.EntityFrameworkCore;
using WELBEZO.Data.Dtos.Data;
using WELBEZO.Data.Entities.Data;
using WELBEZO.Data.Entities.Instant;
using WELBEZO.Data.Entities.Record;

namespace WELBEZO.Boot.Tests;

/// <summary>
/// 启动服务在 PostgreSQL 上的启停、车辆命令、即时动作规则与持久化、重载、归档（任务派发见 EndToEndTests） /
/// The boot service on PostgreSQL: start/stop, car commands, instant-action rules and persistence, reload, archive (dispatch: EndToEndTests).
/// </summary>
public class BootServiceTests(BootFleet fleet) : IClassFixture<BootFleet>, IAsyncLifetime
{
    private readonly BootFleet _fleet = fleet;

    /// <summary>
    /// xUnit awaits this before every test; the later assertions that expect exactly C1 and C2 rely
    /// on the state ResetAsync leaves.
    /// </summary>
    public Task InitializeAsync() => _fleet.ResetAsync();

    /// <summary>
    /// Runs after every test, including failed ones, so loops started by one test are stopped
    /// before the next test begins.
    /// </summary>
    public Task DisposeAsync() => _fleet.Boot.StopAsync();

    [Fact]
    public async Task StartAsync_loads_the_fleet_and_StopAsync_stops_every_loop()
    {
        var boot = _fleet.Boot;
        var flowPasses = 0;
        // The handler runs from the flow loop rather than the test, so the counter is incremented
        // with Interlocked and read with Volatile.Read.
        boot.FlowServiceElapsed += _ => Interlocked.Increment(ref flowPasses);

        await boot.StartAsync();

        Assert.True(boot.IsInitialized && boot.IsStarted);
        // Order() makes the comparison independent of the order in which the services are held.
        Assert.Equal(["C1", "C2"], boot.CarServices.Select(service => service.Car.Code).Order());
        Assert.Equal("C2", boot.FindCarServiceBySerialNumber("SN-C2")?.Car.Code);
        // More than one pass shows the flow loop repeats rather than running once at start.
        Assert.True(await BootFleet.EventuallyAsync(() => Volatile.Read(ref flowPasses) > 1));

        await boot.StopAsync();
        // The count is taken right after StopAsync; if it is unchanged after the 300 ms wait, no
        // flow pass ran once stopping finished.
        var passes = Volatile.Read(ref flowPasses);
        await Task.Delay(300);

        Assert.False(boot.IsStarted);
        Assert.Empty(boot.CarServices);
        Assert.Equal(passes, Volatile.Read(ref flowPasses));
        Assert.False(boot.GetRuntimeHealthSnapshot().SchedulerStarted);
    }

    [Fact]
    public async Task Car_commands_change_the_runtime_and_start_or_stop_the_car_service()
    {
        var boot = _fleet.Boot;
        await boot.StartAsync();

        // Adding a car to a started boot returns 1 and also starts a service for it, which the
        // next line checks.
        Assert.Equal(1, await boot.CarAddAsync(new CarDto { Id = "C3", Code = "C3", CarTypeId = "CT1", IpAddress = "127.0.0.1", SerialNumber = "SN-C3", CurrNodeId = "N2" }));
        Assert.NotNull(boot.FindCarService("C3"));

        // Disabling removes the car's service but keeps the car in the runtime with IsEnable
        // false, so FindCarByKey still finds it.
        Assert.Equal(1, await boot.CarEnableAsync("C1", false));
        Assert.Null(boot.FindCarService("C1"));
        Assert.False(boot.FindCarByKey("C1")!.IsEnable);

        // Locking, unlike disabling, leaves the car's service running.
        Assert.Equal(1, await boot.CarLockAsync("C2", true));
        Assert.True(boot.FindCarByKey("C2")!.IsLock);
        Assert.NotNull(boot.FindCarService("C2"));

        // Re-enabling starts C1's service again, so all three cars have services at the end.
        Assert.Equal(1, await boot.CarEnableAsync("C1", true));
        Assert.NotNull(boot.FindCarService("C1"));
        Assert.Equal(["C1", "C2", "C3"], boot.CarServices.Select(service => service.Car.Code).Order());
    }

    [Fact]
    public async Task A_car_whose_link_was_stopped_reads_offline()
    {
        var boot = _fleet.Boot;
        await boot.StartAsync();
        Assert.True(boot.GetCarReadView("C2")!.Online);

        // Only the link is stopped, yet Online reads false on the very next line, without waiting
        // for any offline timeout.
        Assert.Equal(1, await boot.CarServiceStopAsync("C2"));

        Assert.False(boot.GetCarReadView("C2")!.Online);
    }

    [Fact]
    public async Task A_command_for_an_unknown_car_returns_0_and_changes_nothing()
    {
        var boot = _fleet.Boot;
        await boot.StartAsync();

        // C9 is not a known car; each of the three commands returns 0 instead of throwing.
        Assert.Equal(0, await boot.CarLockAsync("C9", true));
        Assert.Equal(0, await boot.CarEnableAsync("C9", false));
        Assert.Equal(0, await boot.CarDeleteAsync("C9"));

        // CarAllList still holds two cars, so none of the commands added or removed one.
        Assert.Equal(2, boot.CarAllList.Count);
        Assert.Equal(["C1", "C2"], boot.CarServices.Select(service => service.Car.Code).Order());
    }

    [Fact]
    public async Task An_instant_action_added_for_a_car_runs_through_its_state_rules()
    {
        var boot = _fleet.Boot;
        await boot.StartAsync();

        Assert.Equal(1, await boot.CarInstantActionAddAsync("C1", "startPause"));
        // 车辆的响应作业选中该动作 / the car's response job selects the action
        Assert.True(await BootFleet.EventuallyAsync(() => boot.FindCarByKey("C1")?.CurrCarInstantAction is { ActionType: "startPause" }));
        var action = boot.FindCarByKey("C1")!.CurrCarInstantAction!;

        // 状态规则：Released 不能直接 Completing；Running → Completing 后由响应作业完成 /
        // state rules: Released cannot go to Completing; after Running → Completing the response job completes it
        Assert.Equal(0, await boot.SetCarInstantActionStateAsync(action.Id, "Completing"));
        Assert.Equal(1, await boot.SetCarInstantActionStateAsync(action.Id, "Running"));
        Assert.Equal(1, await boot.SetCarInstantActionStateAsync(action.Id, "Completing"));

        // 完成的动作由更新循环写入数据库后移出运行时 / the update loop stores the completed action, then it leaves the runtime
        Assert.True(await BootFleet.EventuallyAsync(() => _fleet.DbAsync(db =>
            db.Set<CarInstantActionEntity>().AsNoTracking().AnyAsync(e => e.Id == action.Id && e.State == "Completed"))));
        // Checked without polling, so this relies on the action having left the runtime by the
        // time its Completed row is visible.
        Assert.Null(boot.FindCarByKey("C1")!.CurrCarInstantAction);
    }

    [Fact]
    public async Task ReloadDataAsync_picks_up_a_car_changed_in_the_database()
    {
        var boot = _fleet.Boot;
        await boot.StartAsync();
        // ExecuteUpdateAsync writes straight to the table, bypassing the boot service, so the
        // runtime only sees the rename and the disable after a reload.
        await _fleet.DbAsync(db => db.Set<CarEntity>().Where(car => car.Id == "C2")
            .ExecuteUpdateAsync(setters => setters.SetProperty(car => car.Name, "renamed").SetProperty(car => car.IsEnable, false)));

        // The reason string passed here is the one the health snapshot reports below.
        await boot.ReloadDataAsync("test");

        Assert.Equal("renamed", boot.FindCarByKey("C2")!.Name);
        // The reloaded car is disabled, so the reload leaves it without a service.
        Assert.Null(boot.FindCarService("C2"));
        // Assert.Same checks that C1's service holds the very car object the runtime returns, so
        // service and runtime share one instance after the reload.
        Assert.Same(boot.FindCarByKey("C1"), boot.FindCarService("C1")!.Car);
        var health = boot.GetRuntimeHealthSnapshot();
        Assert.True(health.LastReloadSucceeded);
        Assert.Equal("test", health.LastReloadReason);
    }

    [Fact]
    public async Task The_archive_loop_deletes_records_older_than_their_day_limit()
    {
        // Rows are seeded before StartAsync, so the old ones already exist when the archive loop
        // starts.
        await _fleet.DbAsync(async db =>
        {
            db.Set<DiaryEntity>().AddRange(
                new DiaryEntity { Id = "D-old", Level = "Info", Type = "Car", Message = "old" },
                new DiaryEntity { Id = "D-new", Level = "Info", Type = "Car", Message = "new" });
            db.Set<MessageEntity>().AddRange(new MessageEntity { Id = "M-old", Text = "old" }, new MessageEntity { Id = "M-new", Text = "new" });
            await db.SaveChangesAsync();
            // For the test to pass, each record type's day limit must be under 20 days, so that
            // D-old and M-old qualify while the freshly created rows stay.
            var old = DateTime.Now.AddDays(-20);
            // CreateAt is backdated with a direct update after the rows are saved.
            await db.Set<DiaryEntity>().Where(e => e.Id == "D-old").ExecuteUpdateAsync(s => s.SetProperty(e => e.CreateAt, old));
            return await db.Set<MessageEntity>().Where(e => e.Id == "M-old").ExecuteUpdateAsync(s => s.SetProperty(e => e.CreateAt, old));
        });

        await _fleet.Boot.StartAsync();

        // Polls until both old rows are gone; only then are the remaining rows listed.
        Assert.True(await BootFleet.EventuallyAsync(() => _fleet.DbAsync(async db =>
            !await db.Set<DiaryEntity>().AnyAsync(e => e.Id == "D-old") && !await db.Set<MessageEntity>().AnyAsync(e => e.Id == "M-old"))));
        // Diary ids come before message ids in the concatenation, and the list must equal exactly
        // D-new then M-new, so no other diary or message rows may remain.
        Assert.Equal(["D-new", "M-new"], await _fleet.DbAsync(async db =>
            (await db.Set<DiaryEntity>().Select(e => e.Id).ToListAsync()).Concat(await db.Set<MessageEntity>().Select(e => e.Id).ToListAsync()).ToList()));
    }
}
