using WELBEZO.Data.Models.Base;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Flow;
using WELBEZO.Data.Models.Instant;
using WELBEZO.Data.Models.Record;

namespace WELBEZO.Data.Models.RuntimeStore
{
    /// <summary>
    /// 运行态加载结果（存储 → 核心）/ runtime load result, store to core
    /// </summary>
    public sealed record RuntimeGetResult(
        List<Zone> Zones,
        List<Node> Nodes,
        List<Edge> Edges,
        List<Car> Cars,
        List<Standby> Standbys,
        List<Charge> Charges,
        List<Avoid> Avoids,
        List<TaskTemplate> TaskTemplates,
        List<CarInstantAction> CarInstantActions,
        List<TaskInstance> TaskInstances,
        List<CarTraffic> CarTraffics,
        List<Map> Maps);
}
