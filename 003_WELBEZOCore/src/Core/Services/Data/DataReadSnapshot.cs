namespace WELBEZO.Core.Services.Data
{
    /// <summary>
    /// Data 只读快照（版本化）。
    /// 责任：
    /// 1) 承载 Data 高频读取的完整一致数据集；
    /// 2) 使用数组快照 + 字典索引，保证读侧时序一致性；
    /// 3) 重建后整体原子切换。
    /// </summary>
    public sealed record DataReadSnapshot
    {
        /// <summary>
        /// 快照装配构造函数。
        /// version 为快照版本号。
        /// monitorVersion 未传入时与 version 相同。
        /// </summary>
        internal DataReadSnapshot(long version
                                , StaticReadSnapshotSegment staticSnapshot
                                , RuntimeReadSnapshotSegment runtimeSnapshot
                                , long? monitorVersion = null)
        {
            Version = version;
            MonitorVersion = monitorVersion.GetValueOrDefault(version);
            _staticSnapshot = staticSnapshot;
            _runtimeSnapshot = runtimeSnapshot;
        }

        /// <summary>
        /// 空快照（版本号 0）。
        /// </summary>
        internal static DataReadSnapshot Empty { get; } = new DataReadSnapshot(0L, StaticReadSnapshotSegment.Empty, RuntimeReadSnapshotSegment.Empty);

        private readonly StaticReadSnapshotSegment _staticSnapshot;
        private readonly RuntimeReadSnapshotSegment _runtimeSnapshot;

        public long Version { get; }
        /// <summary>
        /// Monitor 完整 apply 版本。独立于 Version，避免静态 catalog 被误报为 runtime/monitor 更新。
        /// </summary>
        public long MonitorVersion { get; }
        internal StaticReadSnapshotSegment Static => _staticSnapshot;
        public IReadOnlyList<WELBEZO.Data.Models.Base.Map> Maps => _staticSnapshot.Maps; 
        public IReadOnlyDictionary<string, WELBEZO.Data.Models.Base.Map> MapById => _staticSnapshot.MapById; 
        public IReadOnlyList<WELBEZO.Data.Models.Base.Zone> Zones => _staticSnapshot.Zones;
        public IReadOnlyList<WELBEZO.Data.Models.Base.Node> Nodes => _staticSnapshot.Nodes;
        public IReadOnlyList<WELBEZO.Data.Models.Base.Edge> Edges => _staticSnapshot.Edges;
        public IReadOnlyList<WELBEZO.Data.Models.Data.Car> Cars => _runtimeSnapshot.Cars;
        /// <summary>
        /// Enable=true 且 IsObsolete=false 的车辆数组。
        /// 这是 runtime 已显示给 Core/业务层的业务视图；preview 不能跳过这一层。
        /// </summary>
        public IReadOnlyList<WELBEZO.Data.Models.Data.Car> EnabledCars => _runtimeSnapshot.EnabledCars; 
        /// <summary>
        /// 可派车车辆数组：Enable=true 且 IsObsolete=false 且 DispatchMode 为 AutoJob/MaintainJob。
        /// 调度派发和 Agvl TryAssignJob 应优先只看这个列表，不再重复做 Enable/IsObsolete 判断。
        /// </summary>
        public IReadOnlyList<WELBEZO.Data.Models.Data.Car> DispatchableCars => _runtimeSnapshot.DispatchableCars;
        public IReadOnlyList<WELBEZO.Data.Models.Data.Standby> Standbys => _staticSnapshot.Standbys;
        public IReadOnlyList<WELBEZO.Data.Models.Data.Charge> Charges => _staticSnapshot.Charges;
        public IReadOnlyList<WELBEZO.Data.Models.Data.Avoid> Avoids => _staticSnapshot.Avoids;
        public IReadOnlyList<WELBEZO.Data.Models.Flow.TaskTemplate> TaskTemplates => _staticSnapshot.TaskTemplates;
        public IReadOnlyList<WELBEZO.Data.Models.Instant.CarInstantAction> CarInstantActions => _runtimeSnapshot.CarInstantActions;
        public IReadOnlyList<WELBEZO.Data.Models.Flow.TaskInstance> TaskInstances => _runtimeSnapshot.TaskInstances;
        public IReadOnlyList<WELBEZO.Data.Models.Data.CarTraffic> CarTraffics => _runtimeSnapshot.CarTraffics;
        /// <summary>
        /// 配送类任务实例数组。
        /// 由 TaskInstances 投影得到，只包含 TaskType=Distribute 的任务。
        /// 当前阶段它是 Runtime snapshot 的辅助投影，不单独触发版本号。
        /// </summary>
        public IReadOnlyList<WELBEZO.Data.Models.Flow.TaskInstance> DistributeTaskInstances => _runtimeSnapshot.DistributeTaskInstances; 
        /// <summary>
        /// 当前活跃交通数组。
        /// 这是 CarTraffics 的业务过滤视图，只保留 RUNNING / HOLD 的交通关系。
        /// </summary>
        public IReadOnlyList<WELBEZO.Data.Models.Data.CarTraffic> ActiveCarTraffics => _runtimeSnapshot.ActiveCarTraffics;
        public IReadOnlyDictionary<string, WELBEZO.Data.Models.Base.Zone> ZoneById => _staticSnapshot.ZoneById;
        public IReadOnlyDictionary<string, WELBEZO.Data.Models.Base.Node> NodeById => _staticSnapshot.NodeById;
        public System.Collections.Generic.IReadOnlyDictionary<string, WELBEZO.Data.Models.Base.Node> NodeByCode => _staticSnapshot.NodeByCode;
        public IReadOnlyDictionary<string, WELBEZO.Data.Models.Base.Edge> EdgeById => _staticSnapshot.EdgeById;
        public System.Collections.Generic.IReadOnlyDictionary<string, WELBEZO.Data.Models.Base.Edge> EdgeByCode => _staticSnapshot.EdgeByCode;
        public IReadOnlyDictionary<string, WELBEZO.Data.Models.Data.Car> CarById => _runtimeSnapshot.CarById;
        public IReadOnlyDictionary<string, WELBEZO.Data.Models.Data.Car> CarByCode => _runtimeSnapshot.CarByCode;
        public System.Collections.Generic.IReadOnlyDictionary<string, WELBEZO.Data.Models.Data.Car> CarBySerialNumber => _runtimeSnapshot.CarBySerialNumber;
        public IReadOnlyDictionary<string, WELBEZO.Data.Models.Data.Standby> StandbyById => _staticSnapshot.StandbyById;
        public IReadOnlyDictionary<string, WELBEZO.Data.Models.Data.Charge> ChargeById => _staticSnapshot.ChargeById;
        public IReadOnlyDictionary<string, WELBEZO.Data.Models.Data.Avoid> AvoidById => _staticSnapshot.AvoidById;
        public IReadOnlyDictionary<string, WELBEZO.Data.Models.Flow.TaskTemplate> TaskTemplateById => _staticSnapshot.TaskTemplateById;
        public System.Collections.Generic.IReadOnlyDictionary<string, WELBEZO.Data.Models.Flow.TaskTemplate> TaskTemplateByCode => _staticSnapshot.TaskTemplateByCode;

        /// <summary>
        /// 节点ID -> 以该节点为起点的出边数组。
        /// PathGraph 只读取这个索引来构建上层路径图，禁止逐条扫描 EdgeById.Values。
        /// </summary>
        public IReadOnlyDictionary<string, IReadOnlyList<WELBEZO.Data.Models.Base.Edge>> EdgeOutByNodeId => _staticSnapshot.EdgeOutByNodeId;

        public IReadOnlyList<WELBEZO.Data.Models.Record.Diary> CarDiaries => _runtimeSnapshot.CarDiaries;
        public IReadOnlyList<WELBEZO.Data.Models.Record.Alarm> CarAlarms => _runtimeSnapshot.CarAlarms;
    }
}
