/*
 * Tests the instant action service against the shared "services" database fixture. The test first
 * moves a DTO through add, release and cancel, then tries a second release. Next it stores runtime
 * snapshots built by Instant, where a newer UpdateAt replaces the parameter set and an older one
 * is refused. Last, it deletes by age an action created forty days earlier, using a thirty-day
 * limit.
 */
using WELBEZO.Data.Dtos.Instant;
using WELBEZO.Data.Models.Instant;
using WELBEZO.Data.Services.Instant.Interfaces;

namespace WELBEZO.Data.Tests;

/// <summary>立即动作服务 / instant action service</summary>
[Collection("services")]
public class ServiceInstantTests(ServiceDatabase db)
{
    /// <summary>运行态立即动作 / a runtime instant action</summary>
    internal static CarInstantAction Instant(string carId, DateTime at, params string[] keys)
    {
        var action = new CarInstantAction { CarId = carId, ActionType = "beep", BlockingType = "NONE", State = "Running", CreateAt = at, UpdateAt = at };
        // Each parameter copies the action's Id as it reads at this point, so a later reassignment
        // of Id on the returned action leaves the parameters' ActionId unchanged.
        action.CarInstantParameters = [.. keys.Select(key => new CarInstantParameter { ActionId = action.Id!, Key = key, Value = "1" })];
        return action;
    }

    [Fact]
    public async Task Instant_actions_are_added_released_cancelled_stored_with_parameters_and_deleted_by_age()
    {
        var car = ServiceDataTests.AddCar(db, "I1");
        var dto = new CarInstantActionDto { CarId = car.Id!, ActionType = "beep", BlockingType = "NONE", State = "Created", CarInstantParameters = [] };
        Assert.Equal(1, await db.UseAsync<ICarInstantActionService, int>(s => s.AddAsync(dto)));
        Assert.Equal(1, await db.UseAsync<ICarInstantActionService, int>(s => s.ReleaseAsync([dto])));
        Assert.Equal(1, await db.UseAsync<ICarInstantActionService, int>(s => s.CancelAsync([dto])));
        // Once the action is cancelled, releasing it again is expected to change no rows.
        Assert.Equal(0, await db.UseAsync<ICarInstantActionService, int>(s => s.ReleaseAsync([dto])));
        // The expected state after cancelling is "Canceling", not a final cancelled state.
        Assert.Equal("Canceling", db.Use<ICarInstantActionService, string>(s => s.FirstOrDefault(dto.Id!).State));

        // 运行态写入替换参数集合，旧快照不覆盖新记录 / runtime writes replace the parameters; an older snapshot doesn't overwrite
        var now = DateTime.Now;
        var action = Instant(car.Id!, now, "a", "b");
        Assert.Equal(1, await db.UseAsync<ICarInstantActionService, int>(s => s.StoreRuntimeAsync([action])));
        var newer = Instant(car.Id!, now.AddSeconds(1), "c");
        newer.Id = action.Id;
        Assert.Equal(1, await db.UseAsync<ICarInstantActionService, int>(s => s.StoreRuntimeAsync([newer])));
        // The stale copy carries the original time, one second older than the stored newer
        // snapshot, so the write is expected to be refused with 0.
        var stale = Instant(car.Id!, now, "d");
        stale.Id = action.Id;
        Assert.Equal(0, await db.UseAsync<ICarInstantActionService, int>(s => s.StoreRuntimeAsync([stale])));
        var stored = await db.UseAsync<ICarInstantActionService, List<CarInstantAction>>(s => s.GetModelsAsync(e => e.Id == action.Id));
        // Only "c" is expected: the newer write replaced "a" and "b", and the refused stale write
        // never added "d".
        Assert.Equal(["c"], stored.Single().CarInstantParameters.Select(e => e.Key));

        var old = Instant(car.Id!, now.AddDays(-40), "x");
        Assert.Equal(1, await db.UseAsync<ICarInstantActionService, int>(s => s.StoreRuntimeAsync([old])));
        // The cutoff is thirty days, so only the forty-day-old action goes; the action stamped now
        // stays.
        Assert.Equal(1, await db.UseAsync<ICarInstantActionService, int>(s => s.DeleteDayAsync("beep", 30)));
        Assert.Empty(await db.UseAsync<ICarInstantActionService, List<CarInstantAction>>(s => s.GetModelsAsync(e => e.Id == old.Id)));
    }
}
