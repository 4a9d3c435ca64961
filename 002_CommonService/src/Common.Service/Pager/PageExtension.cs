/*
 * Extension methods that take a Page or a PageExpression through filtering, ordering and Skip/Take
 * to an IPage result. A Page is first turned into a PageExpression<T> by ExpressionHelper, then
 * GetPage applies its Where followed by its order keys. ToPage and ToPageAsync count the filtered
 * query before fetching one page of items. Mapping helpers convert a page or a page expression
 * from one element type to another.
 */
using System.Linq.Expressions;
using AutoMapper;
using Common.NETCore.Helpers;
using Common.Service.Pager.Helper;
using Common.Service.Pager.Models;
using Microsoft.EntityFrameworkCore;

namespace Common.Service.Pager;

public static class PageExtension
{
    private const int DefaultPageNumber = 1;
    private const int DefaultPageSize = 10;

    /// <summary>
    /// AutoMapper maps only the Data list; the page number, size and total are copied unchanged.
    /// </summary>
    public static IPage<T1> MapPageList<T1, T2>(this IMapper mapper, IPage<T2> page)
    {
        return new Page<T1>()
        {
            Data = mapper.Map<IReadOnlyList<T1>>(page.Data),
            PageNumber = page.PageNumber,
            PageSize = page.PageSize,
            TotalCount = page.TotalCount
        };
    }

    /// <summary>
    /// Only Where and OrderFields go through MapperHelper; the sequences and scalar values are
    /// copied as they are.
    /// </summary>
    public static PageExpression<T1> MapPageExpression<T1, T2>(this PageExpression<T2> page)
    {
        return new PageExpression<T1>()
        {
            Search = page.Search,
            Where = MapperHelper.Map<Expression<Func<T1, bool>>>(page.Where),
            OrderFields = MapperHelper.MapList<Expression<Func<T1, object>>>(page.OrderFields),
            OrderSequences = page.OrderSequences,
            Number = page.Number,
            Size = page.Size,
            Count = page.Count
        };
    }

    /// <summary>
    /// Search and Count are copied, but GetPage applies only Where and the order lists, and the
    /// ToPage overloads compute their own total.
    /// </summary>
    public static PageExpression<T> GetPageExpression<T>(this Page page)
    {
        return new PageExpression<T>()
        {
            Search = page.Search,
            Where = ExpressionHelper<T>.ParserWheres(page.Where),
            OrderFields = ExpressionHelper<T>.ParserOrderField(page.Order),
            OrderSequences = ExpressionHelper<T>.ParserOrderSequence(page.Order),
            Number = page.Number,
            Size = page.Size,
            Count = page.Count
        };
    }

    public static IQueryable<T> GetWhere<T>(this IQueryable<T> source, Expression<Func<T, bool>> where)
    {
        return ExpressionHelper<T>.ParserWheres(source, where);
    }

    public static IQueryable<T> GetOrder<T>(this IQueryable<T> source,
        IEnumerable<Expression<Func<T, object>>> orderFields, IEnumerable<OrderSequence> orderSequences)
    {
        return ExpressionHelper<T>.ParserOrders(source, orderFields, orderSequences);
    }

    /// <summary>
    /// The filter is applied before the order keys, so the query reaches ParserOrders in an
    /// unordered form and the first key uses OrderBy.
    /// </summary>
    public static IQueryable<T> GetPage<T>(this IQueryable<T> source, PageExpression<T> page)
    {
        return source
            .GetWhere(page.Where)
            .GetOrder(page.OrderFields, page.OrderSequences);
    }

    public static IQueryable<T> GetPage<T>(this IQueryable<T> source, Page page)
    {
        return source.GetPage(page.GetPageExpression<T>());
    }

    public static IPage<T> ToPage<T>(this IQueryable<T> source, PageExpression<T> page)
    {
        return source.GetPage(page).ToPage(page.Number, page.Size);
    }

    public static IPage<T> ToPage<T>(this IQueryable<T> source, Page page)
    {
        return source.GetPage(page).ToPage(page.Number, page.Size);
    }

    /// <summary>
    /// These overloads pass no cancellation token, so the default one is used.
    /// </summary>
    public static Task<IPage<T>> ToPageAsync<T>(this IQueryable<T> source, PageExpression<T> page)
    {
        return source.GetPage(page).ToPageAsync(page.Number, page.Size);
    }

    public static Task<IPage<T>> ToPageAsync<T>(this IQueryable<T> source, Page page)
    {
        return source.GetPage(page).ToPageAsync(page.Number, page.Size);
    }

    /// <summary>
    /// Normalizes the paging values, counts the full filtered query, then fetches a single page.
    /// </summary>
    public static IPage<T> ToPage<T>(this IQueryable<T> source, int pageNumber, int pageSize)
    {
        NormalizePaging(ref pageNumber, ref pageSize);

        var totalCount = source.Count();
        // When no rows match, the data query is not run and only the paging values and a zero
        // total are set.
        if (totalCount == 0)
        {
            return new Page<T>()
            {
                PageNumber = pageNumber,
                PageSize = pageSize,
                TotalCount = 0
            };
        }

        // Page 3 with size 10 skips 20 rows and takes 10; a page past the last one returns no
        // items but still reports the real total.
        var skip = (pageNumber - 1) * pageSize;
        var items = source.Skip(skip).Take(pageSize).ToArray();

        return CreatePage(pageNumber, pageSize, totalCount, items);
    }

    public static async Task<IPage<T>> ToPageAsync<T>(this IQueryable<T> source, int pageNumber, int pageSize,
        CancellationToken cancellationToken = default)
    {
        NormalizePaging(ref pageNumber, ref pageSize);

        // ConfigureAwait(false) lets the continuations run without the caller's synchronization
        // context; the same token is passed to both the count query and the data query.
        var count = await source.CountAsync(cancellationToken).ConfigureAwait(false);
        if (count == 0)
        {
            return new Page<T>()
            {
                PageNumber = pageNumber,
                PageSize = pageSize,
                TotalCount = 0
            };
        }

        var skip = (pageNumber - 1) * pageSize;
        var items = await source.Skip(skip).Take(pageSize).ToArrayAsync(cancellationToken).ConfigureAwait(false);

        return CreatePage(pageNumber, pageSize, count, items);
    }

    /// <summary>
    /// Values of zero or less fall back to the defaults, so (0, -5) becomes page 1 with size 10.
    /// </summary>
    private static void NormalizePaging(ref int pageNumber, ref int pageSize)
    {
        if (pageNumber <= 0)
        {
            pageNumber = DefaultPageNumber;
        }

        if (pageSize <= 0)
        {
            pageSize = DefaultPageSize;
        }
    }

    private static Page<T> CreatePage<T>(int pageNumber, int pageSize, int totalCount, IReadOnlyList<T> items)
    {
        return new Page<T>()
        {
            PageNumber = pageNumber,
            PageSize = pageSize,
            TotalCount = totalCount,
            Data = items
        };
    }
}
