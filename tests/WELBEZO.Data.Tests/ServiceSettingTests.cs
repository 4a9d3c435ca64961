/*
 * xUnit tests that run inside the shared "services" collection and use its ServiceDatabase
 * fixture. The first test stores a factsheet, a state and a connection for a car, changes and
 * reads them back, then saves two orders that reuse the same node and edge codes. The second test
 * reads the default config data, saves new values and reads them back, and checks that an invalid
 * battery range is rejected and leaves the stored values as they were.
 */
using Common.Frame.Contexts;
using FluentValidation;
using WELBEZO.Data.Dtos.Connection;
using WELBEZO.Data.Dtos.Factsheet;
using WELBEZO.Data.Dtos.Setting;
using WELBEZO.Data.Dtos.State;
using WELBEZO.Data.Entities.Factsheet;
using WELBEZO.Data.Entities.Order;
using WELBEZO.Data.Services.Connection.Interfaces;
using WELBEZO.Data.Services.Factsheet.Interfaces;
using WELBEZO.Data.Services.Setting.Interfaces;
using WELBEZO.Data.Services.State.Interfaces;

namespace WELBEZO.Data.Tests;

/// <summary>设备说明书、连接、状态服务与系统配置 / factsheet, connection and state services, and the system settings</summary>
[Collection("services")]
public class ServiceSettingTests(ServiceDatabase db)
{
    [Fact]
    public void Factsheet_connection_and_state_of_a_car_are_stored()
    {
        var car = ServiceDataTests.AddCar(db, "S1");
        // The expected 2 matches the factsheet plus its nested localization parameters, which are
        // read back by description further down.
        Assert.Equal(2, db.Use<IFactsheetService, int>(s => s.Add(new FactsheetDto { CarId = car.Id!, Manufacturer = "ACME", SerialNumber = "S1", LocalizationParameters = new() { FactsheetId = "", Description = "2D lidar" } })));
        Assert.Equal(1, db.Use<IStateService, int>(s => s.Add(new StateDto { CarId = car.Id!, Manufacturer = "ACME", SerialNumber = "S1", Driving = true })));
        var connection = new ConnectionDto { CarId = car.Id!, Manufacturer = "ACME", SerialNumber = "S1", ConnectionState = "ONLINE" };
        Assert.Equal(1, db.Use<IConnectionService, int>(s => s.Add(connection)));
        // The same DTO is edited and passed to Update. The read-back below looks it up by
        // connection.Id, so Add must fill that id on the object passed to it.
        connection.ConnectionState = "OFFLINE";
        Assert.Equal(1, db.Use<IConnectionService, int>(s => s.Update(connection)));

        Assert.Equal("ACME", db.Use<IFactsheetService, string>(s => s.ToList(e => e.CarId == car.Id).Single().Manufacturer));
        Assert.Equal("OFFLINE", db.Use<IConnectionService, string>(s => s.FirstOrDefault(connection.Id!).ConnectionState));
        Assert.True(db.Use<IStateService, bool>(s => s.ToList(e => e.CarId == car.Id).Single().Driving));
        // Queries the context directly and reaches the child through its Factsheet navigation,
        // proving the nested object was stored with a link to the car.
        Assert.Equal("2D lidar", db.Use<FrameContext, string?>(c => c.Set<LocalizationParametersEntity>().Single(e => e.Factsheet!.CarId == car.Id).Description));

        // 两个订单经过同一地图节点与边 / two orders pass the same map node and edge
        OrderEntity Order()
        {
            var node = new NodeEntity { Kind = "Map", Type = "Normal", Code = "N1", NodeId = "N1" };
            // The edge starts and ends at the same node, which is enough to give each order one
            // node and one edge.
            return new() { CarId = car.Id!, ZoneSetId = "", Nodes = [node], Edges = [new() { Kind = "Map", Type = "Line", Code = "E1", EdgeId = "E1", StartNodeId = node.Id!, EndNodeId = node.Id! }] };
        }
        // Each order adds three rows: the order, its node and its edge. Two orders make 6. This
        // succeeds only because the Code and NodeId indexes allow duplicates.
        Assert.Equal(6, db.Use<FrameContext, int>(c => { c.AddRange(Order(), Order()); return c.SaveChanges(); }));
    }

    [Fact]
    public async Task Config_data_is_saved_read_back_and_refused_when_invalid()
    {
        // "10" is the alarm day limit returned before any save in this test.
        Assert.Equal("10", (await db.UseAsync<IConfigDataService, ConfigDataDto>(s => s.GetAsync())).AlarmDayLimit);
        await db.UseAsync<IConfigDataService, int>(s => s.SaveAsync(new ConfigDataDto { AlarmDayLimit = "20", PreemptMode = "Action" }));
        var read = await db.UseAsync<IConfigDataService, ConfigDataDto>(s => s.GetAsync());
        Assert.Equal(("20", "Action"), (read.AlarmDayLimit, read.PreemptMode));

        // A minimum battery of 90 above a maximum of 10 must throw ValidationException. The with
        // expression copies the record that was read back and changes only those two fields.
        await Assert.ThrowsAsync<ValidationException>(() => db.UseAsync<IConfigDataService, int>(s => s.SaveAsync(read with { CarMinBattery = "90", CarMaxBattery = "10" })));
        // After the refused save, the stored minimum battery is still "30", so a failed validation
        // writes nothing.
        Assert.Equal("30", (await db.UseAsync<IConfigDataService, ConfigDataDto>(s => s.GetAsync())).CarMinBattery);
    }
}
