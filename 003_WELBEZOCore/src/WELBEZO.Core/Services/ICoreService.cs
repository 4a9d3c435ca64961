using Common.Frame.Dtos.Frame;
using WELBEZO.Core.Services.Data;
using WELBEZO.Core.Services.Routes;
using WELBEZO.Core.Services.Traffics;
using WELBEZO.Data.Dtos.Data;
using WELBEZO.Data.Dtos.Flow;
using WELBEZO.Data.Dtos.Instant;
using WELBEZO.Data.Dtos.Record;
using WELBEZO.Data.Dtos.Setting;
using WELBEZO.Data.Models.Base;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Flow;
using WELBEZO.Data.Models.Instant;
using WELBEZO.Data.Models.Record;

namespace WELBEZO.Core.Services
{
    /// <summary>
    /// The core state service. It holds the maps, zones, nodes, edges, cars, standby/charge/avoid
    /// positions, task instances and traffic records, and serves lookups, route planning, occupancy
    /// queries, task distribution and lifecycle hooks over them. Access goes through the core
    /// read/write lock (ReadLock/WriteLock), which is documented as non-reentrant.
    /// BeginTaskConstraintScope and BeginRuntimeStateBatch are documented to apply only to the
    /// current async flow. It is IAsyncDisposable, so owners should await DisposeAsync rather than
    /// drop it.
    /// </summary>
    public interface ICoreService : IAsyncDisposable
    {
        /// <summary>
        /// 锁计数
        /// </summary>
        int LockCount { get; set; }

        /// <summary>
        /// 通用参数集合
        /// </summary>
        List<ConfigDto> Configs { get; set; }
        /// <summary>
        /// 配置数据
        /// </summary>
        ConfigDataDto ConfigData { get; set; }

        /// <summary>
        /// 配置数据&状态数据版本号。
        /// </summary>
        long DataVersion { get; }

        /// <summary>
        /// 当前协程是否持有核心读写锁。
        /// </summary>
        bool IsCoreLockHeld { get; }

        /// <summary>
        /// 所有地图
        /// </summary>
        IReadOnlyList<Map> MapList { get; }
        /// <summary>
        /// 所有区域
        /// </summary>
        IReadOnlyList<Zone> ZoneList { get; }
        /// <summary>
        /// 所有节点
        /// </summary>
        IReadOnlyList<Node> NodeList { get; }
        /// <summary>
        /// 所有边
        /// </summary>
        IReadOnlyList<Edge> EdgeList { get; }

        /// <summary>
        /// 所有车辆(包括未启用车辆)
        /// </summary>
        IReadOnlyList<Car> CarAllList { get; }
        /// <summary>
        /// 所有车辆
        /// </summary>
        IReadOnlyList<Car> CarList { get; }


        /// <summary>
        /// 所有待机位
        /// </summary>
        IReadOnlyList<Standby> StandbyList { get; }
        /// <summary>
        /// 所有充电桩
        /// </summary>
        IReadOnlyList<Charge> ChargeList { get; }
        /// <summary>
        /// 所有规避位
        /// </summary>
        IReadOnlyList<Avoid> AvoidList { get; }

        /// <summary>
        /// 所有任务单模板
        /// </summary>
        IReadOnlyList<TaskTemplate> TaskTemplateList { get; }
        /// <summary>
        /// 所有车辆瞬时动作
        /// </summary>
        IReadOnlyList<CarInstantAction> CarInstantActionList { get; }
        /// <summary>
        /// 所有任务单
        /// </summary>
        IReadOnlyList<TaskInstance> TaskInstanceList { get; }
        /// <summary>
        /// 所有车间交通管理
        /// </summary>
        IReadOnlyList<CarTraffic> CarTrafficList { get; }
        /// <summary>
        /// 键值 地图Dict
        /// </summary>
        IReadOnlyDictionary<string, Map> MapDict { get; }
        /// <summary>
        /// 键值 区域Dict
        /// </summary>
        IReadOnlyDictionary<string, Zone> ZoneDict { get; }
        /// <summary>
        /// 键值 节点Dict
        /// </summary>
        IReadOnlyDictionary<string, Node> NodeDict { get; }
        /// <summary>
        /// 键值 边Dict
        /// </summary>
        IReadOnlyDictionary<string, Edge> EdgeDict { get; }
        /// <summary>
        /// 键值 车辆Dict
        /// </summary>
        IReadOnlyDictionary<string, Car> CarDict { get; }

        /// <summary>
        /// 键值 待机位Dict
        /// </summary>
        IReadOnlyDictionary<string, Standby> StandbyDict { get; }
        /// <summary>
        /// 键值 充电桩Dict
        /// </summary>
        IReadOnlyDictionary<string, Charge> ChargeDict { get; }
        /// <summary>
        /// 键值 规避位Dict
        /// </summary>
        IReadOnlyDictionary<string, Avoid> AvoidDict { get; }

        /// <summary>
        /// 键值 后续边集合Dict
        /// Key: 前一条边的 KeyValue
        /// Value: 后续边集合（边的末节点 KeyValue == Key 对应边的起始节点KeyValue）
        /// </summary>
        IReadOnlyDictionary<string, IReadOnlyList<Edge>> EdgeOutDict { get; }

        /// <summary>
        /// 车辆日志列表
        /// </summary>
        IReadOnlyList<Diary> CarDiaryList { get; }
        /// <summary>
        /// 车辆告警列表
        /// </summary>
        IReadOnlyList<Alarm> CarAlarmList { get; }

        /// <summary>
        /// 已派发但还未创建执行态的任务单
        /// </summary>
        IReadOnlyList<TaskInstance> DistributeTaskInstanceList { get; }
        /// <summary>
        /// 未完成的交通管理
        /// </summary>
        IReadOnlyList<CarTraffic> NotFinishCarTrafficList { get; }

        /// <summary>
        /// 初始化
        /// </summary>
        /// <returns></returns>
        Task InitializeAsync(CancellationToken cancellationToken = default);

        /// <summary>
        /// 读锁（保持非可重入语义）
        /// </summary>
        void ReadLock(Action action);
        /// <summary>
        /// Generic form of ReadLock. The "non-reentrant" note above applies here too: func must not
        /// call ReadLock or WriteLock again on the same async flow. Check IsCoreLockHeld first when
        /// the caller may already hold the core lock. Whatever func returns is passed back to the
        /// caller.
        /// </summary>
        T ReadLock<T>(Func<T> func);
        /// <summary>
        /// 写锁（保持非可重入语义）
        /// </summary>
        void WriteLock(Action action);
        /// <summary>
        /// Generic form of WriteLock, with the same non-reentrant rule: func must not open another
        /// read or write lock on the same async flow. RefreshOccupyAndTraffic is documented to run
        /// in the write-lock build phase, so it belongs inside a call like this one. It must not be
        /// called from a read lock.
        /// </summary>
        T WriteLock<T>(Func<T> func);

        /// <summary>
        /// 任务单约束模式作用域（当前协程/异步逻辑内生效）。
        /// </summary>
        IDisposable BeginTaskConstraintScope(bool enabled);
        /// <summary>
        /// 运行态快照延后刷新作用域（当前协程/异步逻辑内生效）。
        /// </summary>
        IDisposable BeginRuntimeStateBatch();


        /// <summary>
        /// 获取读取视图入口
        /// </summary>
        CoreReadView GetReadView();
        /// <summary>
        /// 获取车辆读取视图（GetReadView().Car）
        /// </summary>
        CarReadView GetCarReadView(string key);
        /// <summary>
        /// 获取任务单读取视图（GetReadView().TaskInstance）
        /// </summary>
        TaskInstanceReadView GetTaskInstanceReadView(string key, bool includeChildren = true);
        /// <summary>
        /// 获取区域读取视图（GetReadView().Zone）
        /// </summary>
        ZoneReadView GetZoneReadView(string key);
        /// <summary>
        /// 获取数据读取快照（一次读取聚合）
        /// </summary>
        DataReadSnapshot GetDataReadSnapshot();

        /// <summary>
        /// 根据键值获取车辆数据
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        Car? FindCarByKey(string key);
        /// <summary>
        /// 根据键值获取节点数据
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        Node? FindNodeByKey(string key);
        /// <summary>
        /// 根据键值获取边数据
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        Edge? FindEdgeByKey(string key);
        /// <summary>
        /// 根据键值获取任务单模板数据
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        TaskTemplate? FindTaskTemplateByKey(string key);
        /// <summary>
        /// 根据键值获取地图数据
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        Map? FindMapByKey(string key);
        /// <summary>
        /// 根据键值获取区域数据
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        Zone? FindZoneByKey(string key);
        /// <summary>
        /// 根据键值获取待机位数据
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        Standby? FindStandbyByKey(string key);
        /// <summary>
        /// 根据键值获取充电桩数据
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        Charge? FindChargeByKey(string key);
        /// <summary>
        /// 根据键值获取规避位数据
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        Avoid? FindAvoidByKey(string key);
        /// <summary>
        /// 根据键值获取任务单数据
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        TaskInstance? FindTaskInstanceByKey(string key);
        /// <summary>
        /// 根据键值获取车辆瞬时动作数据
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        CarInstantAction? FindCarInstantActionById(string id);
        /// <summary>
        /// 根据键值获取车辆瞬时动作参数数据
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        CarInstantParameter? FindCarInstantParameterById(string id);
        /// <summary>
        /// 根据键值获取任务单进程数据
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        TaskInstanceProcess? FindTaskInstanceProcessById(string id);
        /// <summary>
        /// 根据键值获取任务单动作数据
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        TaskInstanceAction? FindTaskInstanceActionById(string id);
        /// <summary>
        /// 根据键值获取任务单参数数据
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        TaskInstanceParameter? FindTaskInstanceParameterById(string id);
        /// <summary>
        /// 根据车辆瞬时动作ID查找所属车辆的CarKey
        /// </summary>
        /// <param name="actionId"></param>
        /// <returns></returns>
        string? FindCarInstantActionOwnerCarId(string actionId);
        /// <summary>
        /// 根据车辆瞬时动作参数ID查找所属车辆的CarKey
        /// </summary>
        /// <param name="parameterId"></param>
        /// <returns></returns>
        string? FindCarInstantParameterOwnerCarId(string parameterId);
        /// <summary>
        /// 根据任务单ID查找所属车辆的CarKey
        /// </summary>
        /// <param name="taskInstanceId"></param>
        /// <returns></returns>
        string? FindTaskInstanceOwnerCarId(string taskInstanceId);
        /// <summary>
        /// 根据任务单进程ID查找所属车辆的CarKey
        /// </summary>
        /// <param name="processId"></param>
        /// <returns></returns>
        string? FindTaskInstanceProcessOwnerCarId(string processId);
        /// <summary>
        /// 根据任务单动作ID查找所属车辆的CarKey
        /// </summary>
        /// <param name="actionId"></param>
        /// <returns></returns>
        string? FindTaskInstanceActionOwnerCarId(string actionId);
        /// <summary>
        /// 根据任务单参数ID查找所属车辆的CarKey
        /// </summary>
        /// <param name="parameterId"></param>
        /// <returns></returns>
        string? FindTaskInstanceParameterOwnerCarId(string parameterId);
        /// <summary>
        /// 判断车辆是否存在
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        bool CarAny(Car model);
        /// <summary>
        /// 判断车辆是否存在
        /// </summary>
        /// <param name="dto"></param>
        /// <returns></returns>
        bool CarAny(CarDto dto);
        /// <summary>
        /// 判断车辆瞬时动作是否存在
        /// </summary>
        /// <param name="carId"></param>
        /// <param name="actionType"></param>
        /// <returns></returns>
        bool CarInstantActionAny(string carId, string actionType);
        /// <summary>
        /// 判断车辆瞬时动作是否存在
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        bool CarInstantActionAny(CarInstantAction model);
        /// <summary>
        /// 判断车辆瞬时动作是否存在
        /// </summary>
        /// <param name="dto"></param>
        /// <returns></returns>
        bool CarInstantActionAny(CarInstantActionDto dto);
        /// <summary>
        /// 判断任务单是否存在
        /// </summary>
        /// <param name="model"></param>
        /// <returns></returns>
        bool TaskInstanceAny(TaskInstance model);
        /// <summary>
        /// 判断任务单是否存在
        /// </summary>
        /// <param name="dto"></param>
        /// <returns></returns>
        bool TaskInstanceAny(TaskInstanceDto dto);
        /// <summary>
        /// 数据一致性快照（默认包含关系完整性检查）
        /// </summary>
        DataConsistencySnapshot GetDataConsistencySnapshot();
        /// <summary>
        /// 数据一致性快照
        /// </summary>
        /// <param name="includeRelations">是否包含关系完整性检查</param>
        DataConsistencySnapshot GetDataConsistencySnapshot(bool includeRelations);
        /// <summary>
        /// 路径规划缓存健康快照。
        /// </summary>
        RoutePlanHealthSnapshot GetRoutePlanHealthSnapshot();
        /// <summary>
        /// 交通预测缓存健康快照。
        /// </summary>
        TrafficPredictHealthSnapshot GetTrafficPredictHealthSnapshot();
        /// <summary>
        /// 占用交通缓存健康快照。
        /// </summary>
        OccupyTrafficHealthSnapshot GetOccupyTrafficHealthSnapshot();
        /// <summary>
        /// Health snapshot for occupy decisions, the counterpart of InvalidateOccupyDecisions and
        /// the OccupyDecision event. The type lives in the Occupies namespace and is qualified here
        /// instead of being imported.
        /// </summary>
        Occupies.OccupyDecisionHealthSnapshot GetOccupyDecisionHealthSnapshot();
        /// <summary>
        /// 任务生命周期缓存健康快照。
        /// </summary>
        TaskLifecycleHealthSnapshot GetTaskLifecycleHealthSnapshot();
        /// <summary>
        /// 核心读写锁健康快照。
        /// </summary>
        Locks.LockHealthSnapshot GetCoreLockHealthSnapshot();
        /// <summary>
        /// 当前协程持有 CoreLock 的累计时间快照。
        /// </summary>
        Locks.LockHealthSnapshot GetCoreLockLifetimeSnapshot();
        /// <summary>
        /// 设置车辆锁状态
        /// </summary>
        /// <param name="keyValues"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        Task<int> SetCarLockAsync(List<string> keyValues, bool value, CancellationToken cancellationToken = default);
        /// <summary>
        /// 设置车辆启用状态
        /// </summary>
        /// <param name="keyValues"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        Task<int> SetCarEnableAsync(List<string> keyValues, bool value, CancellationToken cancellationToken = default);
        /// <summary>
        /// 设置地图锁状态
        /// </summary>
        /// <param name="keyValues"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        Task<int> SetMapLockAsync(List<string> keyValues, bool value, CancellationToken cancellationToken = default);
        /// <summary>
        /// 设置地图启用状态
        /// </summary>
        /// <param name="keyValues"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        Task<int> SetMapEnableAsync(List<string> keyValues, bool value, CancellationToken cancellationToken = default);
        /// <summary>
        /// 设置区域锁状态
        /// </summary>
        /// <param name="keyValues"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        Task<int> SetZoneLockAsync(List<string> keyValues, bool value, CancellationToken cancellationToken = default);
        /// <summary>
        /// 设置区域启用状态
        /// </summary>
        /// <param name="keyValues"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        Task<int> SetZoneEnableAsync(List<string> keyValues, bool value, CancellationToken cancellationToken = default);
        /// <summary>
        /// 设置边锁状态
        /// </summary>
        /// <param name="keyValues"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        Task<int> SetEdgeLockAsync(List<string> keyValues, bool value, CancellationToken cancellationToken = default);
        /// <summary>
        /// 设置边启用状态
        /// </summary>
        /// <param name="keyValues"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        Task<int> SetEdgeEnableAsync(List<string> keyValues, bool value, CancellationToken cancellationToken = default);
        /// <summary>
        /// 设置节点锁状态
        /// </summary>
        /// <param name="keyValues"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        Task<int> SetNodeLockAsync(List<string> keyValues, bool value, CancellationToken cancellationToken = default);
        /// <summary>
        /// 设置节点启用状态
        /// </summary>
        /// <param name="keyValues"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        Task<int> SetNodeEnableAsync(List<string> keyValues, bool value, CancellationToken cancellationToken = default);

        /// <summary>
        /// 获取车辆路径规划
        /// </summary>
        /// <param name="car"></param>
        /// <param name="startNode"></param>
        /// <param name="endNode"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        bool TryGetPlanRoute(Car car, Node startNode, Node endNode, out Queue<Edge> result);

        /// <summary>
        /// 获取下一条边列表（基于规划路线）
        /// </summary>
        /// <param name="car"></param>
        /// <param name="currNode"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        bool TryGetPlanNextEdges(Car car, Node currNode, out IReadOnlyList<Edge> result);

        /// <summary>
        /// 获取下一条边（基于规划路线）
        /// </summary>
        /// <param name="car"></param>
        /// <param name="nextEdge"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        bool TryGetPlanNextEdge(Car car, Edge nextEdge, out Edge result);

        /// <summary>
        /// 获取下一个节点（基于规划路线）
        /// </summary>
        /// <param name="car"></param>
        /// <param name="nextNode"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        bool TryGetPlanNextNode(Car car, Node nextNode, out Node result);

        /// <summary>
        /// 获取下一条边适应包络（基于规划路线）
        /// </summary>
        /// <param name="car"></param>
        /// <param name="nextEdge"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        bool TryGetPlanNextEnvelope(Car car, Edge nextEdge, out Edge result);

        /// <summary>
        /// 获取车辆路径规划（避让路线）
        /// </summary>
        /// <param name="car"></param>
        /// <param name="startNode"></param>
        /// <param name="endNode"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        bool TryGetAvoidPlanRoute(Car car, Node startNode, Node endNode, out Queue<Edge> result);

        /// <summary>
        /// 获取下一条边列表（基于规划路线，避让路线）
        /// </summary>
        /// <param name="car"></param>
        /// <param name="currNode"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        bool TryGetAvoidPlanNextEdges(Car car, Node currNode, out IReadOnlyList<Edge> result);

        /// <summary>
        /// 获取下一条边（基于规划路线，避让路线）
        /// </summary>
        /// <param name="car"></param>
        /// <param name="nextEdge"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        bool TryGetAvoidPlanNextEdge(Car car, Edge nextEdge, out Edge result);

        /// <summary>
        /// 获取下一个节点（基于规划路线，避让路线）
        /// </summary>
        /// <param name="car"></param>
        /// <param name="nextNode"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        bool TryGetAvoidPlanNextNode(Car car, Node nextNode, out Node result);

        /// <summary>
        /// 获取下一条边适应包络（基于规划路线，避让路线）
        /// </summary>
        /// <param name="car"></param>
        /// <param name="nextEdge"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        bool TryGetAvoidPlanNextEnvelope(Car car, Edge nextEdge, out Edge result);

        /// <summary>
        /// 获取车辆路径规划结果
        /// </summary>
        /// <param name="car"></param>
        /// <param name="startNode">起始节点</param>
        /// <param name="endNode">结束节点</param>
        /// <param name="result">路径规划结果</param>
        /// <returns></returns>
        bool TryGetRoute(Car car, Node startNode, Node endNode, out Queue<Edge> result);

        /// <summary>
        /// 获取车辆路径规划结果(避让路线)
        /// </summary>
        /// <param name="car"></param>
        /// <param name="startNode">起始节点</param>
        /// <param name="endNode">结束节点</param>
        /// <param name="result">路径规划结果</param>
        /// <returns></returns>
        bool TryGetAvoidRoute(Car car, Node startNode, Node endNode, out Queue<Edge> result);

        /// <summary>
        /// 获取车辆路径规划结果，两段式路径
        /// </summary>
        /// <param name="car"></param>
        /// <param name="startNode">起始节点</param>
        /// <param name="middleNode">中间节点</param>
        /// <param name="endNode">终点节点</param>
        /// <param name="result">路径规划结果</param>
        /// <returns></returns>
        bool TryGetRoute2(Car car, Node startNode, Node middleNode, Node endNode, out Queue<Edge> result);

        /// <summary>
        /// 获取车辆路径规划结果，两段式路径(避让路线)
        /// </summary>
        /// <param name="car"></param>
        /// <param name="startNode">起始节点</param>
        /// <param name="middleNode">中间节点</param>
        /// <param name="endNode">终点节点</param>
        /// <param name="result">路径规划结果</param>
        /// <returns></returns>
        bool TryGetAvoidRoute2(Car car, Node startNode, Node middleNode, Node endNode, out Queue<Edge> result);

        /// <summary>
        /// 获取车辆一段路径闭环通行的最优路线
        /// </summary>
        /// <param name="car"></param>
        /// <param name="startNode">起始节点</param>
        /// <param name="endNodes">可选的终点节点集合</param>
        /// <param name="result">路径规划结果</param>
        /// <returns></returns>
        bool TryGetRoute3(Car car, Node startNode, Node[] endNodes, out Queue<Edge> result);

        /// <summary>
        /// 获取车辆一段路径闭环通行的最优路线(避让路线)
        /// </summary>
        /// <param name="car"></param>
        /// <param name="startNode">起始节点</param>
        /// <param name="endNodes">可选的终点节点集合</param>
        /// <param name="result">路径规划结果</param>
        /// <returns></returns>
        bool TryGetAvoidRoute3(Car car, Node startNode, Node[] endNodes, out Queue<Edge> result);

        /// <summary>
        /// 获取车辆
        /// </summary>
        /// <param name="node">节点</param>
        /// <param name="evaluator">评估器，方法链接</param>
        /// <param name="result">车辆</param>
        /// <returns></returns>
        bool TryGetCar(Node node, Func<Car, double>? evaluator, out Car? result);

        /// <summary>
        /// 获取待机位
        /// </summary>
        /// <param name="car">车辆</param>
        /// <param name="evaluator">评估器，方法链接</param>
        /// <param name="standbyResult">待机位</param>
        /// <param name="edgesResult">路线</param>
        /// <returns></returns>
        bool TryGetStandby(Car car, Func<Standby, double>? evaluator, out Standby? standbyResult, out Queue<Edge>? edgesResult);
        /// <summary>
        /// 获取充电桩
        /// </summary>
        /// <param name="car">车辆</param>
        /// <param name="evaluator">评估器，方法链接</param>
        /// <param name="chargeResult">充电桩</param>
        /// <param name="edgesResult">路线</param>
        /// <returns></returns>
        bool TryGetCharge(Car car, Func<Charge, double>? evaluator, out Charge? chargeResult, out Queue<Edge>? edgesResult);
        /// <summary>
        /// 获取规避位
        /// </summary>
        /// <param name="car">车辆</param>
        /// <param name="evaluator">评估器，方法链接</param>
        /// <param name="avoidResult">规避位</param>
        /// <param name="edgesResult">路线</param>
        /// <returns></returns>
        bool TryGetAvoid(Car car, Func<Avoid, double>? evaluator, out Avoid? avoidResult, out Queue<Edge>? edgesResult);

        /// <summary>
        /// 更新车辆姿态
        /// 非必要禁止调用此方法
        /// </summary>
        /// <param name="car">车辆</param>
        /// <param name="distance">行驶距离</param>
        /// <param name="result">车辆</param>
        /// <returns></returns>
        bool TryUpdateCarPosture(Car car, double distance, out Car result);
        /// <summary>
        /// 车辆进入区域(实际占用)
        /// </summary>
        /// <param name="car">车辆</param>
        /// <param name="zone">区域</param> 
        /// <param name="result">区域</param>
        /// <returns></returns>
        bool TryEnterControlZone(Car car, Zone zone, out Zone result);
        /// <summary>
        /// 车辆进入节点(实际占用)
        /// </summary>
        /// <param name="car">车辆</param> 
        /// <param name="node">节点</param> 
        /// <param name="result">节点</param>
        /// <returns></returns>
        bool TryEnterControlNode(Car car, Node node, out Node result);
        /// <summary>
        /// 车辆离开节点(实际释放)
        /// </summary>
        /// <param name="car">车辆</param> 
        /// <param name="node">节点</param> 
        /// <param name="result">节点</param>
        /// <returns></returns>
        bool TryLeaveControlNode(Car car, Node node, out Node result);
        /// <summary>
        /// 车辆进入边(实际占用)
        /// </summary>
        /// <param name="car">车辆</param>
        /// <param name="edge">边</param>
        /// <param name="result">边</param>
        /// <returns></returns>
        bool TryEnterControlEdge(Car car, Edge edge, out Edge result);
        /// <summary>
        /// 车辆离开边(实际释放)
        /// </summary>
        /// <param name="car">车辆</param> 
        /// <param name="edge">边</param> 
        /// <param name="result">边</param>
        /// <returns></returns>
        bool TryLeaveControlEdge(Car car, Edge edge, out Edge result);
        /// <summary>
        /// 车辆进入节点
        /// </summary>
        /// <param name="car">车辆</param>
        /// <param name="node">节点</param>
        /// <param name="result">节点</param>
        /// <param name="zonesResult">区域列表</param>
        /// <returns></returns>
        bool TryEnterNode(Car car, Node node, out Node result, out List<Zone> zonesResult);
        /// <summary>
        /// 车辆离开节点
        /// </summary>
        /// <param name="car">车辆</param>
        /// <param name="node">节点</param>
        /// <param name="result">节点</param>
        /// <param name="zonesResult">区域列表</param>
        /// <returns></returns>
        bool TryLeaveNode(Car car, Node node, out Node result, out List<Zone> zonesResult);
        /// <summary>
        /// 车辆进入边
        /// </summary>
        /// <param name="car">车辆</param> 
        /// <param name="edge">边</param>
        /// <param name="result">边</param>
        /// <returns></returns>
        bool TryEnterEdge(Car car, Edge edge, out Edge result);
        /// <summary>
        /// 车辆进入边
        /// </summary>
        /// <param name="car">车辆</param>
        /// <param name="edge">边</param>
        /// <param name="result">边</param>
        /// <param name="startNodeResult">起始节点</param>
        /// <param name="endNodeResult">结束节点</param>
        /// <returns></returns>
        bool TryEnterEdge2(Car car, Edge edge, out Edge result, out Node startNodeResult, out Node endNodeResult);
        /// <summary>
        /// 车辆离开边
        /// </summary>
        /// <param name="car">车辆</param>
        /// <param name="edge">边</param>
        /// <param name="result">边</param>
        /// <returns></returns>
        bool TryLeaveEdge(Car car, Edge edge, out Edge result);
        /// <summary>
        /// 车辆离开边
        /// </summary>
        /// <param name="car">车辆</param>
        /// <param name="edge">边</param>
        /// <param name="result">边</param>
        /// <param name="startNodeResult">起始节点</param>
        /// <param name="endNodeResult">结束节点</param>
        /// <returns></returns>
        bool TryLeaveEdge2(Car car, Edge edge, out Edge result, out Node startNodeResult, out Node endNodeResult);
        /// <summary>
        /// 判断是否有任意车辆在指定的节点上(符合条件)
        /// </summary>
        /// <param name="nodeCodes">节点编码集合</param>
        /// <param name="predicate">车辆条件</param>
        /// <returns></returns>
        bool AnyCarAtNodes(string[] nodeCodes, Func<Car, bool>? predicate = null);

        /// <summary>
        /// 获取节点占用快照。
        /// </summary>
        /// <param name="key">节点键</param>
        Occupies.ResourceOccupySnapshot GetNodeOccupySnapshot(string key);
        /// <summary>
        /// 获取边占用快照。
        /// </summary>
        /// <param name="key">边键</param>
        Occupies.ResourceOccupySnapshot GetEdgeOccupySnapshot(string key);

        /// <summary>
        /// 判断指定的节点中有任何节点是否已被占用
        /// 节点被占用：车辆处于node_avoid_wait, node_avoid,node_wait, node_control 状态之一 即可判定为节点被占用
        /// </summary>
        /// <param name="nodeCodes">需要判断的节点</param>
        /// <returns>占用结果</returns>
        bool AnyOccupyNode(string[] nodeCodes);
        /// <summary>
        /// 判断指定的边中有任何边是否已被占用
        /// 边被占用：车辆处于edge_avoid_wait, edge_avoid, edge_wait, edge_control 状态之一 即可判定为边被占用
        /// </summary>
        /// <param name="edgeCodes">需要判断的边</param>
        /// <returns>占用结果</returns>
        bool AnyOccupyEdge(string[] edgeCodes);
        /// <summary>
        /// 判断指定的节点中是否有任意车辆暂时停车等待占用
        /// 车辆等待状态：node_avoid_wait（避让中暂时停车等待） node_avoid（等待离开节点）node_wait（状态暂时停车）必须和车辆绑定
        /// </summary>
        /// <param name="nodeCodes"></param>
        /// <returns></returns>
        bool AnyOccupyNodeWithCar(string[] nodeCodes);
        /// <summary>
        /// 判断指定的节点中是否有任意车辆暂时停车等待占用
        /// 车辆等待状态：node_avoid_wait（避让中暂时停车等待） node_avoid（等待离开节点）node_wait（状态暂时停车）必须和车辆绑定
        /// </summary>
        /// <param name="nodeCodes"></param>
        /// <param name="carCode">车辆编码</param>
        /// <returns></returns>
        bool AnyOccupyNodeWithCarCode(string[] nodeCodes, string carCode);
        /// <summary>
        /// 判断指定的节点中是否有任意车辆暂时停车等待占用
        /// 车辆状态：car_init（连接中） car_manual（手动） car_stop（暂停） car_fault（故障）
        /// </summary>
        /// <param name="nodeCodes"></param>
        /// <param name="carState">车辆状态</param>
        /// <returns></returns>
        bool AnyOccupyNodeWithCarState(string[] nodeCodes, string carState);
        /// <summary>
        /// 判断指定的节点中是否有任意车辆暂时停车等待占用
        /// 车辆等待状态：node_avoid_wait（避让中暂时停车等待） node_avoid（等待离开节点）node_wait（状态暂时停车）必须和车辆绑定
        /// 车辆状态：car_init（连接中） car_manual（手动） car_stop（暂停） car_fault（故障）
        /// </summary>
        /// <param name="nodeCodes"></param>
        /// <param name="carCode">车辆编码</param>
        /// <param name="carState">车辆状态</param>
        /// <returns></returns>
        bool AnyOccupyNodeWithCarCodeOrCarState(string[] nodeCodes, string carCode, string carState);

        /// <summary>
        /// 判断指定的节点中是否有任意车辆暂时停车等待占用
        /// 车辆等待状态：node_avoid_wait（避让中暂时停车等待） node_avoid（等待离开节点）node_wait（状态暂时停车）必须和车辆绑定
        /// </summary>
        /// <param name="nodeCodes"></param>
        /// <param name="carCode">车辆编码</param>
        bool AnyOccupyNodeWithoutCarCode(string[] nodeCodes, string carCode);
        /// <summary>
        /// 判断指定的节点中是否有任意车辆暂时停车等待占用
        /// 车辆等待状态：node_avoid_wait（避让中暂时停车等待） node_avoid（等待离开节点）node_wait（状态暂时停车）必须和车辆绑定
        /// </summary>
        /// <param name="nodeCodes"></param>
        /// <param name="carState">车辆状态</param>
        /// <returns></returns>
        bool AnyOccupyNodeWithoutCarState(string[] nodeCodes, string carState);
        /// <summary>
        /// 判断指定的节点中是否有任意车辆暂时停车等待占用
        /// 车辆等待状态：node_avoid_wait（避让中暂时停车等待） node_avoid（等待离开节点）node_wait（状态暂时停车）必须和车辆绑定
        /// 车辆状态：car_init（连接中） car_manual（手动） car_stop（暂停） car_fault（故障）
        /// </summary>
        /// <param name="nodeCodes"></param>
        /// <param name="carCode">车辆编码</param>
        /// <param name="carState">车辆状态</param>
        /// <returns></returns>
        bool AnyOccupyNodeWithoutCarCodeAndCarState(string[] nodeCodes, string carCode, string carState);


        /// <summary>
        /// 判断指定的节点中是否有任意车辆暂时停车等待占用
        /// 单次查询中判断节点状态，车辆编码，车辆状态会更优，量大节点时任意方式都会造成响应迟缓
        /// 车辆等待状态：node_avoid_wait（避让中暂时停车等待） node_avoid（等待离开节点）node_wait（状态暂时停车）必须和车辆绑定
        /// </summary>
        /// <param name="nodeCodes"></param>
        /// <returns></returns>
        bool AllNotOccupyNodeWithCar(string[] nodeCodes);
        /// <summary>
        /// 判断指定的节点中是否有任意车辆暂时停车等待占用
        /// 单次查询中判断节点状态，车辆编码，车辆状态会更优，量大节点时任意方式都会造成响应迟缓
        /// 车辆等待状态：node_avoid_wait（避让中暂时停车等待） node_avoid（等待离开节点）node_wait（状态暂时停车）必须和车辆绑定
        /// </summary>
        /// <param name="nodeCodes"></param>
        /// <param name="carCode">车辆编码</param>
        /// <returns></returns>
        bool AllNotOccupyNodeWithCarCode(string[] nodeCodes, string carCode);
        /// <summary>
        /// 判断指定的节点中是否有任意车辆暂时停车等待占用
        /// 单次查询中判断节点状态，车辆编码，车辆状态会更优，量大节点时任意方式都会造成响应迟缓
        /// 车辆状态：car_init（连接中） car_manual（手动） car_stop（暂停） car_fault（故障）
        /// </summary>
        /// <param name="nodeCodes"></param>
        /// <param name="carState">车辆状态</param>
        /// <returns></returns>
        bool AllNotOccupyNodeWithCarState(string[] nodeCodes, string carState);
        /// <summary>
        /// 判断指定的节点中是否有任意车辆暂时停车等待占用
        /// 单次查询中判断节点状态，车辆编码，车辆状态会更优，量大节点时任意方式都会造成响应迟缓
        /// 车辆等待状态：node_avoid_wait（避让中暂时停车等待） node_avoid（等待离开节点）node_wait（状态暂时停车）必须和车辆绑定
        /// 车辆状态：car_init（连接中） car_manual（手动） car_stop（暂停） car_fault（故障）
        /// </summary>
        /// <param name="nodeCodes"></param>
        /// <param name="carCode">车辆编码</param>
        /// <param name="carState">车辆状态</param>
        /// <returns></returns>
        bool AllNotOccupyNodeWithCarCodeOrCarState(string[] nodeCodes, string carCode, string carState);

        /// <summary>
        /// 判断指定的节点中是否有任意车辆暂时停车等待占用
        /// 单次查询中判断节点状态，车辆编码，车辆状态会更优，量大节点时任意方式都会造成响应迟缓
        /// 车辆等待状态：node_avoid_wait（避让中暂时停车等待） node_avoid（等待离开节点）node_wait（状态暂时停车）必须和车辆绑定
        /// </summary>
        /// <param name="nodeCodes"></param>
        /// <param name="carCode">车辆编码</param>
        bool AllNotOccupyNodeWithoutCarCode(string[] nodeCodes, string carCode);
        /// <summary>
        /// 判断指定的节点中是否有任意车辆暂时停车等待占用
        /// 单次查询中判断节点状态，车辆编码，车辆状态会更优，量大节点时任意方式都会造成响应迟缓
        /// 车辆等待状态：node_avoid_wait（避让中暂时停车等待） node_avoid（等待离开节点）node_wait（状态暂时停车）必须和车辆绑定
        /// </summary>
        /// <param name="nodeCodes"></param>
        /// <param name="carState">车辆状态</param>
        /// <returns></returns>
        bool AllNotOccupyNodeWithoutCarState(string[] nodeCodes, string carState);
        /// <summary>
        /// 判断指定的节点中是否有任意车辆暂时停车等待占用
        /// 单次查询中判断节点状态，车辆编码，车辆状态会更优，量大节点时任意方式都会造成响应迟缓
        /// 车辆等待状态：node_avoid_wait（避让中暂时停车等待） node_avoid（等待离开节点）node_wait（状态暂时停车）必须和车辆绑定
        /// 车辆状态：car_init（连接中） car_manual（手动） car_stop（暂停） car_fault（故障）
        /// </summary>
        /// <param name="nodeCodes"></param>
        /// <param name="carCode">车辆编码</param>
        /// <param name="carState">车辆状态</param>
        /// <returns></returns>
        bool AllNotOccupyNodeWithoutCarCodeAndCarState(string[] nodeCodes, string carCode, string carState);


        /// <summary>
        /// 读取已发布的占用/交通版本号。
        /// </summary>
        /// <returns>版本号</returns>
        long GetOccupyTrafficVersion();

        /// <summary>
        /// 在写锁构建阶段刷新占用快照和交通快照。
        /// </summary>
        Data.OccupyTrafficOutcome RefreshOccupyAndTraffic(bool rebuild = false);

        /// <summary>
        /// Snapshot-based task-constraint reservation query.
        /// Unlike AnyOccupy* (which reads global occupy sets), this only consults the
        /// batched distribute snapshot so mutual-exclusion checks stay correct during
        /// the TaskConstraint distribute phase.
        /// </summary>
        /// <param name="group">约束分组名</param>
        /// <param name="resourceKey">资源键（Node/Edge 编码）</param>
        /// <param name="excludeCarId">允许豁免占用的车辆 CarId（作业中的任务单车辆）</param>
        /// <returns>是否被占用</returns>
        bool IsTaskConstraintResourceReserved(string group, string resourceKey, string excludeCarId = null);

        /// <summary>
        /// Takes no key, so it applies to every occupy decision at once rather than to one node or
        /// edge. It goes with the OccupyDecision event and GetOccupyDecisionHealthSnapshot.
        /// </summary>
        void InvalidateOccupyDecisions();

        /// <summary>
        /// Yields a task instance for a standby position. The evaluator has the same shape as in
        /// TryGetStandby and may be null. result is nullable and must be checked before use.
        /// </summary>
        bool TryGetStandbyTaskInstance(Car car, Func<Standby, double>? evaluator, out TaskInstance? result);
        /// <summary>
        /// Charge-position counterpart of TryGetStandbyTaskInstance, with the same nullable
        /// evaluator and result.
        /// </summary>
        bool TryGetChargeTaskInstance(Car car, Func<Charge, double>? evaluator, out TaskInstance? result);
        /// <summary>
        /// Avoid-position counterpart of TryGetStandbyTaskInstance, with the same nullable
        /// evaluator and result.
        /// </summary>
        bool TryGetAvoidTaskInstance(Car car, Func<Avoid, double>? evaluator, out TaskInstance? result);
        /// <summary>
        /// Takes an existing task instance and gives a separate, nullable result. Callers should
        /// read the outcome from result, not from the argument.
        /// </summary>
        bool TryGetAppendTaskInstance(TaskInstance taskInstance, out TaskInstance? result);
        /// <summary>
        /// Release step for a task instance. The nullable result must be checked before use.
        /// </summary>
        bool TryReleaseTaskInstance(TaskInstance taskInstance, out TaskInstance? result);

        /// <summary>
        /// 创建任务单并提交到派发集合等待统一派发。
        /// </summary>
        /// <param name="taskInstance">任务单</param>
        /// <param name="result">返回创建并入队后的任务单</param>
        /// <returns>是否成功创建并入队</returns>
        bool TryReplaceTaskInstance(TaskInstance taskInstance, out TaskInstance? result);

        /// <summary>
        /// 派发任务单（先查可用车辆，再调用车辆的任务单派发接口）
        /// </summary>
        /// <param name="taskInstance">任务单</param>
        /// <param name="result">派发结果（车辆为空时表示暂时没有可用车辆）</param>
        /// <returns>派发过程是否成功</returns>
        bool TryDistributeTaskInstance(TaskInstance taskInstance, out TaskInstance? result);

        /// <summary>
        /// 原子批量派发。返回 true 时列表中全部任务单都已被车辆接受；
        /// 返回 false 时所有车辆/车辆任务栈/派发集合/状态历史/内存数据库变更都会回滚。
        /// </summary>
        /// <param name="taskInstances">任务单列表</param>
        /// <param name="result">派发后的任务单列表</param>
        /// <returns>是否全部派发成功</returns>
        bool TryDistributeTaskInstances(List<TaskInstance> taskInstances, out List<TaskInstance> result);

        /// <summary>
        /// 派发当前派发集合中的任务单。
        /// 任务单按优先级和创建顺序排序后，成批异步查询可用车辆。
        /// </summary>
        /// <param name="result">派发后的任务单列表</param>
        /// <returns>是否全部派发成功</returns>
        bool TryDistributePendingTaskInstances(out List<TaskInstance> result);

        /// <summary>
        /// hasCandidate is reported apart from result. A call can therefore give no car while
        /// candidates still existed, which is not the same as having no candidate at all. node is
        /// optional. Per the TryDistributeTaskInstance doc, an empty car means no car is available
        /// right now, not that the call failed.
        /// </summary>
        bool TryFindTaskInstanceCarDefault(TaskInstance taskInstance, Node? node, out Car? result, out bool hasCandidate);
        /// <summary>
        /// Handles one CarTraffic record. result is nullable, so a true return alone does not
        /// guarantee a task instance was produced.
        /// </summary>
        bool TryTrafficAvoid(CarTraffic carTraffic, out TaskInstance? result);
        /// <summary>
        /// Handles a given list of CarTraffic records and returns a count, with the produced task
        /// instances in result. The count and the length of result are separate outputs and are not
        /// bound to match.
        /// </summary>
        int ProcessTrafficAvoids(List<CarTraffic> carTraffics, out List<TaskInstance> result);
        /// <summary>
        /// Overload with no input list, so it chooses its own CarTraffic records to process. It has
        /// the same count and result shape as the list overload.
        /// </summary>
        int ProcessTrafficAvoids(out List<TaskInstance> result);
        /// <summary>
        /// Unilateral variant of the traffic avoid for one CarTraffic record. It has a matching
        /// TryTrafficAvoidUnilateralExecute event.
        /// </summary>
        bool TryTrafficAvoidUnilateral(CarTraffic carTraffic, out TaskInstance? result);
        /// <summary>
        /// Mutual variant of the traffic avoid for one CarTraffic record. It has a matching
        /// TryTrafficAvoidMutualExecute event.
        /// </summary>
        bool TryTrafficAvoidMutual(CarTraffic carTraffic, out TaskInstance? result);

        /// <summary>
        /// Per-car load of execution state. It returns bool and should be checked before the
        /// selection refreshes below rely on the car's state.
        /// </summary>
        bool LoadExecutionState(Car car);
        /// <summary>
        /// Refreshes the car's instant-action selection. It returns bool rather than throwing when
        /// nothing can be selected.
        /// </summary>
        bool RefreshInstantActionSelection(Car car);
        /// <summary>
        /// Refreshes the car's task selection, the task-side counterpart of
        /// RefreshInstantActionSelection.
        /// </summary>
        bool RefreshTaskSelection(Car car);
        /// <summary>
        /// 车辆瞬时动作设置 car_instant_action_added执行
        /// </summary>
        /// <param name="car"></param>
        /// <returns></returns>
        bool SetCarInstantAction(Car car);
        /// <summary>
        /// Task-instance counterpart of SetCarInstantAction, working on one car.
        /// </summary>
        bool SetTaskInstance(Car car);
        /// <summary>
        /// Process level of the task chain. Processes belong to a task instance, as the
        /// FindTaskInstanceProcessOwnerCarId lookup shows.
        /// </summary>
        bool SetTaskInstanceProcess(Car car);
        /// <summary>
        /// Action level of the task chain, below the process level.
        /// </summary>
        bool SetTaskInstanceAction(Car car);

        /// <summary>
        /// Returns nothing, so a caller cannot learn from the call whether the flow actually
        /// advanced. Read the car or task state afterwards instead.
        /// </summary>
        void AdvanceTaskFlow(Car car);
        /// <summary>
        /// Rebuilds the car's route toward the target of the given process. It returns false when
        /// no route is produced.
        /// </summary>
        bool TryRebuildRouteToTaskProcessTarget(Car car, TaskInstanceProcess taskInstanceProcess);
        /// <summary>
        /// Rebuilds the route of a car whose current route is blocked. It takes only the car, so
        /// the target comes from the car's own state.
        /// </summary>
        bool TryRebuildBlockedRoute(Car car);
        /// <summary>
        /// 任何业务线程都用她来更新车辆的运行态
        /// </summary>
        /// <param name="refreshDispatchableIndex"></param>
        void MarkRuntimeStateChanged(bool refreshDispatchableIndex = false);
        /// <summary>
        /// Per-car form of MarkRuntimeStateChanged. refreshDispatchableIndex defaults to false, so
        /// the dispatchable index is refreshed only when the caller asks for it. Pass true when the
        /// change can affect whether the car can take a task. Inside a BeginRuntimeStateBatch scope
        /// the snapshot refresh is documented to be deferred.
        /// </summary>
        void MarkCarRuntimeStateChanged(string carId, bool refreshDispatchableIndex = false);
        /// <summary>
        /// Unlike the car-level mark, this returns bool. The caller should check it and not assume
        /// that the action id was found and marked.
        /// </summary>
        bool MarkCarInstantActionRuntimeStateChanged(string actionId);
        /// <summary>
        /// Task-instance counterpart of the instant-action mark. It also returns bool, which should
        /// be checked for the same reason.
        /// </summary>
        bool MarkTaskInstanceRuntimeStateChanged(string taskInstanceId);
        /// <summary>
        /// 车辆对象增加日志
        /// </summary>
        /// <param name="car">车辆对象</param>
        /// <param name="model">日志对象</param>
        /// <returns></returns>
        int CarAddDiary(Car car, Diary model);

        /// <summary>
        /// 车辆对象增加日志
        /// </summary>
        /// <param name="car">车辆对象</param>
        /// <param name="models">日志对象列表</param>
        /// <returns></returns>
        int CarAddDiary(Car car, List<Diary> models);

        /// <summary>
        /// 车辆对象增加告警
        /// </summary>
        /// <param name="car">车辆对象</param>
        /// <param name="model">告警对象</param>
        /// <returns></returns>
        int CarAddAlarm(Car car, Alarm model);

        /// <summary>
        /// 车辆对象增加告警
        /// </summary>
        /// <param name="car">车辆对象</param>
        /// <param name="models">告警对象列表</param>
        /// <returns></returns>
        int CarAddAlarm(Car car, List<Alarm> models);


        /// <summary>
        /// Hook behind TryGetPlanRoute. Each plan and avoid-plan method above has a matching event
        /// in this block.
        /// </summary>
        event TryGetPlanRouteExecuteHandler TryGetPlanRouteExecute;
        event TryGetPlanNextEdgesExecuteHandler TryGetPlanNextEdgesExecute;
        event TryGetPlanNextEdgeExecuteHandler TryGetPlanNextEdgeExecute;
        event TryGetPlanNextNodeExecuteHandler TryGetPlanNextNodeExecute;
        event TryGetPlanNextEnvelopeExecuteHandler TryGetPlanNextEnvelopeExecute;
        event TryGetAvoidPlanRouteExecuteHandler TryGetAvoidPlanRouteExecute;
        event TryGetAvoidPlanNextEdgesExecuteHandler TryGetAvoidPlanNextEdgesExecute;
        event TryGetAvoidPlanNextEdgeExecuteHandler TryGetAvoidPlanNextEdgeExecute;
        event TryGetAvoidPlanNextNodeExecuteHandler TryGetAvoidPlanNextNodeExecute;
        event TryGetAvoidPlanNextEnvelopeExecuteHandler TryGetAvoidPlanNextEnvelopeExecute;
        /// <summary>
        /// Hooks for the route methods TryGetRoute, TryGetRoute2 and TryGetRoute3 and their avoid
        /// variants, one event per method.
        /// </summary>
        event TryGetRouteExecuteHandler TryGetRouteExecute;
        event TryGetAvoidRouteExecuteHandler TryGetAvoidRouteExecute;
        event TryGetRoute2ExecuteHandler TryGetRoute2Execute;
        event TryGetAvoidRoute2ExecuteHandler TryGetAvoidRoute2Execute;
        event TryGetRoute3ExecuteHandler TryGetRoute3Execute;
        event TryGetAvoidRoute3ExecuteHandler TryGetAvoidRoute3Execute;
        /// <summary>
        /// Hooks for car, standby, charge and avoid selection. They sit beside the evaluator
        /// delegates taken by the TryGet methods.
        /// </summary>
        event TryGetCarExecuteHandler TryGetCarExecute;
        event TryGetStandbyExecuteHandler TryGetStandbyExecute;
        event TryGetChargeExecuteHandler TryGetChargeExecute;
        event TryGetAvoidExecuteHandler TryGetAvoidExecute;
        /// <summary>
        /// Decision hook for occupancy. Cached outcomes can be dropped with
        /// InvalidateOccupyDecisions and watched through GetOccupyDecisionHealthSnapshot.
        /// </summary>
        event Occupies.OccupyDecisionHandler OccupyDecision;
        /// <summary>
        /// Hook for finding the start of a task instance during distribution.
        /// </summary>
        event TryTaskInstanceFindStartHandler TryTaskInstanceFindStart;
        /// <summary>
        /// Hook for choosing a car for a task instance, the counterpart of
        /// TryFindTaskInstanceCarDefault.
        /// </summary>
        event TryTaskInstanceFindCarHandler TryTaskInstanceFindCar;
        /// <summary>
        /// Validation hook applied to a task instance at dispatch time.
        /// </summary>
        event TryValidateTaskInstanceDispatchHandler TryValidateTaskInstanceDispatch;
        /// <summary>
        /// Hook for picking a task instance to preempt.
        /// </summary>
        event TrySelectPreemptTaskInstanceHandler TrySelectPreemptTaskInstance;
        /// <summary>
        /// Supplies the constraint resources for a task. These feed
        /// IsTaskConstraintResourceReserved, which reads the batched distribute snapshot and not
        /// the global occupy sets.
        /// </summary>
        event TryGetTaskConstraintResourcesHandler TryGetTaskConstraintResources;
        /// <summary>
        /// Ordering hook for distribution. TryDistributePendingTaskInstances is documented to sort
        /// by priority and then creation order.
        /// </summary>
        event TryOrderDistributeTaskInstancesHandler TryOrderDistributeTaskInstances;
        /// <summary>
        /// Validation hook applied when a task instance is added.
        /// </summary>
        event TryValidateTaskInstanceAddHandler TryValidateTaskInstanceAdd;
        /// <summary>
        /// Hook behind ProcessTrafficAvoids.
        /// </summary>
        event TryTrafficAvoidsExecuteHandler TryTrafficAvoidsExecute;
        /// <summary>
        /// Hook behind TryTrafficAvoid.
        /// </summary>
        event TryTrafficAvoidExecuteHandler TryTrafficAvoidExecute;
        event TryTrafficAvoidUnilateralExecuteHandler TryTrafficAvoidUnilateralExecute;
        event TryTrafficAvoidMutualExecuteHandler TryTrafficAvoidMutualExecute;
        /// <summary>
        /// Hook that sets the options used by the traffic-avoid methods.
        /// </summary>
        event TryConfigureTrafficAvoidOptionsHandler TryConfigureTrafficAvoidOptions;
        /// <summary>
        /// Lifecycle hooks for car instant actions: execute and running, then completing, canceling
        /// or faulting, then stop, then the final completed, faulted or canceled.
        /// </summary>
        event TryCarInstantActionExecuteHandler TryCarInstantActionExecute;
        /// <summary>
        /// Instant-action running hook.
        /// </summary>
        event TryCarInstantActionRunningHandler TryCarInstantActionRunning;
        /// <summary>
        /// Instant-action completing hook, raised before completed.
        /// </summary>
        event TryCarInstantActionCompletingHandler TryCarInstantActionCompleting;
        /// <summary>
        /// Instant-action canceling hook, raised before canceled.
        /// </summary>
        event TryCarInstantActionCancelingHandler TryCarInstantActionCanceling;
        /// <summary>
        /// Instant-action faulting hook, raised before faulted.
        /// </summary>
        event TryCarInstantActionFaultingHandler TryCarInstantActionFaulting;
        /// <summary>
        /// Instant-action stop hook.
        /// </summary>
        event TryCarInstantActionStopHandler TryCarInstantActionStop;
        /// <summary>
        /// Hook for an instant action that has completed.
        /// </summary>
        event TryCarInstantActionCompletedHandler TryCarInstantActionCompleted;
        /// <summary>
        /// Hook for an instant action that has faulted.
        /// </summary>
        event TryCarInstantActionFaultedHandler TryCarInstantActionFaulted;
        /// <summary>
        /// The one handler type declared in this file. Its bool? return means: null runs the
        /// default handling, false stops all later handlers, and true lets later handlers run as
        /// usual. The action is passed by ref, so a handler can replace the CarInstantAction the
        /// caller goes on to use.
        /// </summary>
        event TryCarInstantActionCanceledHandler TryCarInstantActionCanceled;
        /// <summary>
        /// Decision hook for the task lifecycle. Its state can be watched through
        /// GetTaskLifecycleHealthSnapshot.
        /// </summary>
        event TryLifecycleDecisionHandler TryLifecycleDecision;
        /// <summary>
        /// Task-instance lifecycle hooks. Beyond the instant-action set they add distributed,
        /// pausing/paused and resuming/resumed.
        /// </summary>
        event TryTaskInstanceExecuteHandler TryTaskInstanceExecute;
        event TryTaskInstanceDistributedHandler TryTaskInstanceDistributed;
        event TryTaskInstanceRunningHandler TryTaskInstanceRunning;
        event TryTaskInstancePausingHandler TryTaskInstancePausing;
        /// <summary>
        /// Task-instance paused hook, raised after pausing.
        /// </summary>
        event TryTaskInstancePausedHandler TryTaskInstancePaused;
        event TryTaskInstanceResumingHandler TryTaskInstanceResuming;
        /// <summary>
        /// Task-instance resumed hook, raised after resuming.
        /// </summary>
        event TryTaskInstanceResumedHandler TryTaskInstanceResumed;
        event TryTaskInstanceCompletingHandler TryTaskInstanceCompleting;
        event TryTaskInstanceCancelingHandler TryTaskInstanceCanceling;
        event TryTaskInstanceFaultingHandler TryTaskInstanceFaulting;
        /// <summary>
        /// Task-instance stop hook.
        /// </summary>
        event TryTaskInstanceStopHandler TryTaskInstanceStop;
        /// <summary>
        /// Hooks for the final task-instance outcomes: completed, faulted and canceled.
        /// </summary>
        event TryTaskInstanceCompletedHandler TryTaskInstanceCompleted;
        event TryTaskInstanceFaultedHandler TryTaskInstanceFaulted;
        event TryTaskInstanceCanceledHandler TryTaskInstanceCanceled;
        /// <summary>
        /// Process-level hooks. They repeat the task-instance set one level down.
        /// </summary>
        event TryTaskInstanceProcessExecuteHandler TryTaskInstanceProcessExecute;
        event TryTaskInstanceProcessDistributedHandler TryTaskInstanceProcessDistributed;
        event TryTaskInstanceProcessRunningHandler TryTaskInstanceProcessRunning;
        event TryTaskInstanceProcessPausingHandler TryTaskInstanceProcessPausing;
        event TryTaskInstanceProcessPausedHandler TryTaskInstanceProcessPaused;
        event TryTaskInstanceProcessResumingHandler TryTaskInstanceProcessResuming;
        /// <summary>
        /// Process resumed hook, raised after resuming.
        /// </summary>
        event TryTaskInstanceProcessResumedHandler TryTaskInstanceProcessResumed;
        event TryTaskInstanceProcessCompletingHandler TryTaskInstanceProcessCompleting;
        event TryTaskInstanceProcessCancelingHandler TryTaskInstanceProcessCanceling;
        event TryTaskInstanceProcessFaultingHandler TryTaskInstanceProcessFaulting;
        /// <summary>
        /// Process stop hook.
        /// </summary>
        event TryTaskInstanceProcessStopHandler TryTaskInstanceProcessStop;
        event TryTaskInstanceProcessCompletedHandler TryTaskInstanceProcessCompleted;
        event TryTaskInstanceProcessFaultedHandler TryTaskInstanceProcessFaulted;
        event TryTaskInstanceProcessCanceledHandler TryTaskInstanceProcessCanceled;
        /// <summary>
        /// Action-level hooks. They repeat the task-instance set at the lowest level of the task
        /// chain.
        /// </summary>
        event TryTaskInstanceActionExecuteHandler TryTaskInstanceActionExecute;
        event TryTaskInstanceActionDistributedHandler TryTaskInstanceActionDistributed;
        event TryTaskInstanceActionRunningHandler TryTaskInstanceActionRunning;
        event TryTaskInstanceActionPausingHandler TryTaskInstanceActionPausing;
        event TryTaskInstanceActionPausedHandler TryTaskInstanceActionPaused;
        event TryTaskInstanceActionResumingHandler TryTaskInstanceActionResuming;
        /// <summary>
        /// Action resumed hook, raised after resuming.
        /// </summary>
        event TryTaskInstanceActionResumedHandler TryTaskInstanceActionResumed;
        event TryTaskInstanceActionCompletingHandler TryTaskInstanceActionCompleting;
        event TryTaskInstanceActionCancelingHandler TryTaskInstanceActionCanceling;
        event TryTaskInstanceActionFaultingHandler TryTaskInstanceActionFaulting;
        /// <summary>
        /// Action stop hook.
        /// </summary>
        event TryTaskInstanceActionStopHandler TryTaskInstanceActionStop;
        event TryTaskInstanceActionCompletedHandler TryTaskInstanceActionCompleted;
        event TryTaskInstanceActionFaultedHandler TryTaskInstanceActionFaulted;
        event TryTaskInstanceActionCanceledHandler TryTaskInstanceActionCanceled;
        /// <summary>
        /// Timer hook raised per car.
        /// </summary>
        event CarTimerTickHandler CarTimerTick;
        /// <summary>
        /// Node-change hooks for the car's previous, current, next, start and end nodes.
        /// </summary>
        event CarPrevNodeChangedHandler CarPrevNodeChanged;
        event CarCurrNodeChangedHandler CarCurrNodeChanged;
        event CarNextNodeChangedHandler CarNextNodeChanged;
        event CarStartNodeChangedHandler CarStartNodeChanged;
        event CarEndNodeChangedHandler CarEndNodeChanged;
        /// <summary>
        /// Edge-change hooks for the car's previous, current, next, start and end edges.
        /// </summary>
        event CarPrevEdgeChangedHandler CarPrevEdgeChanged;
        event CarCurrEdgeChangedHandler CarCurrEdgeChanged;
        event CarNextEdgeChangedHandler CarNextEdgeChanged;
        event CarStartEdgeChangedHandler CarStartEdgeChanged;
        event CarEndEdgeChangedHandler CarEndEdgeChanged;
        /// <summary>
        /// State-change hooks for the car's previous, current and next states.
        /// </summary>
        event CarPrevStateChangedHandler CarPrevStateChanged;
        event CarCurrStateChangedHandler CarCurrStateChanged;
        event CarNextStateChangedHandler CarNextStateChanged;
        /// <summary>
        /// Battery-change hook for a car.
        /// </summary>
        event CarBatteryChangedHandler CarBatteryChanged;
        /// <summary>
        /// Speed-change hook for a car.
        /// </summary>
        event CarSpeedChangedHandler CarSpeedChanged;
        /// <summary>
        /// Position-change hooks. X, Y and Theta each have their own event, so one move can raise
        /// up to three.
        /// </summary>
        event CarXChangedHandler CarXChanged;
        event CarYChangedHandler CarYChanged;
        event CarThetaChangedHandler CarThetaChanged;
    }

    /// <summary>
    /// 车辆瞬时动作状态更改事件处理器。
    /// </summary>
    /// <param name="car">车辆。</param>
    /// <param name="result">
    /// 引用类型参数(车辆瞬时动作状态更改。)
    /// </param>
    /// <returns>
    /// [bool?]
    /// <para>null：执行默认操作。</para>
    /// <para>false：终止后续所有处理器执行。</para>
    /// <para>true：后续处理器照常执行。</para>
    /// </returns>
    public delegate bool? TryCarInstantActionCanceledHandler(Car car, ref CarInstantAction result);
}
