/*
 * Turns deletes of ISoftDelete entities into updates before EF Core saves. Each Deleted entry gets
 * IsDelete set to true and is switched to Modified, so its row stays and is flagged rather than
 * removed. Sync and async saves share one helper, and change detection runs first when auto-detect
 * is off.
 */
using Common.NETCore;
using Common.Service.Models.SoftDelete;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace Common.Service.Interceptors;

public class SoftDeleteInterceptor : SaveChangesInterceptor
{
    #region Override

    public override InterceptionResult<int> SavingChanges(
        DbContextEventData eventData,
        InterceptionResult<int> result
    )
    {
        ApplySoftDelete(eventData);
        return base.SavingChanges(eventData, result);
    }

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(
        DbContextEventData eventData,
        InterceptionResult<int> result,
        CancellationToken cancellationToken = default
    )
    {
        ApplySoftDelete(eventData);
        return base.SavingChangesAsync(eventData, result, cancellationToken);
    }

    #endregion

    #region Method

    private static void ApplySoftDelete(DbContextEventData eventData)
    {
        var context = Guard.NotNull(eventData.Context, "eventData.Context");

        if (!context.ChangeTracker.AutoDetectChangesEnabled)
        {
            context.ChangeTracker.DetectChanges();
        }

        var changes = context.ChangeTracker.Entries<ISoftDelete>();

        foreach (var change in changes)
        {
            if (change.State != EntityState.Deleted)
                continue;

            change.Entity.IsDelete = true;
            // Setting the state to Modified marks every property as modified, so the resulting
            // UPDATE writes all columns, not only IsDelete.
            change.State = EntityState.Modified;
            change.Property(x => x.IsDelete).IsModified = true;
        }
    }

    #endregion
}
