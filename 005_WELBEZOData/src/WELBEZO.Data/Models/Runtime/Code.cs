namespace WELBEZO.Data.Models.Runtime
{
    /// <summary>
    /// 表示小车或形状上的标签文本模型。
    /// </summary>
    public sealed class Code
    {
        /// <summary>
        /// 文本。
        /// </summary>
        public string? Text { get; init; }

        /// <summary>
        /// 绘制时是否显示文本。
        /// </summary>
        public bool Visible { get; init; } = true;

        /// <summary>
        /// 绘制时文本的透明度。
        /// </summary>
        public double GlobalAlpha { get; init; } = 1;

        /// <summary>
        /// 文本绘制时的字体。
        /// </summary>
        public string Font { get; init; } = "10px Arial";

        /// <summary>
        /// 文本绘制时的描边样式。
        /// </summary>
        public string StrokeStyle { get; init; } = "#000000";

        /// <summary>
        /// 文本绘制时的填充样式。
        /// </summary>
        public string FillStyle { get; init; } = "#000000";

        /// <summary>
        /// 文本的偏移坐标。
        /// </summary>
        public Point PointOffset { get; init; } = Point.Empty;

        /// <summary>
        /// 初始化 <see cref="Code"/> 类型的空实例。
        /// </summary>
        internal static Code Empty { get; } = new();
    }
}
