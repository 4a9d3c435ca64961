/*
 * Typed form of Page for entity T, with filters and sort keys already built as expression trees;
 * OrderFields and OrderSequences pair by index.
 */
using System.Linq.Expressions;

namespace Common.Service.Pager.Models;

public class PageExpression<T>
{
    public string? Search { get; set; }

    public Expression<Func<T, bool>>? Where { get; set; } = null;

    public IEnumerable<Expression<Func<T, object>>>? OrderFields { get; set; } = null;

    public IEnumerable<OrderSequence>? OrderSequences { get; set; } = null;

    public int Number { get; set; }

    public int Size { get; set; }

    public int Count { get; set; }
}
