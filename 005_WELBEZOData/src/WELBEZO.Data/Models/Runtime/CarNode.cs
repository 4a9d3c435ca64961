namespace WELBEZO.Data.Models.Runtime
{
    /// <summary>
    /// 表示小车当前所经过的节点模型。
    /// </summary>
    public class CarNode
    {
        /// <summary>
        /// 节点编号。
        /// </summary>
        public required string Id { get; init; }

        /// <summary>
        /// 节点类型。
        /// </summary>
        public string? Type { get; init; }

        /// <summary>
        /// 小车在当前节点上的进度值。
        /// </summary>
        public double Process { get; init; }
    }
}
