/*
 * Wraps both save paths of an Entity Framework Core DbContext with overridable hooks that run
 * before and after the base save. SaveChanges calls BeforeSaveChanges and AfterSaveChanges
 * directly. The async path awaits async hooks whose default bodies just call the synchronous ones,
 * so a subclass that overrides only the synchronous hooks gets them on both paths.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;

namespace Common.EntityFramework.Services
{
    public class Context : DbContext
    {
        protected Context()
        {
        }

        protected Context(DbContextOptions dbContextOptions)
            : base(dbContextOptions)
        {
        }

        protected virtual void BeforeSaveChanges() { }
        protected virtual void AfterSaveChanges() { }
        protected virtual Task BeforeSaveChangesAsync(CancellationToken cancellationToken = default)
        {
            BeforeSaveChanges();
            return Task.CompletedTask;
        }
        protected virtual Task AfterSaveChangesAsync(CancellationToken cancellationToken = default)
        {
            AfterSaveChanges();
            return Task.CompletedTask;
        }

        public override int SaveChanges()
        {
            BeforeSaveChanges();
            var result = base.SaveChanges();
            // Runs only when the base save returns without throwing, so a failed save skips the
            // after hook and the exception propagates.
            AfterSaveChanges();
            return result;
        }

        public override async Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
        {
            await BeforeSaveChangesAsync(cancellationToken).ConfigureAwait(false);
            var result = await base.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            await AfterSaveChangesAsync(cancellationToken).ConfigureAwait(false);
            return result;
        }
    }
}
