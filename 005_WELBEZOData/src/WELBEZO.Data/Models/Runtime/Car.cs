namespace WELBEZO.Data.Models.Runtime
{
    /// <summary>
    /// 表示小车的运行状态模型。
    /// </summary>
    public sealed class Car
    {
        /// <summary>
        /// 小车编号。
        /// </summary>
        public required string Code { get; init; }

        /// <summary>
        /// 小车当前所处或最近到达的节点编号。
        /// </summary>
        public string? CurrNodeCode { get; init; }

        /// <summary>
        /// 电池电量或电池状态标识。
        /// </summary>
        public double Battery { get; init; }

        /// <summary>
        /// 小车当前状态。
        /// </summary>
        public string? CurrState { get; init; }

        /// <summary>
        /// 小车是否处于正常状态。
        /// </summary>
        public bool IsNormal { get; init; }

        /// <summary>
        /// 小车是否在线。
        /// </summary>
        public bool IsOnline { get; init; }

        /// <summary>
        /// 小车当前等待原因。
        /// </summary>
        public string? WaitReason { get; init; }

        /// <summary>
        /// 小车恢复状态或恢复标识。
        /// </summary>
        public string? RecoveryState { get; init; }

        /// <summary>
        /// 充电状态。
        /// </summary>
        public required string Charge { get; init; }

        /// <summary>
        /// 状态缓存。
        /// </summary>
        public string? State { get; init; }

        /// <summary>
        /// 运行数据时间戳，单位为 Unix 毫秒。
        /// </summary>
        public long RuntimeAtUnixMs { get; init; }

        /// <summary>
        /// 运行数据应用耗时，单位为毫秒。
        /// </summary>
        public double RuntimeApplyMs { get; init; }
    }
}
