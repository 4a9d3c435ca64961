namespace WELBEZO.Data.Models.Runtime
{
    /// <summary>
    /// 表示小车当前所经过的边模型。
    /// </summary>
    public class CarEdge
    {
        /// <summary>
        /// 边编号。
        /// </summary>
        public required string Id { get; init; }

        /// <summary>
        /// 边类型。
        /// </summary>
        public string? Type { get; init; }

        /// <summary>
        /// 小车在当前边上的进度值。
        /// </summary>
        public double Process { get; init; }
    }
}
