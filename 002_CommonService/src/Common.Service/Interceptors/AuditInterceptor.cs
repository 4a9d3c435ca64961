/*
 * Stamps audit fields on AuditEntity entries as EF Core saves. Before a save, added rows get
 * creation and update stamps, while modified rows get only update stamps and keep their creation
 * columns out of the UPDATE. After a failed save, added and modified rows get update stamps and
 * the exception message in Remark. The sync and async hooks share these two helpers.
 */
using Common.NETCore;
using Common.Service.Entities;
using Common.Service.Utility;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace Common.Service.Interceptors;

public class AuditInterceptor : SaveChangesInterceptor
{
    #region Override

    public override InterceptionResult<int> SavingChanges(
        DbContextEventData eventData,
        InterceptionResult<int> result
    )
    {
        ApplyAuditChanges(eventData);
        return base.SavingChanges(eventData, result);
    }

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(
        DbContextEventData eventData,
        InterceptionResult<int> result,
        CancellationToken cancellationToken = default
    )
    {
        ApplyAuditChanges(eventData);
        return base.SavingChangesAsync(eventData, result, cancellationToken);
    }

    public override void SaveChangesFailed(DbContextErrorEventData eventData)
    {
        ApplyAuditFailure(eventData);
        base.SaveChangesFailed(eventData);
    }

    public override Task SaveChangesFailedAsync(
        DbContextErrorEventData eventData,
        CancellationToken cancellationToken = default
    )
    {
        ApplyAuditFailure(eventData);
        return base.SaveChangesFailedAsync(eventData, cancellationToken);
    }

    #endregion

    #region Method

    private static void ApplyAuditChanges(DbContextEventData eventData)
    {
        var context = Guard.NotNull(eventData.Context, "eventData.Context");

        // Entry states reflect in-memory edits only after change detection, so with auto-detect
        // off an edited entity would still read Unchanged and get no stamp.
        if (!context.ChangeTracker.AutoDetectChangesEnabled)
        {
            context.ChangeTracker.DetectChanges();
        }

        // Both values are read once, so every entry in one save shares them; for example, three
        // added rows all get the identical CreateAt.
        var now = Audit.Now;
        var by = Audit.UserId;

        var changes = context.ChangeTracker.Entries<AuditEntity>();

        foreach (var change in changes)
        {
            var audit = change.Entity;

            switch (change.State)
            {
                // All four stamps are overwritten, which replaces any values the caller or the
                // property initializers set.
                case EntityState.Added:
                    audit.CreateAt = now;
                    audit.CreateBy = by;
                    audit.UpdateAt = now;
                    audit.UpdateBy = by;
                    break;

                case EntityState.Modified:
                    // Keeping these out of the UPDATE preserves the stored creation stamp, even
                    // when the in-memory object holds a fresh initializer default.
                    change.Property(x => x.CreateAt).IsModified = false;
                    change.Property(x => x.CreateBy).IsModified = false;

                    audit.UpdateAt = now;
                    audit.UpdateBy = by;
                    break;
            }
        }
    }

    private static void ApplyAuditFailure(DbContextErrorEventData eventData)
    {
        var context = Guard.NotNull(eventData.Context, "eventData.Context");

        if (!context.ChangeTracker.AutoDetectChangesEnabled)
        {
            context.ChangeTracker.DetectChanges();
        }

        var now = Audit.Now;
        var by = Audit.UserId;
        var message = eventData.Exception.Message;

        var changes = context.ChangeTracker.Entries<AuditEntity>();

        foreach (var change in changes)
        {
            // Deleted and Unchanged entries are left alone. A delete that the soft-delete pass
            // already turned into Modified does count here.
            if (change.State is not (EntityState.Added or EntityState.Modified))
            {
                continue;
            }

            var audit = change.Entity;

            audit.UpdateAt = now;
            audit.UpdateBy = by;
            // Only the tracked objects change here; nothing saves them, and any earlier Remark
            // text is replaced.
            audit.Remark = message;
        }
    }

    #endregion
}
