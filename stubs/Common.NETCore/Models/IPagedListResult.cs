// 替身: 代替制造商的 Common.NETCore 库中的 Models.IPagedListResult / stand-in for the maker's Common.NETCore library: Models.IPagedListResult
namespace Common.NETCore.Models;

/// <summary>分页结果 / one page of a list</summary>
public interface IPagedListResult<T>
{
    #region Prop

    /// <summary>数据 / the items of this page</summary>
    IReadOnlyList<T> Data { get; }

    /// <summary>当前页码 (从 1 开始) / page number, from 1</summary>
    int PageNumber { get; }

    /// <summary>每页数量 / page size</summary>
    int PageSize { get; }

    /// <summary>总数 / number of items in all pages</summary>
    int TotalCount { get; }

    /// <summary>页数 / number of pages</summary>
    int PageCount { get; }

    #endregion
}
