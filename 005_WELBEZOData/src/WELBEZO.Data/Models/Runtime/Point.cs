namespace WELBEZO.Data.Models.Runtime
{
    /// <summary>
    /// 坐标
    /// </summary>
    public sealed class Point
    {
        /// <summary>
        /// X 坐标
        /// </summary>
        public double X { get; init; }

        /// <summary>
        /// Y 坐标
        /// </summary>
        public double Y { get; init; }

        /// <summary>
        /// Shared origin (0, 0), reused as default; init-only properties keep it fixed.
        /// </summary>
        internal static Point Empty { get; } = new Point();
    }
}
