/*
 * Tests Repository<TestContext, ItemEntity> on a PostgreSQL database with only the audit
 * interceptor, so Delete removes rows for real. Covered: add, update by key, AddOrUpdate, updates
 * limited to some properties, bulk ExecuteUpdate/ExecuteDelete by key arrays, paging,
 * CommitOrRollbackAsync, and zero-row outcomes for missing keys. Stored reads through a fresh
 * untracked context, so the assertions see the database rather than tracked instances.
 */
using Common.EntityFramework.Extensions;
using Common.EntityFramework.Services;
using Microsoft.EntityFrameworkCore;

namespace Common.Service.Tests;

public sealed class RepositoryDatabase() : Database("welbezo_common_repository");

/// <summary>仓储在 PostgreSQL 上的增删改查 / the repository's add, update, delete and query on PostgreSQL</summary>
public class RepositoryTests : IClassFixture<RepositoryDatabase>
{
    private readonly RepositoryDatabase _db;

    public RepositoryTests(RepositoryDatabase db)
    {
        _db = db;
        _db.Clear();
    }

    /// <summary>
    /// Repositories built on the same context share its change tracker.
    /// </summary>
    private Repository<TestContext, ItemEntity> Repository(TestContext context) => new(context);

    private List<ItemEntity> Stored()
    {
        using var context = _db.CreateContext();
        // Ordered by Code so that tuple lists compare in a fixed order.
        return context.Set<ItemEntity>().AsNoTracking().OrderBy(e => e.Code).ToList();
    }

    private static ItemEntity Item(string id, string code, int weight) => new() { Id = id, Code = code, Weight = weight };

    [Fact]
    public async Task Repository_adds_updates_deletes_and_queries()
    {
        using var context = _db.CreateContext();
        var repository = Repository(context);

        Assert.Equal(3, await repository.AddAsync([Item("1", "A1", 1), Item("2", "A2", 2), Item("3", "B1", 3)]));
        // 脱离跟踪的副本按主键更新 / a detached copy updates by key even while another instance is tracked
        Assert.Equal(1, repository.Update(Item("1", "A1", 10)));
        // Counts 2: key "2" is updated and key "4" is inserted.
        Assert.Equal(2, repository.AddOrUpdate([Item("2", "A2", 20), Item("4", "C1", 4)]));
        Assert.Equal(1, repository.Update(Item("3", "B1", 0), ("Name", (object)"named")));
        // Each inner array is the key of one row. Rows "1" and "2" both get Name "bulk".
        Assert.Equal(2, repository.ExecuteUpdate([["1"], ["2"]], new Dictionary<string, object> { ["Name"] = "bulk" }));
        Assert.Equal(1, await repository.DeleteAsync(["4"]));
        // Trace after key 4 is deleted: A1(10), A2(20) and B1(3) all have Weight > 0. Descending
        // by code they run B1, A2, A1, so page 2 of size 2 holds A1, in 3 rows and 2 pages.
        var paged = repository.Paged(2, 2, e => e.Weight > 0, e => e.Code, isAsc: false);

        Assert.Equal([("A1", 10, "bulk"), ("A2", 20, "bulk"), ("B1", 3, "named")], Stored().Select(e => (e.Code, e.Weight, e.Name)));
        Assert.Equal((3, 2, "A1"), (paged.TotalCount, paged.PageCount, paged.Data.Single().Code));
        // Among the rows with Weight > 5, the highest weight is A2 with 20.
        Assert.Equal("A2", repository.FirstOrDefault(e => e.Weight > 5, e => e.Weight, isAsc: false).Code);
        Assert.Equal(2, repository.GetRepository<ItemEntity>().Count(e => e.Name == "bulk"));
    }

    [Fact]
    public void UpdateWithout_keeps_the_excluded_columns()
    {
        using (var context = _db.CreateContext()) Repository(context).Add(new ItemEntity { Id = "1", Code = "A1", Name = "lift", Weight = 1 });

        // The columns given as exclusions are kept: Code stays A1 and Name stays "lift" despite
        // the null, while Weight becomes 5.
        using (var context = _db.CreateContext()) Repository(context).UpdateWithout(new ItemEntity { Id = "1", Code = "A9", Name = null, Weight = 5 }, e => e.Name!, e => e.Code);

        Assert.Equal([("A1", "lift", 5)], Stored().Select(e => (e.Code, e.Name, e.Weight)));
    }

    [Fact]
    public async Task CommitOrRollback_saves_all_or_nothing()
    {
        using var context = _db.CreateContext();
        var repository = Repository(context);

        var rows = await repository.CommitOrRollbackAsync(async () =>
        {
            await repository.AddAsync(Item("1", "A1", 1));
            repository.Set().Add(Item("2", "A2", 2));
        });
        await Assert.ThrowsAsync<DbUpdateException>(() => repository.CommitOrRollbackAsync(async () =>
        {
            await repository.AddAsync(Item("3", "B1", 3));
            repository.Set().Add(Item("4", "A1", 4));
        }));

        Assert.Equal(1, rows);
        Assert.Equal(["A1", "A2"], Stored().Select(e => e.Code));
        // After the failed transaction the shared context is expected to track nothing.
        Assert.Empty(context.ChangeTracker.Entries());
    }

    [Fact]
    public void Missing_rows_are_not_touched()
    {
        using var context = _db.CreateContext();
        var repository = Repository(context);
        repository.Add(Item("1", "A1", 1));

        Assert.Equal(0, repository.Delete(["missing"]));
        Assert.Equal(0, repository.ExecuteDelete([["missing"]]));
        Assert.Equal(0, repository.ExecuteUpdate(e => e.Code == "none", s => s.SetProperty(e => e.Weight, 9)));
        // A fresh context updates a key with no row. The UPDATE touches zero rows, which EF Core
        // reports as DbUpdateConcurrencyException.
        Assert.Throws<DbUpdateConcurrencyException>(() => Repository(_db.CreateContext()).Update(Item("missing", "Z9", 1)));
        // Two plain strings, instead of one array per row, are expected to be refused with
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => repository.ExecuteDelete(["1", "2"]));

        Assert.Equal([("A1", 1)], Stored().Select(e => (e.Code, e.Weight)));
    }
}
