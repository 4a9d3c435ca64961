/*
 * Tests ItemService, an AuditService over the repository, on PostgreSQL. The service validates
 * DTOs, maps them to entities, saves them and reads them back as DTOs. The tests cover add, update
 * (whole DTO or chosen properties), paging with Page, enable and disable by keys or by condition,
 * validation refusal that writes nothing, and deletes with missing keys. Each test builds its
 * service from _db.CreateService over its own context.
 */
using Common.Service.Pager.Models;
using FluentValidation;
using Microsoft.EntityFrameworkCore;

namespace Common.Service.Tests;

public sealed class ServiceDatabase() : Database("welbezo_common_service");

/// <summary>基础/审计服务的增删改查与验证 / base and audit service CRUD with validation on PostgreSQL</summary>
public class ServiceTests : IClassFixture<ServiceDatabase>
{
    private readonly ServiceDatabase _db;

    public ServiceTests(ServiceDatabase db)
    {
        _db = db;
        _db.Clear();
    }

    private static ItemDto Dto(string code, int weight, string? name = null) => new() { Code = code, Weight = weight, Name = name };

    [Fact]
    public async Task Service_adds_reads_updates_pages_and_deletes()
    {
        using var context = _db.CreateContext();
        var service = _db.CreateService(context);
        var a = Dto("A1", 3, "lift");
        Assert.Equal(1, await service.AddAsync(a));
        Assert.Equal(2, await service.AddAsync([Dto("A2", 9), Dto("B1", 7)]));

        a.Name = "tow";
        Assert.Equal(1, await service.UpdateAsync(a));
        // Weight > 4 keeps A2(9) and B1(7), so TotalCount is 2; by Code ascending with size 1,
        // page 1 holds A2.
        var page = await service.ToPageAsync(new Page
        {
            Where = [new Where { Field = "Weight", Operator = WhereOperator.Greater, Value = "4" }],
            Order = [new Order { Field = "Code", Sequence = OrderSequence.ASC }],
            Number = 1,
            Size = 1
        });
        var stored = await service.FirstOrDefaultAsync(a.Id!);
        // The condition is written against the DTO. It matches A1 and A2, so 2 rows are deleted.
        var deleted = await service.DeleteAsync(d => d.Code.StartsWith("A"));

        // CreateBy was never set on the DTO; "system" comes from the audit interceptor.
        Assert.Equal(("tow", "system"), (stored!.Name, stored.CreateBy));
        Assert.Equal((2, "A2"), (page.TotalCount, page.Data.Single().Code));
        Assert.Equal(2, deleted);
        Assert.Equal(["B1"], (await service.ToListAsync(d => true)).Select(d => d.Code));
    }

    [Fact]
    public async Task Update_with_selected_properties_writes_only_those()
    {
        using var context = _db.CreateContext();
        var service = _db.CreateService(context);
        var dto = Dto("A1", 3, "lift");
        await service.AddAsync(dto);

        dto.Name = "tow";
        dto.Weight = 99;
        await service.UpdateAsync(dto, d => d.Name!);

        // A fresh context reads the database, not the instance this test's context still tracks.
        var stored = await _db.CreateContext().Set<ItemEntity>().AsNoTracking().SingleAsync();
        Assert.Equal(("tow", 3), (stored.Name, stored.Weight));
    }

    [Fact]
    public async Task Enable_and_disable_by_keys_and_by_condition()
    {
        using var context = _db.CreateContext();
        var service = _db.CreateService(context);
        var items = new List<ItemDto> { Dto("A1", 1), Dto("A2", 2), Dto("B1", 3) };
        await service.AddAsync(items);

        // Of the three keys, the missing one is skipped, so 2 rows change.
        Assert.Equal(2, await service.DisableAsync([items[0].Id!, items[1].Id!, "missing"]));
        Assert.Equal(1, await service.EnableAsync(d => d.Code == "A2"));

        // Order() sorts the codes because the query itself sets no order.
        var enabled = (await service.ToListAsync(d => d.IsEnable)).Select(d => d.Code).Order();
        Assert.Equal(["A2", "B1"], enabled);
    }

    [Fact]
    public async Task Invalid_dto_is_refused_and_nothing_is_written()
    {
        using var context = _db.CreateContext();
        var service = _db.CreateService(context);

        await Assert.ThrowsAsync<ValidationException>(() => service.AddAsync(Dto("", 1)));
        await Assert.ThrowsAsync<ValidationException>(() => service.AddAsync([Dto("A1", 1), Dto("A2", -1)]));
        // A 21-character Code exceeds MaximumLength(20).
        Assert.Throws<ValidationException>(() => service.Update(Dto(new string('x', 21), 1)));

        Assert.False(await service.AnyAsync(d => true));
    }

    [Fact]
    public async Task Missing_keys_delete_nothing()
    {
        using var context = _db.CreateContext();
        var service = _db.CreateService(context);
        await service.AddAsync(Dto("A1", 1));

        Assert.Equal(0, await service.DeleteAsync(["missing"]));
        Assert.Equal(0, service.Delete(new List<string>()));
        await Assert.ThrowsAsync<ArgumentNullException>(() => service.DeleteAsync("missing"));
        // Only A1 exists and its Weight is 1, so no row matches Weight > 1.
        Assert.Equal(0, await service.ExecuteDeleteAsync(d => d.Weight > 1));

        Assert.Equal(1, await _db.CreateContext().Set<ItemEntity>().CountAsync());
    }
}
