/*
 * An EF Core context that clears its change tracker whenever SaveChanges fails, so every tracked
 * entry is detached and the next save starts from an empty tracker.
 */
using Microsoft.EntityFrameworkCore;

namespace Common.Service.Contexts;

public class AuditContext : BaseContext
{
    #region Constructor

    public AuditContext(DbContextOptions options)
        : base(options)
    {
        SaveChangesFailed += ClearChangeTracker;
    }

    #endregion

    #region Event

    private void ClearChangeTracker(object? sender, SaveChangesFailedEventArgs e)
    {
        ChangeTracker.Clear();
    }

    #endregion
}
