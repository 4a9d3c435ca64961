using AgvSimulation;
using Common.Frame.Contexts;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using WELBEZO.Data.Consts.Data;
using WELBEZO.Data.Dtos.Setting;
using WELBEZO.Data.Entities.Data;
using WELBEZO.Data.Entities.Flow;
using WELBEZO.Data.Services.Setting.Interfaces;

namespace WELBEZO.Boot.Tests;

/// <summary>
/// 待命夹具：端到端车队延到 N4，待命点 S1 在 N1、充电点 K1 在 N4，都链接到车 C1（模拟车在 N3、电量 80）；
/// 空闲 3 秒即提交系统任务；模版 Standby、Charge 与去 N3 的 MOVE。
/// Standby fixture: the end-to-end fleet extended to N4, standby point S1 at N1 and charger K1 at N4, both linked to car C1 (the
/// vehicle at N3 with 80 % battery); idle for 3 s the car gets a system task; templates Standby, Charge and MOVE to N3.
/// </summary>
public class StandbyFixture : EndToEndFixture
{
    protected override string Database => "welbezo_standby";
    /// <summary>
    /// Written onto both car C1 and the simulated vehicle, so the two keep matching when
    /// RepeatFixture overrides it.
    /// </summary>
    protected virtual string Manufacturer => "STANDBY";
    /// <summary>
    /// Adds N4 at x 3000, which is where the charger K1 stands.
    /// </summary>
    protected override int NodeCount => 4;

    protected override List<VehicleOptions> Vehicles => [new() { Manufacturer = Manufacturer, SerialNumber = "SIM-1", NodeId = "N3", X = 2000, MapId = "M1", Battery = 80 }];

    protected override async Task SeedAsync(int port)
    {
        await base.SeedAsync(port);
        await using var scope = Provider.CreateAsyncScope();
        // With CarIdleSecond = 3, a car idle for 3 s is given a system task.
        await scope.ServiceProvider.GetRequiredService<IConfigDataService>().SaveAsync(new ConfigDataDto { CarIdleSecond = "3" });
        var db = scope.ServiceProvider.GetRequiredService<FrameContext>();
        (await db.Set<CarEntity>().FindAsync("C1"))!.Manufacturer = Manufacturer;
        db.Set<StandbyEntity>().Add(new StandbyEntity { Id = "S1", Code = "S1", NodeId = "N1", State = StandbyConst.State.Normal });
        db.Set<CarStandbyEntity>().Add(new CarStandbyEntity { Id = "CS1", CarId = "C1", StandbyId = "S1" });
        db.Set<ChargeEntity>().Add(new ChargeEntity { Id = "K1", Code = "K1", NodeId = "N4", State = ChargeConst.State.Normal });
        db.Set<CarChargeEntity>().Add(new CarChargeEntity { Id = "CK1", CarId = "C1", ChargeId = "K1" });
        // Each template's code equals its type, "Standby" or "Charge".
        foreach (var (id, type, node) in new[] { ("TS", "Standby", "N1"), ("TC", "Charge", "N4") })
        {
            db.Set<TaskTemplateEntity>().Add(new TaskTemplateEntity { Id = id, Code = type, Name = type, CarTypeId = "CT1", Type = type });
            db.Set<TaskTemplateProcessEntity>().Add(new TaskTemplateProcessEntity { Id = $"{id}P", TaskTemplateId = id, Code = "P1", NodeId = node, Type = "Default" });
        }
        await db.SaveChangesAsync();
    }
}

/// <summary> 空闲车辆由流程循环派去待命点，电量低时派去充电 / an idle car is sent to standby by the Flow loop, and to charge when low </summary>
[Collection("EndToEnd")]
public class IdleCarTests(StandbyFixture fixture) : IClassFixture<StandbyFixture>
{
    [Fact]
    public async Task An_idle_car_goes_to_standby_and_to_the_charger_when_its_battery_is_low()
    {
        var boot = fixture.Boot;
        // The system task's code joins the car code and the point code: C1 to S1 gives "C1=>S1".
        Assert.True(await EndToEndFixture.EventuallyAsync(() => fixture.DbAsync(db =>
            db.Set<TaskInstanceEntity>().AnyAsync(item => item.Code == "C1=>S1" && item.Type == "Standby" && item.State == "Completed"))));
        Assert.True(boot.GetCarReadView("C1") is { NodeId: "N1" });

        // 电量 80 低于新的最低电量 90 / the battery of 80 is now below the minimum
        await using (var scope = fixture.Provider.CreateAsyncScope())
            await scope.ServiceProvider.GetRequiredService<IConfigDataService>().SaveAsync(new ConfigDataDto { CarIdleSecond = "3", CarMinBattery = "90", CarMaxBattery = "95" });
        // The changed limits take effect only after the configuration is reloaded.
        await boot.ReloadConfigAsync();

        Assert.True(await EndToEndFixture.EventuallyAsync(() => fixture.DbAsync(db =>
            db.Set<TaskInstanceEntity>().AnyAsync(item => item.Code == "C1=>K1" && item.Type == "Charge" && item.State == "Completed"))));
        Assert.True(boot.GetCarReadView("C1") is { NodeId: "N4" });
    }
}

/// <summary> 重复夹具：同一车队，自己的数据库与厂商 / repeat fixture: the same fleet, a database and manufacturer of its own </summary>
public sealed class RepeatFixture : StandbyFixture
{
    protected override string Database => "welbezo_repeat";
    protected override string Manufacturer => "REPEAT";
}

/// <summary>
/// 同一车辆两次去同一待命点：两条系统任务都入库，之后的任务也照常入库 /
/// a car sent twice to one standby point: both system tasks are stored, and so is a task added after them
/// </summary>
[Collection("EndToEnd")]
public class RepeatedSystemTaskTests(RepeatFixture fixture) : IClassFixture<RepeatFixture>
{
    [Fact]
    public async Task A_car_making_the_same_system_task_twice_stores_both_and_later_tasks()
    {
        // Asserts an exact count of completed tasks with the code, not just at least one.
        Task<bool> CompletedAsync(string code, int count) => EndToEndFixture.EventuallyAsync(() => fixture.DbAsync(async db =>
            await db.Set<TaskInstanceEntity>().CountAsync(item => item.Code == code && item.State == "Completed") == count));

        Assert.True(await CompletedAsync("C1=>S1", 1));
        // MOVE takes the car from N1 to N3. Once idle for 3 s there, it is sent back to S1, which
        // gives a second "C1=>S1" with the same code.
        Assert.Equal(1, await fixture.Boot.TaskInstanceAddAsync("MOVE", "GO-1"));
        Assert.True(await CompletedAsync("GO-1", 1));

        Assert.True(await CompletedAsync("C1=>S1", 2));
        Assert.Equal(1, await fixture.Boot.TaskInstanceAddAsync("MOVE", "GO-2"));
        Assert.True(await CompletedAsync("GO-2", 1));
    }
}
