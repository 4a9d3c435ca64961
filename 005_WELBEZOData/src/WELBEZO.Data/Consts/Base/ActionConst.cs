namespace WELBEZO.Data.Consts.Base;

/// <summary>
/// 动作常量.
/// </summary>
public class ActionConst
{
    /// <summary>
    /// 阻塞类型.
    /// </summary>
    public class BlockingType
    {
        /// <summary>
        /// 非阻塞.
        /// </summary>
        public const string NONE = "NONE";

        /// <summary>
        /// 软阻塞.
        /// </summary>
        public const string SOFT = "SOFT";

        /// <summary>
        /// 硬阻塞.
        /// </summary>
        public const string HARD = "HARD";
    }
}
