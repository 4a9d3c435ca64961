/*
 * Stores, reads and purges alarm records through the shared repository's database context. Writes
 * copy each Alarm model into an entity, stamp one shared update time and bulk insert-or-update the
 * batch; the synchronous wrappers block on that async path. Reads return open car alarms for a set
 * of codes, newest first. Deletions remove rows of an optional type whose end time is before a
 * cutoff taken from the clock.
 */
using Common.EntityFramework.Services.Interfaces;
using Common.Frame.Contexts;
using Common.Mapping;
using Common.NETCore.Timing;
using Common.Service.Services.Interfaces;
using EFCore.BulkExtensions;
using WELBEZO.Data.Dtos.Record;
using WELBEZO.Data.Entities.Record;
using WELBEZO.Data.Models.Record;
using WELBEZO.Data.Services.Record.Interfaces;
using FluentValidation;
using Microsoft.EntityFrameworkCore;

namespace WELBEZO.Data.Services.Record;

public class AlarmService(IRepository<FrameContext, AlarmEntity> repository, IValidator<AlarmDto> validator) : Common.Service.Service.AuditService<FrameContext, AlarmEntity, AlarmDto>(repository, validator), IAlarmService
{
    public int AddModels(List<Alarm> models)
    {
        // Blocks the calling thread until the async write finishes.
        return this.AddModelsAsync(models).GetAwaiter().GetResult();
    }

    /// <summary>
    ///     写入告警
    /// </summary>
    public async Task<int> AddModelsAsync(List<Alarm> models, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // An empty batch returns 0 without reaching the database.
        if (models.Count == 0)
        {
            return 0;
        }

        // The clock is read once, so every row in the batch gets the same UpdateAt.
        var utcNow = Clock.Now;
        var entities = models.Select(Mapper.CopyValues<Alarm, AlarmEntity>).ToList();
        foreach (var item in entities)
        {
            item.UpdateAt = utcNow;
        }

        // Rows whose key already exists are updated and the rest are inserted; the returned count
        // is the batch size, not the number of rows changed.
        await this.Repository.DbContext.BulkInsertOrUpdateAsync(entities, cancellationToken: cancellationToken).ConfigureAwait(false);
        return entities.Count;
    }

    public int AddModel(Alarm alarm) => this.AddModels([alarm]);

    public async Task<List<Alarm>> LoadActiveCarAlarmsAsync(IReadOnlyCollection<string> carCodes, int limit, CancellationToken cancellationToken = default)
    {
        var carCodeSet = carCodes;
        cancellationToken.ThrowIfCancellationRequested();

        // An empty code set or a limit of zero or less returns an empty list without querying.
        if (carCodeSet.Count == 0 || limit <= 0)
        {
            return [];
        }

        // Only open alarms match, since EndTime must be null. The final ordering by Id breaks ties
        // so that Take keeps the same rows for equal timestamps.
        var entity = await this.Repository.DbContext.Set<AlarmEntity>()
            .AsNoTracking()
            .Where(item => item.Type == "CarAlarm" && item.EndTime == null && item.Code != null && carCodeSet.Contains(item.Code))
            .OrderByDescending(item => item.CreateAt)
            .ThenByDescending(item => item.UpdateAt)
            .ThenBy(item => item.Id)
            .Take(limit)
            .ToListAsync(cancellationToken)
            .ConfigureAwait(false);

        return Mapper.Map<List<Alarm>>(entity, options => options.OverwriteNulls());
    }

    public Task<int> DeleteM3Async(string? type = null) => this.DeleteAsync(type, Clock.Now.AddMonths(-3));

    public Task<int> DeleteM1Async(string? type = null) => this.DeleteAsync(type, Clock.Now.AddMonths(-1));

    public Task<int> DeleteW1Async(string? type = null) => this.DeleteAsync(type, Clock.Now.AddDays(-7));

    public Task<int> DeleteD1Async(string? type = null) => this.DeleteAsync(type, Clock.Now.AddDays(-1));

    /// <summary>
    /// A null type deletes every row, whatever its end time.
    /// </summary>
    public Task<int> DeleteAllAsync(string? type = null) => this.Repository.ExecuteDeleteAsync(entity => type == null || entity.Type == type);

    /// <summary>
    /// With the default of 30 the cutoff is 30 days before now; a fractional value such as 0.5
    /// moves it back half a day.
    /// </summary>
    public Task<int> DeleteDayAsync(string? type = null, double day = 30, CancellationToken cancellationToken = default) => this.DeleteAsync(type, Clock.Now.AddDays(-day), cancellationToken);

    /// <summary>
    /// Rows with a null EndTime never match the comparison, so open alarms survive every dated
    /// delete.
    /// </summary>
    private Task<int> DeleteAsync(string? type, DateTime cutoff, CancellationToken cancellationToken = default) => this.Repository.ExecuteDeleteAsync(entity => (type == null || entity.Type == type) && entity.EndTime < cutoff, cancellationToken);
}
