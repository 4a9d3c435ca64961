using Common.Service.Pager;
using System;
using System.Collections.Generic;

namespace Common.Service.Pager
{
    /// <summary>
    /// 分页
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class Page<T> : IPage<T>
    {
        /// <summary>
        /// 空分页
        /// </summary>
        public static readonly IPage<T> Empty = new Page<T>();

        /// <summary>
        /// 数据
        /// </summary>
        public IReadOnlyList<T> Data
        {
            get => _data;
            set
            {
                // Null is ignored, so Data is never null and Count and the indexer can read it
                // directly.
                if (value is null) return;

                _data = value;
            }
        }

        /// <summary>
        /// 当前页码
        /// </summary>
        public int PageNumber
        {
            get => _pageNumber;
            set
            {
                // Page numbers are 1-based; zero or negative values are dropped and the previous
                // number stays.
                if (value <= 0) return;

                _pageNumber = value;
            }
        }

        /// <summary>
        /// 每页数量
        /// </summary>
        public int PageSize
        {
            get => _pageSize;
            set
            {
                // Rejecting zero or negative sizes keeps PageCount's divisor positive; e.g. 25
                // items at size 10 give (25 + 9) / 10 = 3 pages.
                if (value <= 0) return;

                _pageSize = value;
            }
        }

        /// <summary>
        /// 总数
        /// </summary>
        public int TotalCount
        {
            get => _totalCount;
            set
            {
                // Negative totals are dropped; zero is kept and makes PageCount 0.
                if (value < 0) return;

                _totalCount = value;
            }
        }

        /// <summary>
        /// 页数
        /// </summary>
        public int PageCount => (_totalCount + _pageSize - 1) / _pageSize;

        /// <summary>
        /// 数据总条数
        /// </summary>
        public int Count => Data.Count;

        #region 实现方法

        /// <summary>
        /// 数据
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public T this[int index] => Data[index];

        #endregion

        /// <summary>
        /// 数据
        /// </summary>
        private IReadOnlyList<T> _data = Array.Empty<T>();

        /// <summary>
        /// 当前页码
        /// </summary>
        private int _pageNumber = 1;

        /// <summary>
        /// 每页数量
        /// </summary>
        private int _pageSize = 10;

        /// <summary>
        /// 总数
        /// </summary>
        private int _totalCount = 0;
    }
}
