using System.Collections.Immutable;
namespace WELBEZO.Data.Models.Runtime
{
    /// <summary>
    /// 表示小车或形状的基本运行图形模型。
    /// </summary>
    public sealed class Base
    {
        /// <summary>
        /// 小车或形状的旋转角度。
        /// </summary>
        public double Rotate { get; init; }

        /// <summary>
        /// 坐标点。
        /// </summary>
        public Point Point { get; init; } = Point.Empty;

        /// <summary>
        /// 小车或形状的尺寸。
        /// </summary>
        public Size Size { get; init; } = Size.Empty;

        /// <summary>
        /// 小车当前所经过的边集合。
        /// </summary>
        public ImmutableArray<CarEdge> CarEdges { get; init; } = ImmutableArray<CarEdge>.Empty;

        /// <summary>
        /// 小车当前所经过的节点集合。
        /// </summary>
        public ImmutableArray<CarNode> CarNodes { get; init; } = ImmutableArray<CarNode>.Empty;

        /// <summary>
        /// 初始化 <see cref="Base"/> 类型的空实例。
        /// </summary>
        internal static Base Empty { get; } = new();
    }
}
