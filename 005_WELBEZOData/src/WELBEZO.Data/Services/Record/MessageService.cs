/*
 * Stores message records and deletes them by age and type. Bulk adds copy models into entities,
 * stamp them with one shared UpdateAt and upsert them synchronously. Single items go through the
 * repository's add methods instead, with Type defaulting to "None". Deletes run set-based through
 * the repository, filtered by an optional type and a creation-time cutoff from Clock.Now.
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

public class MessageService : AuditService<FrameContext, MessageEntity, MessageDto>, IMessageService
{
    public MessageService(IRepository<FrameContext, MessageEntity> repository, IValidator<MessageDto> validator) : base(repository, validator)
    {
    }

    public int AddModels(List<Message> models)
    {
        // An empty list returns 0 without any database call.
        if (models.Count == 0)
        {
            return 0;
        }

        // One timestamp is shared by the whole batch.
        var dbNow = Clock.Now;
        var entities = models.Select(Mapper.CopyValues<Message, MessageEntity>).ToList();
        foreach (var db in entities)
        {
            db.UpdateAt = dbNow;
        }

        // Runs the bulk insert-or-update on the calling thread and returns once it completes.
        Repository.DbContext.BulkInsertOrUpdate(entities);
        return entities.Count;
    }

    public int AddModel(Message model) => AddModels([model]);

    public int AddItem(string text, string type = "None", string? data = null)
    {
        Repository.Add(new MessageEntity { Text = text, Type = type, Data = data });
        // Always reports one added item, whatever Repository.Add returns; UpdateAt is not set
        // here.
        return 1;
    }

    public Task<int> AddItemAsync(string text, string type = "None", string? data = null)
    {
        // Returns the count that the repository's AddAsync produces, unchanged.
        return Repository.AddAsync(new MessageEntity { Text = text, Type = type, Data = data });
    }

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
        // Age is ignored here, so a null type clears every message.
        return Repository.ExecuteDeleteAsync(e => type == null || e.Type == type);
    }

    public Task<int> DeleteDayAsync(string? type = null, double day = 30, CancellationToken cancellationToken = default)
    {
        return DeleteAsync(type, Clock.Now.AddDays(-day), cancellationToken);
    }

    private Task<int> DeleteAsync(string? type, DateTime cutoff, CancellationToken cancellationToken = default)
    {
        // The comparison is strict, so a row created exactly at the cutoff is kept.
        return Repository.ExecuteDeleteAsync(e => (type == null || e.Type == type) && e.CreateAt < cutoff, cancellationToken);
    }
}
