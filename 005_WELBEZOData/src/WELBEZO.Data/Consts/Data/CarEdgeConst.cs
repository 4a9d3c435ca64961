namespace WELBEZO.Data.Consts.Data;

/// <summary>
/// 车辆边常量.
/// </summary>
public class CarEdgeConst
{
    /// <summary>
    /// 类型.
    /// </summary>
    public class Type
    {
        /// <summary>
        /// 上一条边.
        /// </summary>
        public const string Prev = "Prev";

        /// <summary>
        /// 当前边.
        /// </summary>
        public const string Curr = "Curr";

        /// <summary>
        /// 下一条边.
        /// </summary>
        public const string Next = "Next";
    }
}
