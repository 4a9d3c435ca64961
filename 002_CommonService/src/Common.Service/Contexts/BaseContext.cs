/*
 * Thin context layer that only forwards DbContextOptions to the Context base class.
 */
using Common.EntityFramework.Services;
using Microsoft.EntityFrameworkCore;

namespace Common.Service.Contexts;

public class BaseContext : Context
{
    #region Constructor

    public BaseContext(DbContextOptions options)
        : base(options) { }

    #endregion
}
