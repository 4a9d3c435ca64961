/*
 * Tests paging and query building over five in-memory ItemDto values. ToPage and GetPage apply a
 * Page's Where filters, Order entries and page cut to an IQueryable, converting each string value
 * to the member's type. SqlHelper builds SQL text from the same Where and Order models. The tests
 * fix which exception type each kind of bad filter raises.
 */
using Common.Service.Pager;
using Common.Service.Pager.Helper;
using Common.Service.Pager.Models;

namespace Common.Service.Tests;

/// <summary>分页与查询构建 / paging and query building from Page requests</summary>
public class PageTests
{
    private static readonly ItemDto[] Items =
    [
        new() { Code = "A1", Name = "lift", Weight = 3, CreateAt = new DateTime(2026, 1, 1) },
        new() { Code = "A2", Name = "tow", Weight = 9, CreateAt = new DateTime(2026, 1, 5) },
        new() { Code = "B1", Name = "lift", Weight = 7, CreateAt = new DateTime(2026, 1, 9) },
        new() { Code = "A3", Name = null, Weight = 12, CreateAt = new DateTime(2026, 2, 1) },
        new() { Code = "C1", Name = "o'hare", Weight = 5, CreateAt = new DateTime(2026, 2, 3) },
    ];

    private static Where W(string field, WhereOperator op, string value, WhereLogic logic = WhereLogic.And) =>
        new() { Field = field, Operator = op, Value = value, Logic = logic };

    [Fact]
    public void Page_request_filters_orders_and_cuts_one_page()
    {
        // Trace: codes starting with A are A1(3), A2(9) and A3(12), and all three have Weight > 2.
        // Descending by weight gives A3, A2, A1. With pages of 2, page 2 holds only A1, so there
        // are 3 rows in ceil(3/2) = 2 pages.
        var page = new Page
        {
            Where = [W("Code", WhereOperator.StartsWith, "A"), W("Weight", WhereOperator.Greater, "2")],
            Order = [new Order { Field = "Weight", Sequence = OrderSequence.DESC }],
            Number = 2,
            Size = 2
        };

        var result = Items.AsQueryable().ToPage(page);

        Assert.Equal(3, result.TotalCount);
        Assert.Equal(2, result.PageCount);
        Assert.Equal(["A1"], result.Data.Select(i => i.Code));
    }

    [Fact]
    public void Where_operators_convert_values_to_the_member_type_and_combine_with_or()
    {
        // In splits the value on commas and trims spaces, so "3, 5,7" matches weights 3, 7 and 5,
        // which gives A1, B1 and C1 in array order.
        Assert.Equal(["A1", "B1", "C1"], Query(W("Weight", WhereOperator.In, "3, 5,7")));
        Assert.Equal(["A2", "A3"], Query(W("Weight", WhereOperator.NotIn, "3,5,7")));
        Assert.Equal(["A2", "B1"], Query(W("CreateAt", WhereOperator.Between, "2026-01-02,2026-01-31")));
        // Or joins the conditions: Name == "lift" gives A1 and B1, and Weight >= 12 adds A3, whose
        // null Name does not make the Equal fail.
        Assert.Equal(["A1", "B1", "A3"], Query(W("Name", WhereOperator.Equal, "lift"), W("Weight", WhereOperator.GreaterEqual, "12", WhereLogic.Or)));
        Assert.Equal(["A1", "A2", "B1", "A3", "C1"], Query());
        // " , " holds no values after trimming, so In matches nothing rather than everything.
        Assert.Empty(Query(W("Weight", WhereOperator.In, " , ")));
    }

    [Fact]
    public void Where_errors_are_reported()
    {
        // Each bad input has its own exception: Between with one value, Contains on an int member,
        // an unknown field, and a value that cannot parse as an int.
        Assert.Throws<NotImplementedException>(() => Query(W("Weight", WhereOperator.Between, "1")));
        Assert.Throws<NotSupportedException>(() => Query(W("Weight", WhereOperator.Contains, "1")));
        Assert.Throws<ArgumentException>(() => Query(W("Missing", WhereOperator.Equal, "1")));
        Assert.ThrowsAny<FormatException>(() => Query(W("Weight", WhereOperator.Equal, "heavy")));
    }

    [Fact]
    public void Out_of_range_paging_falls_back_to_the_first_page_of_ten()
    {
        // Page number 0 and size -1 fall back to page 1 with size 10, so all five items fit on
        // that page.
        var result = Items.AsQueryable().ToPage(0, -1);

        Assert.Equal((1, 10, 5), (result.PageNumber, result.PageSize, result.TotalCount));
        Assert.Equal(5, result.Count);
    }

    [Fact]
    public void SqlHelper_builds_where_and_order_clauses()
    {
        // Each call wraps the previous SQL as a subquery. Values are quoted with inner quotes
        // doubled ('o''h'), and an empty In becomes 1=0.
        var sql = SqlHelper.ParserWheres("SELECT * FROM item", [
            W("weight", WhereOperator.Between, "1,9"),
            W("name", WhereOperator.Contains, "o'h", WhereLogic.Or),
            W("code", WhereOperator.In, "")
        ]);
        sql = SqlHelper.ParserOrders(sql, [new Order { Field = "weight", Sequence = OrderSequence.DESC }, new Order { Field = "code" }]);

        // Conditions are joined in order without parentheses, so SQL's own precedence applies (AND
        // before OR), and an Order without Sequence is written as ASC.
        Assert.Equal("SELECT * FROM (SELECT * FROM (SELECT * FROM item) WHERE weight BETWEEN '1' AND '9' OR name LIKE '%o''h%' AND 1=0) ORDER BY weight DESC,code ASC", sql);
        // An empty Where list returns the SQL unchanged, with no subquery wrapping.
        Assert.Equal("q", SqlHelper.ParserWheres("q", []));
        Assert.Throws<ArgumentNullException>(() => SqlHelper.ParseWhereOperator(new Where { Field = null!, Value = "1" }));
    }

    private static List<string> Query(params Where[] wheres) =>
        Items.AsQueryable().GetPage(new Page { Where = [.. wheres] }).Select(i => i.Code).ToList();
}
