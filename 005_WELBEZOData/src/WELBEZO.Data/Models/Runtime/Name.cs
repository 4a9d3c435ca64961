namespace WELBEZO.Data.Models.Runtime
{
    /// <summary>
    /// 名称信息
    /// </summary>
    public sealed class Name
    {
        /// <summary>
        /// 文本
        /// </summary>
        public string Text { get; init; }

        /// <summary>
        /// 可见
        /// </summary>
        public bool Visible { get; init; } = true;

        /// <summary>
        /// 透明度
        /// </summary>
        public double GlobalAlpha { get; init; } = 1.0;

        /// <summary>
        /// 字体
        /// </summary>
        public string Font { get; init; } = "10px Arial";

        /// <summary>
        /// 边框色
        /// </summary>
        public string StrokeStyle { get; init; } = "#000000";

        /// <summary>
        /// 字体色
        /// </summary>
        public string FillStyle { get; init; } = "#000000";

        /// <summary>
        /// 坐标偏移
        /// </summary>
        public Point PointOffset { get; init; } = Point.Empty;

        /// <summary>
        /// Shared default instance: Text is null, Visible true, alpha 1.0, 10px Arial, black stroke
        /// and fill, zero offset. Init-only properties stop one holder's edits leaking to others.
        /// </summary>
        internal static Name Empty { get; } = new Name();
    }
}
