/*
 * Tests age-based cleanup for diaries, alarms and messages, each with a thirty-day limit. For each
 * service, one record is dated forty days back and one is recent. After the delete call, only the
 * recent record is expected to remain. Alarms differ: they are judged by end time, so an alarm
 * with no EndTime survives.
 */
using WELBEZO.Data.Models.Record;
using WELBEZO.Data.Services.Record.Interfaces;

namespace WELBEZO.Data.Tests;

/// <summary>告警、日志、消息服务 / alarm, diary and message services</summary>
[Collection("services")]
public class ServiceRecordTests(ServiceDatabase db)
{
    [Fact]
    public async Task Records_are_added_and_deleted_by_age()
    {
        var old = DateTime.Now.AddDays(-40);
        // The second diary leaves CreateAt unset, and the test expects that default to count as
        // recent.
        Assert.Equal(2, await db.UseAsync<IDiaryService, int>(s => s.AddModelsAsync([
            new Diary { Level = "Info", Type = "R1", Message = "old", CreateAt = old },
            new Diary { Level = "Info", Type = "R1", Message = "new" }])));
        // Only the diary dated forty days back lies past the thirty-day cutoff, hence a count of
        // 1.
        Assert.Equal(1, await db.UseAsync<IDiaryService, int>(s => s.DeleteDayAsync("R1", 30)));
        Assert.Equal(["new"], db.Use<IDiaryService, List<string?>>(s => [.. s.ToList(e => e.Type == "R1").Select(e => e.Message)]));

        // 告警按结束时间清理，未结束的仍是车辆的活动告警 / alarms go by end time; open ones stay the car's active alarms
        Assert.Equal(2, await db.UseAsync<IAlarmService, int>(s => s.AddModelsAsync([
            new Alarm { Level = "Error", Type = "CarAlarm", Code = "R1CAR", Message = "open", StartTime = old },
            new Alarm { Level = "Error", Type = "CarAlarm", Code = "R1CAR", Message = "closed", StartTime = old, EndTime = old }])));
        // Only the alarm without an EndTime is expected among the active car alarms for code
        // R1CAR.
        Assert.Equal(["open"], (await db.UseAsync<IAlarmService, List<Alarm>>(s => s.LoadActiveCarAlarmsAsync(["R1CAR"], 10))).Select(e => e.Message));
        // The closed alarm's EndTime is forty days old and it is removed; the open one stays
        // despite its equally old StartTime.
        Assert.Equal(1, await db.UseAsync<IAlarmService, int>(s => s.DeleteDayAsync("CarAlarm", 30)));
        Assert.Equal(1, db.Use<IAlarmService, int>(s => s.ToList(e => e.Code == "R1CAR").Count));

        Assert.Equal(1, db.Use<IMessageService, int>(s => s.AddItem("hello", "R1")));
        // An explicit CreateAt dated forty days back makes this the only message the cleanup
        // should remove.
        Assert.Equal(1, db.Use<IMessageService, int>(s => s.AddModel(new Message { Type = "R1", Text = "old", Data = "", CreateAt = old })));
        Assert.Equal(1, await db.UseAsync<IMessageService, int>(s => s.DeleteDayAsync("R1", 30)));
        Assert.Equal(["hello"], db.Use<IMessageService, List<string?>>(s => [.. s.ToList(e => e.Type == "R1").Select(e => e.Text)]));
    }
}
