/*
 * Holds a vehicle's stored state, including its type, position, battery, status strings and its
 * current and planned nodes and edges, along with a cached fingerprint of its planned route. The
 * route is the CarNodes and CarEdges lists. RefreshRouteSignature hashes them through
 * BuildRouteSignature into RouteSignature, and bumps RouteVersion only when the ordered (id,
 * SortNumber) pairs differ from a private snapshot. CollapseRouteToCurrent shrinks the route to
 * the current node and then refreshes, while EnsureRouteSignature computes the signature lazily.
 */
using Common.Service.Models;
using WELBEZO.Data.Models.Base;
using WELBEZO.Data.Models.Flow;
using WELBEZO.Data.Models.Factsheet;
using WELBEZO.Data.Models.Connection;
using WELBEZO.Data.Models.Instant;
using WELBEZO.Data.Models.Order;
using WELBEZO.Data.Models.Record;
using WELBEZO.Data.Models.State;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;


namespace WELBEZO.Data.Models.Data
{
    /// <summary>
    /// 车辆表
    /// </summary>
    public class Car : SyncModel
    {
        #region 默认字段
        // CarId
        // CarCode
        // MapId
        // MapCode
        // SiteId
        // SiteCode
        // ECode
        // EName
        // EShortName
        // ECodeFullPath
        // ENameFullPath
        // EShortNameFullPath
        // IsEnable
        // IsAllowDelete
        // SortNumber
        #endregion
        #region 新增字段
        // 车类型ID
        public required string CarTypeId { get; set; }
        // 上一个点ID
        public string PrevNodeId { get; set; }
        // 当前点ID
        public string CurrNodeId { get; set; }
        // 下一个点ID
        public string NextNodeId { get; set; }
        // 起始点ID
        public string StartNodeId { get; set; }
        // 终止点ID
        public string EndNodeId { get; set; }
        // 上一条路段ID
        public string PrevEdgeId { get; set; }
        // 当前路段ID
        public string CurrEdgeId { get; set; }
        // 下一条路段ID
        public string NextEdgeId { get; set; }
        // 起始点路段ID
        public string StartEdgeId { get; set; }
        // 终止点路段ID
        public string EndEdgeId { get; set; }
        /// <summary>
        /// New cars start in this recovery state unless the creator sets another value.
        /// </summary>
        public string RecoveryState { get; set; } = "Runnable";

        // 编码
        public required string Code { get; set; }
        // 名称
        public string Name { get; set; }
        // IP地址
        public required string IpAddress { get; set; }
        // 端口号
        public int Port { get; set; }
        // 类型
        public string Type { get; set; }
        // 厂商
        public string Manufacturer { get; set; }
        // 序列号
        public string SerialNumber { get; set; }
        // 长度
        public double Length { get; set; }
        // 宽度
        public double Width { get; set; }
        // 高度
        public double Height { get; set; }
        // 控制类型
        public string ControlType { get; set; }
        // 避让类型
        public string AvoidType { get; set; }

        // 上一个状态
        public string PrevState { get; set; }
        // 当前状态
        public string CurrState { get; set; }
        // 下一个状态
        public string NextState { get; set; }
        // 电量
        public double Battery { get; set; }
        // 最低电量
        public double MinBattery { get; set; }
        // 最高电量
        public double MaxBattery { get; set; }

        // X 坐标
        public double X { get; set; }
        // Y 坐标
        public double Y { get; set; }
        // 角度
        public double Theta { get; set; }
        // 速度
        public double Speed { get; set; }

        // 是否锁定
        public bool IsLock { get; set; }
        // 是否联机
        public bool IsOnline { get; set; }
        // 是否正常
        public bool IsNormal { get; set; }

        // 车辆指令
        public string CarOrder { get; set; }
        // 车辆状态
        public string CarState { get; set; }
        // 规则，用于存储额外的配置信息或策略信息，格式由业务逻辑决定。
        public string Rule { get; set; }
        /// <summary>
        /// Kept out of System.Text.Json output, like the two runtime timing values below; this
        /// class itself never reads or writes them.
        /// </summary>
        [JsonIgnore]
        public string WaitReason { get; set; }
        [JsonIgnore]
        public long RuntimeAtUnixMs { get; set; }
        [JsonIgnore]
        public double RuntimeApplyMs { get; set; }
        #endregion

        #region 导航属性

        /// <summary>
        /// Navigation properties are ignored for JSON so serializing a car does not walk the object
        /// graph, which leads back here through references such as CarNode.Car and CarEdge.Car.
        /// </summary>
        [JsonIgnore]
        public virtual CarType CarType { get; set; }
        [JsonIgnore]
        public virtual Node PrevNode { get; set; }
        [JsonIgnore]
        public virtual Node CurrNode { get; set; }
        [JsonIgnore]
        public virtual Node NextNode { get; set; }
        [JsonIgnore]
        public virtual Node StartNode { get; set; }
        [JsonIgnore]
        public virtual Node EndNode { get; set; }
        [JsonIgnore]
        public virtual Edge PrevEdge { get; set; }
        [JsonIgnore]
        public virtual Edge CurrEdge { get; set; }
        [JsonIgnore]
        public virtual Edge NextEdge { get; set; }
        [JsonIgnore]
        public virtual Edge StartEdge { get; set; }
        [JsonIgnore]
        public virtual Edge EndEdge { get; set; }
        [JsonIgnore]
        public virtual CarInstantAction PrevCarInstantAction { get; set; }
        [JsonIgnore]
        public virtual CarInstantAction CurrCarInstantAction { get; set; }
        [JsonIgnore]
        public virtual CarInstantAction NextCarInstantAction { get; set; }
        [JsonIgnore]
        public virtual TaskInstance PrevTaskInstance { get; set; }
        [JsonIgnore]
        public virtual TaskInstance CurrTaskInstance { get; set; }
        [JsonIgnore]
        public virtual TaskInstance NextTaskInstance { get; set; }
        [JsonIgnore]
        public virtual TaskInstanceProcess PrevTaskInstanceProcess { get; set; }
        [JsonIgnore]
        public virtual TaskInstanceProcess CurrTaskInstanceProcess { get; set; }
        [JsonIgnore]
        public virtual TaskInstanceProcess NextTaskInstanceProcess { get; set; }
        [JsonIgnore]
        public virtual TaskInstanceAction PrevTaskInstanceAction { get; set; }
        [JsonIgnore]
        public virtual TaskInstanceAction CurrTaskInstanceAction { get; set; }
        [JsonIgnore]
        public virtual TaskInstanceAction NextTaskInstanceAction { get; set; }

        [JsonIgnore]
        public virtual List<Node> NodeOccupyCars { get; set; } = new List<Node>();
        [JsonIgnore]
        public virtual List<Edge> EdgeOccupyCars { get; set; } = new List<Edge>();
        [JsonIgnore]
        public virtual List<CarExtend> CarExtends { get; set; } = new List<CarExtend>();
        [JsonIgnore]
        public virtual List<CarCharge> CarCharges { get; set; } = new List<CarCharge>();
        [JsonIgnore]
        public virtual List<CarStandby> CarStandbys { get; set; } = new List<CarStandby>();
        [JsonIgnore]
        public virtual List<CarAvoid> CarAvoids { get; set; } = new List<CarAvoid>();
        [JsonIgnore]
        public virtual List<CarTraffic> TrafficFromCars { get; set; } = new List<CarTraffic>();
        [JsonIgnore]
        public virtual List<CarTraffic> TrafficToCars { get; set; } = new List<CarTraffic>();
        [JsonIgnore]
        public virtual List<CarNode> CarNodes { get; set; } = new List<CarNode>();
        [JsonIgnore]
        public virtual List<CarEdge> CarEdges { get; set; } = new List<CarEdge>();
        [JsonIgnore]
        public virtual List<TaskInstance> TaskInstances { get; set; } = new List<TaskInstance>();
        [JsonIgnore]
        public virtual List<Factsheet.Factsheet> Factsheets { get; set; } = new List<Factsheet.Factsheet>();
        [JsonIgnore]
        public virtual List<Connection.Connection> Connections { get; set; } = new List<Connection.Connection>();
        [JsonIgnore]
        public virtual List<Order.Order> Orders { get; set; } = new List<Order.Order>();
        [JsonIgnore]
        public virtual List<CarInstantAction> CarInstantActions { get; set; } = new List<CarInstantAction>();
        [JsonIgnore]
        public virtual List<TaskInstanceProcess> TaskInstanceProcesses { get; set; } = new List<TaskInstanceProcess>();
        [JsonIgnore]
        public virtual List<TaskInstanceAction> TaskInstanceActions { get; set; } = new List<TaskInstanceAction>();
        [JsonIgnore]
        public virtual List<State.State> States { get; set; } = new List<State.State>();
        /// <summary>
        /// Private setters: outside code can change the contents of Diarys and Alarms but cannot
        /// swap in a different list.
        /// </summary>
        [JsonIgnore]
        public virtual List<Diary> Diarys { get; private set; } = new List<Diary>();
        [JsonIgnore]
        public virtual List<Alarm> Alarms { get; private set; } = new List<Alarm>();
        #endregion

        /// <summary>
        /// Hash of the current route, assigned only by RefreshRouteSignature; 0 means the route is
        /// empty or has not been hashed yet.
        /// </summary>
        [JsonIgnore]
        public ulong RouteSignature { get; private set; }

        /// <summary>
        /// Counts changes to the ordered (id, SortNumber) pairs of the route; a change to Type or
        /// Process alone alters RouteSignature without raising this.
        /// </summary>
        [JsonIgnore]
        public long RouteVersion { get; private set; }

        /// <summary>
        /// Snapshot of the route's (id, SortNumber) pairs as of the last version bump. It starts
        /// empty, so the first refresh that sees a non-empty route moves the version from 0 to 1.
        /// </summary>
        private (string Id, double Order)[] _routeNodes = System.Array.Empty<(string Id, double Order)>();
        private (string Id, double Order)[] _routeEdges = System.Array.Empty<(string Id, double Order)>();

        /// <summary>
        /// Reduces the planned route to the current node: all edge references and IDs and the next
        /// node are cleared, start and end point at CurrNode, and CarNodes keeps a single Curr
        /// entry. PrevNode and PrevNodeId are left unchanged. For example, with CurrNode N and a
        /// route of 3 nodes and 2 edges, CarNodes ends up holding one (N, "Curr", 0, 0) entry,
        /// CarEdges is empty and RouteVersion rises by 1. A second call changes nothing.
        /// </summary>
        public void CollapseRouteToCurrent()
        {
            PrevEdge = null;
            PrevEdgeId = null;
            CurrEdge = null;
            CurrEdgeId = null;
            NextEdge = null;
            NextEdgeId = null;
            StartEdge = null;
            StartEdgeId = null;
            EndEdge = null;
            EndEdgeId = null;

            // Assigning a new list instead of calling Clear leaves the old list object untouched
            // for anyone still holding it; the Count check skips the allocation when the list is
            // already empty.
            if (CarEdges.Count != 0)
            {
                CarEdges = new List<CarEdge>();
            }

            NextNode = null;
            NextNodeId = null;
            StartNode = CurrNode;
            StartNodeId = CurrNode?.Id;
            EndNode = CurrNode;
            EndNodeId = CurrNode?.Id;

            // A sole existing entry is reused only if every field matches what would be built
            // below, so repeated calls keep the same CarNode and list. Any mismatch, such as a
            // disabled entry or more than one entry, causes the list to be replaced.
            CarNode existing = CarNodes.Count == 1 ? CarNodes[0] : null;
            // With no current node, the route becomes empty on both sides and the refreshed
            // signature is 0.
            if (CurrNode is null)
            {
                if (CarNodes.Count != 0)
                {
                    CarNodes = new List<CarNode>();
                }
            }
            else if (existing is null
                     || !ReferenceEquals(existing.Car, this)
                     || existing.CarId != Id
                     || existing.CarCode != Code
                     || !ReferenceEquals(existing.Node, CurrNode)
                     || existing.NodeId != CurrNode.Id
                     || existing.NodeCode != CurrNode.Code
                     || existing.Type != "Curr"
                     || existing.Process != 0
                     || existing.SortNumber != 0
                     || !existing.IsEnable)
            {
                CarNodes = new List<CarNode>
                {
                    new CarNode
                    {
                        Car = this,
                        CarId = Id,
                        CarCode = Code,
                        Node = CurrNode,
                        NodeId = CurrNode.Id,
                        NodeCode = CurrNode.Code,
                        Type = "Curr",
                        Process = 0,
                        SortNumber = 0
                    }
                };
            }

            RefreshRouteSignature();
        }

        /// <summary>
        /// Returns the cached signature when it is nonzero, and returns 0 without hashing when both
        /// lists are empty; otherwise it computes the signature once. A nonzero value is returned
        /// as it stands even if the lists changed since, so code that edits them must call
        /// RefreshRouteSignature.
        /// </summary>
        public ulong EnsureRouteSignature()
        {
            if (RouteSignature != 0ul || (CarNodes.Count == 0 && CarEdges.Count == 0))
            {
                return RouteSignature;
            }
            RefreshRouteSignature();
            return RouteSignature;
        }

        public void RefreshRouteSignature()
        {
            // The signature is always recomputed; only the version bump depends on the snapshot
            // comparison below.
            RouteSignature = BuildRouteSignature(CarNodes, CarEdges);

            // Counts are compared first, and the per-index loops run only when the counts match,
            // which keeps indexing into the snapshot arrays in range.
            bool contentChanged = CarNodes.Count != _routeNodes.Length
                                  || CarEdges.Count != _routeEdges.Length;
            if (!contentChanged)
            {
                for (int i = 0; i < CarNodes.Count; i++)
                {
                    if (!_routeNodes[i].Equals((CarNodes[i].NodeId, CarNodes[i].SortNumber)))
                    {
                        contentChanged = true;
                        break;
                    }
                }
            }
            if (!contentChanged)
            {
                for (int i = 0; i < CarEdges.Count; i++)
                {
                    if (!_routeEdges[i].Equals((CarEdges[i].EdgeId, CarEdges[i].SortNumber)))
                    {
                        contentChanged = true;
                        break;
                    }
                }
            }
            // For example, swapping the SortNumbers of two nodes changes their pairs, so the
            // snapshot is rebuilt and RouteVersion goes from 3 to 4; changing only a node's
            // Process leaves it at 3.
            if (contentChanged)
            {
                _routeNodes = CarNodes.Select(node => (node.NodeId, node.SortNumber)).ToArray();
                _routeEdges = CarEdges.Select(edge => (edge.EdgeId, edge.SortNumber)).ToArray();
                RouteVersion++;
            }
        }

        /// <summary>
        /// Hashes the route with the 64-bit FNV-1a offset and prime. It mixes in the node count,
        /// then each node's NodeId, SortNumber, Type and Process, then the edge count and the same
        /// four fields for each edge. List order matters, and the count prefixes keep the node and
        /// edge lists apart when items move between them. Null lists count as empty.
        /// </summary>
        public static ulong BuildRouteSignature(IReadOnlyList<CarNode> carNodes, IReadOnlyList<CarEdge> carEdges)
        {
            IReadOnlyList<CarNode> nodes = carNodes ?? System.Array.Empty<CarNode>();
            IReadOnlyList<CarEdge> edges = carEdges ?? System.Array.Empty<CarEdge>();
            // An empty route is the only input that returns 0, the value the rest of the class
            // treats as no route.
            if (nodes.Count == 0 && edges.Count == 0)
            {
                return 0ul;
            }

            ulong hash = 14695981039346656037ul;
            const ulong prime = 1099511628211ul;
            AddInt(ref hash, nodes.Count, prime);
            for (int i = 0; i < nodes.Count; i++)
            {
                CarNode node = nodes[i];
                AddString(ref hash, node.NodeId, prime);
                AddDouble(ref hash, node.SortNumber, prime);
                AddString(ref hash, node.Type, prime);
                AddDouble(ref hash, node.Process, prime);
            }
            AddInt(ref hash, edges.Count, prime);
            for (int i = 0; i < edges.Count; i++)
            {
                CarEdge edge = edges[i];
                AddString(ref hash, edge.EdgeId, prime);
                AddDouble(ref hash, edge.SortNumber, prime);
                AddString(ref hash, edge.Type, prime);
                AddDouble(ref hash, edge.Process, prime);
            }
            // A non-empty route that happens to hash to 0 is mapped to 1 so it never looks like
            // the empty marker.
            return hash == 0ul ? 1ul : hash;
        }

        /// <summary>
        /// Mixes in the int's 32-bit pattern, so -1 enters as 0xFFFFFFFF, followed by the fixed
        /// separator 124 that ends every field.
        /// </summary>
        private static void AddInt(ref ulong hash, int value, ulong prime)
        {
            hash ^= unchecked((uint)value);
            hash *= prime;
            hash ^= 124;
            hash *= prime;
        }

        /// <summary>
        /// Hashes whole UTF-16 chars rather than bytes, and null hashes the same as the empty
        /// string. The trailing separator makes each string's end part of the hash, so its
        /// characters cannot run into the next field's.
        /// </summary>
        private static void AddString(ref ulong hash, string value, ulong prime)
        {
            string text = value ?? string.Empty;
            for (int i = 0; i < text.Length; i++)
            {
                hash ^= text[i];
                hash *= prime;
            }
            hash ^= 124;
            hash *= prime;
        }

        /// <summary>
        /// Uses the raw IEEE 754 bits, so 0.0 and -0.0 hash differently, and a SortNumber is hashed
        /// as its double value.
        /// </summary>
        private static void AddDouble(ref ulong hash, double value, ulong prime)
        {
            hash ^= unchecked((ulong)System.BitConverter.DoubleToInt64Bits(value));
            hash *= prime;
            hash ^= 124;
            hash *= prime;
        }
    }
}
