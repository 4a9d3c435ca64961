/*
 * Tests the audit and soft-delete interceptors against a PostgreSQL database whose contexts carry
 * both interceptors. On add and update the tests expect the create stamps to be overwritten with
 * interceptor values, and on update they expect client changes to those stamps to be dropped. A
 * Remove is expected to become an update that sets IsDelete, and a failed SaveChanges is expected
 * to empty the change tracker. xUnit shares the fixture but builds a new test class per test, so
 * the constructor empties the table before each test.
 */
using Microsoft.EntityFrameworkCore;

namespace Common.Service.Tests;

public sealed class InterceptorDatabase() : Database("welbezo_common_interceptor", softDelete: true);

/// <summary>审计与软删除拦截器 / the audit and soft-delete interceptors on PostgreSQL</summary>
public class InterceptorTests : IClassFixture<InterceptorDatabase>
{
    private readonly InterceptorDatabase _db;

    public InterceptorTests(InterceptorDatabase db)
    {
        _db = db;
        _db.Clear();
    }

    [Fact]
    public void Audit_columns_are_stamped_on_add_and_update_and_delete_is_soft()
    {
        var created = new DateTime(2020, 1, 1);
        using (var context = _db.CreateContext())
        {
            context.Add(new ItemEntity { Id = "i1", Code = "A1", CreateAt = created, CreateBy = "nobody", UpdateAt = created });
            context.SaveChanges();
        }

        ItemEntity added;
        using (var context = _db.CreateContext())
        {
            added = context.Set<ItemEntity>().AsNoTracking().Single();
            var item = context.Set<ItemEntity>().Single();
            item.Name = "renamed";
            item.CreateAt = created;
            item.CreateBy = "intruder";
            context.SaveChanges();
        }

        using (var context = _db.CreateContext())
        {
            var updated = context.Set<ItemEntity>().AsNoTracking().Single();
            Assert.True(added.CreateAt > created && added.CreateBy == "system");
            Assert.Equal((added.CreateAt, "system", "renamed"), (updated.CreateAt, updated.CreateBy, updated.Name));
            Assert.True(updated.UpdateAt >= added.UpdateAt);

            context.Remove(context.Set<ItemEntity>().Single());
            Assert.Equal(1, context.SaveChanges());
        }

        using (var context = _db.CreateContext())
        {
            Assert.True(context.Set<ItemEntity>().Single().IsDelete);
        }
    }

    [Fact]
    public void Failed_save_clears_the_change_tracker()
    {
        using var context = _db.CreateContext();
        var saved = new ItemEntity { Code = "DUP", Remark = "kept" };
        context.Add(saved);
        context.SaveChanges();

        context.Add(new ItemEntity { Code = "DUP" });
        // The second "DUP" breaks the unique index on Code from ItemEntityType, so PostgreSQL
        // refuses the insert and EF Core raises DbUpdateException.
        Assert.Throws<DbUpdateException>(() => context.SaveChanges());

        Assert.Empty(context.ChangeTracker.Entries());
        // 未改动的实体不记失败信息 / an unchanged entity does not take the failure's message
        Assert.Equal("kept", saved.Remark);
        Assert.Equal(1, context.Set<ItemEntity>().Count());
    }
}
