namespace WELBEZO.Data.Models.Runtime
{
    /// <summary>
    /// 大小
    /// </summary>
    public sealed class Size
    {
        /// <summary>
        /// 宽度
        /// </summary>
        public double W { get; init; } = 0;

        /// <summary>
        /// 高度
        /// </summary>
        public double H { get; init; } = 0;

        /// <summary>
        /// Shared zero-width, zero-height instance; init-only properties keep it fixed.
        /// </summary>
        internal static Size Empty { get; } = new Size();
    }
}
