using Common.EntityFramework.Services;
using Common.EntityFramework.Services.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace Common.EntityFramework.Extensions
{
    /// <summary>仓储扩展 / repository extensions</summary>
    public static class RepositoryExtension
    {
        #region Method

        /// <summary>仓储实体的 DbSet / the DbSet of the repository's entity, on the repository's DbContext</summary>
        public static DbSet<TEntity> Set<TEntity>(this IRepository<Context, TEntity> repository) where TEntity : class
        {
            return repository.DbContext.Set<TEntity>();
        }

        #endregion
    }
}
