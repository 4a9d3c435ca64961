/*
 * Holds one immutable slice of static layout data. Each entity kind appears both as an ordered
 * list and as lookups keyed by string ids. Nodes, edges and task templates are also keyed by code,
 * and outgoing edges are grouped per node id for walking the graph. Nothing here builds or
 * cross-checks the contents, so whoever constructs the record must keep the lists and lookups in
 * agreement.
 */
using WELBEZO.Core.Helpers;
using WELBEZO.Data.Models.Base;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Flow;

namespace WELBEZO.Core.Services.Data;

// 중첩된 아티팩트의 조각: Map/Zone/Node/Edge/Standby/Charge/Avoid/TaskTemplate 카탈로그 + 그래프 인덱스.
internal sealed record StaticReadSnapshotSegment(
    IReadOnlyList<Map> Maps,
    IReadOnlyDictionary<string, Map> MapById,
    IReadOnlyList<Zone> Zones,
    IReadOnlyList<Node> Nodes,
    IReadOnlyList<Edge> Edges,
    IReadOnlyList<Standby> Standbys,
    IReadOnlyList<Charge> Charges,
    IReadOnlyList<Avoid> Avoids,
    IReadOnlyList<TaskTemplate> TaskTemplates,
    IReadOnlyDictionary<string, Zone> ZoneById,
    IReadOnlyDictionary<string, Node> NodeById,
    IReadOnlyDictionary<string, Node> NodeByCode,
    IReadOnlyDictionary<string, Edge> EdgeById,
    IReadOnlyDictionary<string, Edge> EdgeByCode,
    IReadOnlyDictionary<string, Standby> StandbyById,
    IReadOnlyDictionary<string, Charge> ChargeById,
    IReadOnlyDictionary<string, Avoid> AvoidById,
    IReadOnlyDictionary<string, TaskTemplate> TaskTemplateById,
    IReadOnlyDictionary<string, TaskTemplate> TaskTemplateByCode,
    IReadOnlyDictionary<string, IReadOnlyList<Edge>> EdgeOutByNodeId)
{
    /// <summary>
    /// Single shared instance standing for a segment with no data. Every list is a zero-length
    /// array and every lookup comes from SnapshotHelper.EmptyStringLookup. Arguments are positional
    /// and must follow the record's parameter order, so the id and code lookups get separate calls
    /// in matching slots.
    /// </summary>
    internal static StaticReadSnapshotSegment Empty { get; } = new(
        Array.Empty<Map>(),
        SnapshotHelper.EmptyStringLookup<Map>(),
        Array.Empty<Zone>(),
        Array.Empty<Node>(),
        Array.Empty<Edge>(),
        Array.Empty<Standby>(),
        Array.Empty<Charge>(),
        Array.Empty<Avoid>(),
        Array.Empty<TaskTemplate>(),
        SnapshotHelper.EmptyStringLookup<Zone>(),
        SnapshotHelper.EmptyStringLookup<Node>(),
        SnapshotHelper.EmptyStringLookup<Node>(),
        SnapshotHelper.EmptyStringLookup<Edge>(),
        SnapshotHelper.EmptyStringLookup<Edge>(),
        SnapshotHelper.EmptyStringLookup<Standby>(),
        SnapshotHelper.EmptyStringLookup<Charge>(),
        SnapshotHelper.EmptyStringLookup<Avoid>(),
        SnapshotHelper.EmptyStringLookup<TaskTemplate>(),
        SnapshotHelper.EmptyStringLookup<TaskTemplate>(),
        SnapshotHelper.EmptyStringLookup<IReadOnlyList<Edge>>());
}
