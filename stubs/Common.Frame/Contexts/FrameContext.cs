// 替身: 代替制造商的 Common.Frame 框架中的 FrameContext / stand-in for the maker's Common.Frame framework: FrameContext
using Common.Frame.Extensions;
using Common.Service.Contexts;
using Microsoft.EntityFrameworkCore;

namespace Common.Frame.Contexts;

/// <summary>
/// 应用数据库上下文 / the application's database context.
/// 实体配置来自已加载的应用程序集（名称以应用名开头）/ the entity configurations come from the loaded application assemblies (names starting with the app name).
/// </summary>
public class FrameContext : AuditContext
{
    #region Constructor

    /// <summary>
    /// 构造函数 / constructor
    /// </summary>
    public FrameContext(DbContextOptions options)
        : base(options) { }

    #endregion

    #region Override

    /// <summary>
    /// 框架自身与应用程序集中的全部 IEntityTypeConfiguration / applies every IEntityTypeConfiguration of the frame itself and of the application assemblies
    /// </summary>
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        base.OnModelCreating(modelBuilder);
        modelBuilder.ApplyConfigurationsFromAssembly(typeof(FrameContext).Assembly);

        foreach (var assembly in FrameAssembly.Load())
        {
            modelBuilder.ApplyConfigurationsFromAssembly(assembly);
        }
    }

    /// <summary>
    /// DateTime 存为不带时区的时间戳（审计时间为本地时间）/ DateTime columns are "timestamp without time zone" (audit times are local times)
    /// </summary>
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        base.ConfigureConventions(configurationBuilder);

        configurationBuilder.Properties<DateTime>().HaveColumnType("timestamp without time zone");
    }

    #endregion
}
