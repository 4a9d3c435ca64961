namespace WELBEZO.Data.Models.Runtime
{
    /// <summary>
    /// 运行态监控快照（SnapshotJson 根对象）/ runtime monitor snapshot, root of SnapshotJson
    /// </summary>
    public sealed record Snapshot
    {
        /// <summary>
        /// 版本
        /// </summary>
        public long Version { get; init; }

        /// <summary>
        /// 快照时间（Unix 毫秒）
        /// </summary>
        public long AtUnixMs { get; init; }

        /// <summary>
        /// 地图
        /// </summary>
        public IReadOnlyList<Map> Maps { get; init; } = [];

        /// <summary>
        /// 车辆
        /// </summary>
        public IReadOnlyList<Car> Cars { get; init; } = [];

        /// <summary>
        /// 报警
        /// </summary>
        public IReadOnlyList<Alarm> Alarms { get; init; } = [];

        /// <summary>
        /// 健康状态
        /// </summary>
        public Health Health { get; init; }

        /// <summary>
        /// 监控状态
        /// </summary>
        public Monitor Monitor { get; init; }
    }
}
