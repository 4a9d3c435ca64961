/*
 * Test model and infrastructure shared by the service tests: an ItemEntity/ItemDto pair with its
 * table configuration, validator and AutoMapper profile; TestContext applying that configuration;
 * ItemService built on AuditService; and the abstract Database fixture. The fixture recreates a
 * named PostgreSQL database, sets the shared mapper once per process, and hands out contexts with
 * the interceptors attached. Each test class derives its own Database subclass, so each class gets
 * its own database.
 */
using AutoMapper;
using Common.EntityFramework.Services;
using Common.EntityFramework.Services.Interfaces;
using Common.Service.Contexts;
using Common.Service.Dtos;
using Common.Service.Dtos.Validators;
using Common.Service.Entities;
using Common.Service.Entities.Types;
using Common.Service.Interceptors;
using Common.Service.Service;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using WELBEZO.Tests;

namespace Common.Service.Tests;

/// <summary>测试实体 / test entity</summary>
public class ItemEntity : AuditEntity
{
    public string Code { get; set; } = "";
    public string? Name { get; set; }
    public int Weight { get; set; }
}

public class ItemEntityType : AuditEntityType<ItemEntity>
{
    public override void Configure(EntityTypeBuilder<ItemEntity> builder)
    {
        // The base configuration of the audit columns runs first; the item-specific settings
        // follow.
        base.Configure(builder);
        builder.ToTable("item");
        builder.Property(p => p.Code).HasColumnType("varchar(20)").IsRequired();
        // This unique index is what makes the duplicate-Code tests fail with DbUpdateException.
        builder.HasIndex(p => p.Code).IsUnique();
    }
}

public class ItemDto : AuditDto
{
    public string Code { get; set; } = "";
    public string? Name { get; set; }
    public int Weight { get; set; }
}

public class ItemDtoValidator : AuditDtoValidator<ItemDto>
{
    public ItemDtoValidator()
    {
        // The rules sit in a rule set named "Add,Update"; ServiceTests expect them to apply on
        // both add and update.
        RuleSet("Add,Update", () =>
        {
            RuleFor(x => x.Code).NotEmpty().MaximumLength(20);
            RuleFor(x => x.Weight).GreaterThanOrEqualTo(0);
        });
    }
}

public class ItemProfile : Profile
{
    public ItemProfile()
    {
        // ReverseMap adds the DTO-to-entity direction the service needs when saving.
        CreateMap<ItemEntity, ItemDto>().ReverseMap();
    }
}

/// <summary>测试上下文 (如程序的 FrameContext) / test context, as the program's FrameContext</summary>
public class TestContext(DbContextOptions options) : AuditContext(options)
{
    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.ApplyConfiguration(new ItemEntityType());
    }

    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        // Every DateTime maps to timestamp without time zone, so Npgsql accepts values of
        // unspecified kind such as new DateTime(2020, 1, 1).
        configurationBuilder.Properties<DateTime>().HaveColumnType("timestamp without time zone");
    }
}

/// <summary>如 005 的服务: 两参数构造 / a service written as the 005 services are: two-argument constructor</summary>
public class ItemService(IRepository<TestContext, ItemEntity> repository, IValidator<ItemDto> validator)
    : AuditService<TestContext, ItemEntity, ItemDto>(repository, validator);

/// <summary>每个测试类自己的数据库 / one database per test class</summary>
public abstract class Database : IDisposable
{
    /// <summary>
    /// The lock is static, so one lock serves all Database subclasses whose fixtures may be built
    /// in parallel.
    /// </summary>
    private static readonly object MapperLock = new();

    protected Database(string name, bool softDelete = false)
    {
        ConnectionString = TestDatabase.ConnectionString(name);
        SoftDelete = softDelete;
        // Reading Mapper.Instance throws InvalidOperationException while it is unset. The first
        // fixture sets it and later ones keep it, and the lock stops two fixtures from both
        // setting it.
        lock (MapperLock)
        {
            try
            {
                _ = Common.Mapping.Mapper.Instance;
            }
            catch (InvalidOperationException)
            {
                Common.Mapping.Mapper.Instance = new MapperConfiguration(cfg => cfg.AddProfile<ItemProfile>()).CreateMapper();
            }
        }

        using var context = CreateContext();
        // Dropping before creating builds the schema from the current model, with no rows or
        // tables left from earlier runs.
        context.Database.EnsureDeleted();
        context.Database.EnsureCreated();
    }

    public string ConnectionString { get; }

    public bool SoftDelete { get; }

    public TestContext CreateContext()
    {
        var builder = new DbContextOptionsBuilder<TestContext>().UseNpgsql(ConnectionString);
        // With SoftDelete on, SoftDeleteInterceptor is registered ahead of AuditInterceptor;
        // otherwise only auditing is added.
        builder.AddInterceptors(SoftDelete ? [new SoftDeleteInterceptor(), new AuditInterceptor()] : [new AuditInterceptor()]);
        return new TestContext(builder.Options);
    }

    /// <summary>
    /// The service works on the caller's context, so tests can inspect that context's change
    /// tracker.
    /// </summary>
    public ItemService CreateService(TestContext context) => new(new Repository<TestContext, ItemEntity>(context), new ItemDtoValidator());

    /// <summary>清空表 / empties the table</summary>
    public void Clear()
    {
        using var context = CreateContext();
        // ExecuteDelete sends one DELETE statement without loading or tracking rows and does not
        // go through SaveChanges.
        context.Set<ItemEntity>().ExecuteDelete();
    }

    public void Dispose()
    {
        using var context = CreateContext();
        // xUnit disposes the class fixture after the class's tests, and the database is dropped
        // then.
        context.Database.EnsureDeleted();
        GC.SuppressFinalize(this);
    }
}
