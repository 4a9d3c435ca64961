/*
 * View of one result page with paging position and totals; only TotalCount is settable, and T is
 * covariant.
 */
namespace Common.Service.Pager;

public interface IPage<out T>
{
    #region Prop

    public IReadOnlyList<T> Data { get; }
    public int Count { get; }

    public int PageNumber { get; }
    public int PageSize { get; }

    public int TotalCount { get; set; }
    public int PageCount { get; }

    #endregion
}
