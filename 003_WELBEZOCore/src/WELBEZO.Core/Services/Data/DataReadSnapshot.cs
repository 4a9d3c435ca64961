/*
 * Bundles one static segment (maps, zones, nodes, edges, standbys, charges, avoids, task templates
 * and their lookup indexes) and one runtime segment (cars, task instances, traffic, instant
 * actions, diaries, alarms) under a version number. Every public list and dictionary is a
 * pass-through to one of the two segments, so readers holding a single instance always see the
 * same pair of segments. The constructor is internal, so only code in the same assembly can
 * assemble a snapshot. Equality generated for the record compares the two segment fields along
 * with Version and MonitorVersion.
 */
namespace WELBEZO.Core.Services.Data
{
    using Models = WELBEZO.Data.Models;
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
            // A null monitorVersion falls back to version: new(5, s, r) gives MonitorVersion 5,
            // while new(5, s, r, 3) keeps 3, so the two numbers can diverge when only one side
            // advances.
            MonitorVersion = monitorVersion.GetValueOrDefault(version);
            _staticSnapshot = staticSnapshot;
            _runtimeSnapshot = runtimeSnapshot;
        }

        /// <summary>
        /// 空快照（版本号 0）。
        /// </summary>
        internal static DataReadSnapshot Empty { get; } = new DataReadSnapshot(0L, StaticReadSnapshotSegment.Empty, RuntimeReadSnapshotSegment.Empty);

        /// <summary>
        /// Both segment fields are readonly and set only in the constructor, so an instance never
        /// swaps its segments after creation.
        /// </summary>
        private readonly StaticReadSnapshotSegment _staticSnapshot;
        private readonly RuntimeReadSnapshotSegment _runtimeSnapshot;

        public long Version { get; }
        /// <summary>
        /// Monitor 完整 apply 版本。独立于 Version，避免静态 catalog 被误报为 runtime/monitor 更新。
        /// </summary>
        public long MonitorVersion { get; }
        /// <summary>
        /// Exposes the whole static segment to code in the same assembly, not just the members
        /// forwarded below.
        /// </summary>
        internal StaticReadSnapshotSegment Static => _staticSnapshot;
        /// <summary>
        /// Map, zone, node and edge lists read from the static segment; each getter forwards on
        /// every call instead of copying, so the data lives only in the segment.
        /// </summary>
        public IReadOnlyList<Models.Base.Map> Maps => _staticSnapshot.Maps; 
        public IReadOnlyDictionary<string, Models.Base.Map> MapById => _staticSnapshot.MapById; 
        public IReadOnlyList<Models.Base.Zone> Zones => _staticSnapshot.Zones;
        public IReadOnlyList<Models.Base.Node> Nodes => _staticSnapshot.Nodes;
        public IReadOnlyList<Models.Base.Edge> Edges => _staticSnapshot.Edges;
        /// <summary>
        /// Cars is the full runtime list; EnabledCars and DispatchableCars below are narrower views
        /// taken from the same runtime segment.
        /// </summary>
        public IReadOnlyList<Models.Data.Car> Cars => _runtimeSnapshot.Cars;
        /// <summary>
        /// Enable=true 且 IsObsolete=false 的车辆数组。
        /// 这是 runtime 已显示给 Core/业务层的业务视图；preview 不能跳过这一层。
        /// </summary>
        public IReadOnlyList<Models.Data.Car> EnabledCars => _runtimeSnapshot.EnabledCars; 
        /// <summary>
        /// 可派车车辆数组：Enable=true 且 IsObsolete=false 且 DispatchMode 为 AutoJob/MaintainJob。
        /// 调度派发和 Agvl TryAssignJob 应优先只看这个列表，不再重复做 Enable/IsObsolete 判断。
        /// </summary>
        public IReadOnlyList<Models.Data.Car> DispatchableCars => _runtimeSnapshot.DispatchableCars;
        /// <summary>
        /// Standbys, charges, avoids and task templates come from the static segment even though
        /// some share the Data model namespace with Cars.
        /// </summary>
        public IReadOnlyList<Models.Data.Standby> Standbys => _staticSnapshot.Standbys;
        public IReadOnlyList<Models.Data.Charge> Charges => _staticSnapshot.Charges;
        public IReadOnlyList<Models.Data.Avoid> Avoids => _staticSnapshot.Avoids;
        public IReadOnlyList<Models.Flow.TaskTemplate> TaskTemplates => _staticSnapshot.TaskTemplates;
        /// <summary>
        /// Instant actions, task instances and car traffic come from the runtime segment, the same
        /// one behind Cars.
        /// </summary>
        public IReadOnlyList<Models.Instant.CarInstantAction> CarInstantActions => _runtimeSnapshot.CarInstantActions;
        public IReadOnlyList<Models.Flow.TaskInstance> TaskInstances => _runtimeSnapshot.TaskInstances;
        public IReadOnlyList<Models.Data.CarTraffic> CarTraffics => _runtimeSnapshot.CarTraffics;
        /// <summary>
        /// 配送类任务实例数组。
        /// 由 TaskInstances 投影得到，只包含 TaskType=Distribute 的任务。
        /// 当前阶段它是 Runtime snapshot 的辅助投影，不单独触发版本号。
        /// </summary>
        public IReadOnlyList<Models.Flow.TaskInstance> DistributeTaskInstances => _runtimeSnapshot.DistributeTaskInstances; 
        /// <summary>
        /// 当前活跃交通数组。
        /// 这是 CarTraffics 的业务过滤视图，只保留 RUNNING / HOLD 的交通关系。
        /// </summary>
        public IReadOnlyList<Models.Data.CarTraffic> ActiveCarTraffics => _runtimeSnapshot.ActiveCarTraffics;
        /// <summary>
        /// Id and code dictionaries are separate indexes held by the static segment; a lookup by
        /// code does not go through the id dictionary.
        /// </summary>
        public IReadOnlyDictionary<string, Models.Base.Zone> ZoneById => _staticSnapshot.ZoneById;
        public IReadOnlyDictionary<string, Models.Base.Node> NodeById => _staticSnapshot.NodeById;
        public System.Collections.Generic.IReadOnlyDictionary<string, Models.Base.Node> NodeByCode => _staticSnapshot.NodeByCode;
        public IReadOnlyDictionary<string, Models.Base.Edge> EdgeById => _staticSnapshot.EdgeById;
        public System.Collections.Generic.IReadOnlyDictionary<string, Models.Base.Edge> EdgeByCode => _staticSnapshot.EdgeByCode;
        /// <summary>
        /// Car lookups by id, code and serial number are all held by the runtime segment, so they
        /// match the Cars list of the same snapshot.
        /// </summary>
        public IReadOnlyDictionary<string, Models.Data.Car> CarById => _runtimeSnapshot.CarById;
        public IReadOnlyDictionary<string, Models.Data.Car> CarByCode => _runtimeSnapshot.CarByCode;
        public System.Collections.Generic.IReadOnlyDictionary<string, Models.Data.Car> CarBySerialNumber => _runtimeSnapshot.CarBySerialNumber;
        /// <summary>
        /// Standby, charge, avoid and template indexes come from the static segment.
        /// </summary>
        public IReadOnlyDictionary<string, Models.Data.Standby> StandbyById => _staticSnapshot.StandbyById;
        public IReadOnlyDictionary<string, Models.Data.Charge> ChargeById => _staticSnapshot.ChargeById;
        public IReadOnlyDictionary<string, Models.Data.Avoid> AvoidById => _staticSnapshot.AvoidById;
        public IReadOnlyDictionary<string, Models.Flow.TaskTemplate> TaskTemplateById => _staticSnapshot.TaskTemplateById;
        public System.Collections.Generic.IReadOnlyDictionary<string, Models.Flow.TaskTemplate> TaskTemplateByCode => _staticSnapshot.TaskTemplateByCode;

        /// <summary>
        /// 节点ID -> 以该节点为起点的出边数组。
        /// PathGraph 只读取这个索引来构建上层路径图，禁止逐条扫描 EdgeById.Values。
        /// </summary>
        public IReadOnlyDictionary<string, IReadOnlyList<Models.Base.Edge>> EdgeOutByNodeId => _staticSnapshot.EdgeOutByNodeId;

        /// <summary>
        /// Car diaries and alarms are forwarded from the runtime segment like the other car data.
        /// </summary>
        public IReadOnlyList<Models.Record.Diary> CarDiaries => _runtimeSnapshot.CarDiaries;
        public IReadOnlyList<Models.Record.Alarm> CarAlarms => _runtimeSnapshot.CarAlarms;
    }
}
