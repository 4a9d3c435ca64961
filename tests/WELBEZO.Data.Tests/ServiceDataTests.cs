/*
 * Exercises the car and car type services and the standby, charge and avoid place services on the
 * shared database. AddCar, which other classes also use, adds a car type coded with a trailing "T"
 * and a car under it, and asserts that each Add writes one row. The tests cover locking and
 * unlocking with duplicate and blank ids, disabling, and management updates that ignore runtime
 * fields. They also cover a validation failure that writes nothing, and place links that are added
 * once per car and then removed.
 */
using Common.Service.Pager;
using Common.Service.Pager.Models;
using FluentValidation;
using WELBEZO.Data.Dtos.Data;
using WELBEZO.Data.Services.Data.Interfaces;

namespace WELBEZO.Data.Tests;

/// <summary>车辆、车型与待机/充电/避让位服务 / car, car type, standby, charge and avoid services</summary>
[Collection("services")]
public class ServiceDataTests(ServiceDatabase db)
{
    /// <summary>新增一个车型和一辆车 / adds a car type and a car</summary>
    internal static CarDto AddCar(ServiceDatabase db, string code)
    {
        var type = new CarTypeDto { Code = code + "T", Name = "type" };
        Assert.Equal(1, db.Use<ICarTypeService, int>(s => s.Add(type)));
        // The type's Id is known before Add is called, so the car can reference it at once.
        var car = new CarDto { CarTypeId = type.Id!, Code = code, Name = code, IpAddress = "127.0.0.1", Port = 5000, MinBattery = 20, MaxBattery = 80 };
        Assert.Equal(1, db.Use<ICarService, int>(s => s.Add(car)));
        return car;
    }

    [Fact]
    public async Task Cars_are_locked_disabled_and_updated_through_the_management_fields_only()
    {
        var car = AddCar(db, "D1");
        Assert.Equal("D1T", db.Use<ICarTypeService, string>(s => s.FirstOrDefault(car.CarTypeId).Code));

        // Three ids are passed but the count is 1: the repeated id and the blank one lock no extra
        // rows.
        Assert.Equal(1, db.Use<ICarService, int>(s => s.Lock([car.Id!, " ", car.Id!])));
        Assert.True(db.Use<ICarService, bool>(s => s.FirstOrDefault(car.Id!).IsLock));
        Assert.Equal(1, await db.UseAsync<ICarService, int>(s => s.UnLockAsync([car.Id!])));
        Assert.False(db.Use<ICarService, bool>(s => s.FirstOrDefault(car.Id!).IsLock));

        Assert.Equal(1, db.Use<ICarService, int>(s => s.Disable(car.Id!)));
        // An unfiltered page from SelectGetPageAsync leaves the disabled car out.
        var enabled = await db.UseAsync<ICarService, IPage<CarDto>>(s => s.SelectGetPageAsync(new Page { Number = 1, Size = 100 }));
        Assert.DoesNotContain(enabled.Data, e => e.Id == car.Id);

        // 管理更新不写运行字段 / a management update leaves the runtime columns alone
        car.Name = "renamed";
        car.Battery = 55;
        Assert.Equal(1, db.Use<ICarService, int>(s => s.Update(car)));
        var stored = db.Use<ICarService, CarDto>(s => s.FirstOrDefault(car.Id!));
        // Battery was set to 55 but reads back as 0, the value it had since AddCar never set one,
        // so Update writes the management fields only.
        Assert.Equal(("renamed", 0d), (stored.Name, stored.Battery));
    }

    [Fact]
    public void A_car_with_an_empty_code_is_refused_on_add()
    {
        var type = new CarTypeDto { Code = "D2T", Name = "type" };
        Assert.Equal(1, db.Use<ICarTypeService, int>(s => s.Add(type)));
        var car = new CarDto { Id = "CARX", CarTypeId = type.Id!, Code = "", IpAddress = "127.0.0.1" };

        // The empty Code fails validation and Add throws FluentValidation's ValidationException
        // before any insert.
        Assert.Throws<ValidationException>(() => db.Use<ICarService, int>(s => s.Add(car)));
        Assert.Null(db.Use<ICarService, CarDto?>(s => s.FirstOrDefault(car.Id!)));
    }

    [Fact]
    public async Task Standby_charge_and_avoid_places_link_cars_once_and_unlink_them()
    {
        var node = ServiceBaseTests.SaveMap(db, "D3").From;
        var car = AddCar(db, "D3");
        var standby = new StandbyDto { NodeId = node.Id!, Code = "D3S", Name = "standby", State = "Idle" };
        var charge = new ChargeDto { NodeId = node.Id!, Code = "D3C", Name = "charge", State = "Idle" };
        var avoid = new AvoidDto { NodeId = node.Id!, Code = "D3A", Name = "avoid", State = "Idle" };
        Assert.Equal(3, db.Use<IStandbyService, int>(s => s.Add(standby)) + db.Use<IChargeService, int>(s => s.Add(charge)) + db.Use<IAvoidService, int>(s => s.Add(avoid)));

        // The same car twice links once, returning 1. Adding it again returns 0, so an existing
        // link is not duplicated.
        Assert.Equal(1, await db.UseAsync<IStandbyService, int>(s => s.CarAddAsync(standby.Id!, [car.Id!, car.Id!])));
        Assert.Equal(0, await db.UseAsync<IStandbyService, int>(s => s.CarAddAsync(standby.Id!, [car.Id!])));
        Assert.Equal(1, await db.UseAsync<IChargeService, int>(s => s.CarAddAsync(charge.Id!, [car.Id!])));
        Assert.Equal(1, await db.UseAsync<ICarService, int>(s => s.AvoidAddAsync(car.Id!, [avoid.Id!])));

        var page = new Page { Number = 1, Size = 10 };
        Assert.Equal([car.Id], (await db.UseAsync<IStandbyService, IPage<CarDto>>(s => s.CarGetPageAsync(standby.Id!, page))).Data.Select(e => e.Id));
        Assert.Equal([charge.Id], (await db.UseAsync<ICarService, IPage<ChargeDto>>(s => s.ChargeGetPageAsync(car.Id!, page))).Data.Select(e => e.Id));
        Assert.Equal([car.Id], db.Use<IAvoidService, List<CarDto>>(s => s.GetCars(avoid)).Select(e => e.Id));

        // Each delete removes its one link, counted as 1, after which the standby has no cars.
        Assert.Equal(1, await db.UseAsync<IStandbyService, int>(s => s.CarDeleteAsync(standby.Id!, [car.Id!])));
        Assert.Equal(1, await db.UseAsync<ICarService, int>(s => s.ChargeDeleteAsync(car.Id!, [charge.Id!])));
        Assert.Equal(1, await db.UseAsync<IAvoidService, int>(s => s.CarDeleteAsync(avoid.Id!, [car.Id!])));
        Assert.Empty(db.Use<IStandbyService, List<CarDto>>(s => s.GetCars(standby)));
    }
}
