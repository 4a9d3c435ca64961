/*
 * Stores diary records in bulk and deletes them by age and type. Models are copied into entities,
 * all stamped with one update time, and upserted in a single bulk call. The delete methods run
 * set-based deletes through the repository, filtered by an optional type and a creation-time
 * cutoff computed from Clock.Now.
 */
using Common.EntityFramework.Services.Interfaces;
using Common.Frame.Contexts;
using Common.Mapping;
using Common.NETCore.Timing;
using Common.Service.Service;
using EFCore.BulkExtensions;
using WELBEZO.Data.Dtos.Record;
using WELBEZO.Data.Entities.Record;
using WELBEZO.Data.Models.Record;
using WELBEZO.Data.Services.Record.Interfaces;
using FluentValidation;

namespace WELBEZO.Data.Services.Record;

public class DiaryService : AuditService<FrameContext, DiaryEntity, DiaryDto>, IDiaryService
{
    public DiaryService(IRepository<FrameContext, DiaryEntity> repository, IValidator<DiaryDto> validator) : base(repository, validator)
    {
    }

    public int AddModels(List<Diary> models)
    {
        // Blocks the calling thread until the async upsert finishes, then returns its count.
        return AddModelsAsync(models).GetAwaiter().GetResult();
    }

    public async Task<int> AddModelsAsync(List<Diary> models, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // An empty list returns 0 before the clock is read or the database is touched.
        if (models.Count == 0)
        {
            return 0;
        }

        // Read once so every entity in the batch gets the same UpdateAt value.
        var dbNow = Clock.Now;
        var entities = models.Select(Mapper.CopyValues<Diary, DiaryEntity>).ToList();
        foreach (var db in entities)
        {
            db.UpdateAt = dbNow;
        }

        await Repository.DbContext.BulkInsertOrUpdateAsync(entities, cancellationToken: cancellationToken).ConfigureAwait(false);
        // This is the number of entities sent, not the number of rows the upsert changed.
        return entities.Count;
    }

    public int AddModel(Diary diary) => AddModels([diary]);

    /// <summary>
    /// Removes rows created more than three calendar months ago; the sibling methods differ only in
    /// the cutoff.
    /// </summary>
    public Task<int> DeleteM3Async(string? type = null)
        => DeleteAsync(type, Clock.Now.AddMonths(-3));

    public Task<int> DeleteM1Async(string? type = null)
        => DeleteAsync(type, Clock.Now.AddMonths(-1));

    public Task<int> DeleteW1Async(string? type = null)
        => DeleteAsync(type, Clock.Now.AddDays(-7));

    public Task<int> DeleteD1Async(string? type = null)
        => DeleteAsync(type, Clock.Now.AddDays(-1));

    public Task<int> DeleteAllAsync(string? type = null)
    {
        return Repository.ExecuteDeleteAsync(e => type == null || e.Type == type);
    }

    public Task<int> DeleteDayAsync(string? type = null, double day = 30, CancellationToken cancellationToken = default)
    {
        // With the default day=30 the cutoff is now minus 30 days; a fraction such as 0.5 moves it
        // back 12 hours.
        return DeleteAsync(type, Clock.Now.AddDays(-day), cancellationToken);
    }

    private Task<int> DeleteAsync(string? type, DateTime cutoff, CancellationToken cancellationToken = default)
    {
        // A null type matches every row, and only rows created strictly before the cutoff are
        // removed.
        return Repository.ExecuteDeleteAsync(e => (type == null || e.Type == type) && e.CreateAt < cutoff, cancellationToken);
    }
}
