using System;

namespace WELBEZO.Data.Consts.Data;

/// <summary>
/// 车辆节点常量.
/// </summary>
public class CarNodeConst
{
    /// <summary>
    /// 类型.
    /// </summary>
    public class Type
    {
        /// <summary>
        /// 上一个节点.
        /// </summary>
        public const string Prev = "Prev";

        /// <summary>
        /// 当前节点.
        /// </summary>
        public const string Curr = "Curr";

        /// <summary>
        /// 下一个节点.
        /// </summary>
        public const string Next = "Next";
    }
}
