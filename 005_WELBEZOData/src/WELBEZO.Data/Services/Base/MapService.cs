/*
 * Loads and saves a single map together with its nodes, edges and zones. GetEditorAsync reads the
 * stored editor JSON of the first map row and uses ApplyRuntimeState to overwrite its enable, lock
 * and zone capacity fields with current values from the node, edge and zone tables. Save checks
 * the input with ValidateSaveInput and maps every DTO list to entities. Then, in one
 * CommitOrRollback callback, it deletes rows absent from the input, child tables first, and bulk
 * upserts the rest, parent tables first. The query, model and update helpers wrap the repository
 * and convert between Map models, DTOs and entities with the mapper.
 */
using System.Text.Json.Nodes;
using WELBEZO.Data.Dtos.Base;
using WELBEZO.Data.Entities.Base;
using WELBEZO.Data.Models.Base;
using WELBEZO.Data.Services.Base.Interfaces;
using Common.EntityFramework.Services.Interfaces;
using Common.Frame.Contexts;
using Common.Mapping;
using FluentValidation;
using Common.Service.Service;
using Microsoft.EntityFrameworkCore;
using Common.EntityFramework.Extensions;
using System.Linq.Expressions;
using Common.NETCore.Timing;
using Common.Service.Entities;
using EFCore.BulkExtensions;

namespace WELBEZO.Data.Services.Base
{
    public partial class MapService : AuditService<FrameContext, MapEntity, MapDto>, IMapService
    {
        /// <summary>
        /// 初始化地图服务。
        /// </summary>
        /// <param name="repository">仓储组件。</param>
        /// <param name="validator">校验组件。</param>
        public MapService(IRepository<FrameContext, MapEntity> repository, IValidator<MapDto> validator) : base(repository, validator)
        {

        }

        /// <summary>
        /// 获取地图编辑器快照，并将当前启停值、锁定值和区域最大车辆数合并进面板中。
        /// </summary>
        /// <param name="cancellationToken">取消令牌。</param>
        /// <returns>带编辑器状态的地图数据传输对象。</returns>
        public async Task<MapDto> GetEditorAsync(CancellationToken cancellationToken = default)
        {
            // Takes the first map row with no filter and no ordering; when the table is empty the
            // method returns null rather than throwing.
            MapEntity? entity = await Repository.Set<MapEntity>().AsNoTracking().FirstOrDefaultAsync(cancellationToken);
            if (entity is null)
                return null;

            MapDto map = Mapper.Map<MapDto>(entity);
            // An empty or whitespace document is returned as stored, so no JSON parsing or state
            // merge is attempted.
            if (string.IsNullOrWhiteSpace(map.FileContent))
                return map;

            // Parsing throws when the stored text is not valid JSON, and AsObject throws when its
            // root is an array or a scalar.
            JsonObject panel = JsonNode.Parse(map.FileContent).AsObject();
            if (panel["map"] is JsonObject mapNode)
            {
                mapNode["isEnable"] = map.IsEnable;
                // A missing or non-object lock value is replaced with an empty object so the
                // enable flag always has a parent to be written into.
                if (mapNode["lock"] is not JsonObject)
                    mapNode["lock"] = new JsonObject();
                mapNode["lock"]["enable"] = map.IsLock;
            }

            // Reads only the id and the two flags of every node in the table, so each kind needs
            // one narrow query.
            List<(string Id, bool IsEnable, bool IsLock)> nodes = await Repository.DbContext.Set<NodeEntity>().AsNoTracking()
                .Select(item => new ValueTuple<string, bool, bool>(item.Id, item.IsEnable, item.IsLock))
                .ToListAsync(cancellationToken);
            List<(string Id, bool IsEnable, bool IsLock)> edges = await Repository.DbContext.Set<EdgeEntity>().AsNoTracking()
                .Select(item => new ValueTuple<string, bool, bool>(item.Id, item.IsEnable, item.IsLock))
                .ToListAsync(cancellationToken);
            List<(string Id, bool IsEnable, bool IsLock, int MaxCar)> zones = await Repository.DbContext.Set<ZoneEntity>().AsNoTracking()
                .Select(item => new ValueTuple<string, bool, bool, int>(item.Id, item.IsEnable, item.IsLock, item.MaxCar))
                .ToListAsync(cancellationToken);

            ApplyRuntimeState(panel, "nodes", nodes);
            ApplyRuntimeState(panel, "edges", edges);
            // Zones pass MaxCar as a separate lookup so the shared helper keeps one three-field
            // shape; ToDictionary throws on a repeated zone id.
            ApplyRuntimeState(panel, "zones", zones.Select(item => new ValueTuple<string, bool, bool>(item.Id, item.IsEnable, item.IsLock)), zones.ToDictionary(item => item.Id, item => item.MaxCar, StringComparer.Ordinal));
            // The merged tree goes back into FileContent of the returned DTO only; nothing is
            // written to the database.
            map.FileContent = panel.ToJsonString();
            return map;
        }

        public List<MapEntity> GetEntities(Expression<Func<MapEntity, bool>> whereExpression)
        {
            // Sorting by CreateAt and then by Id gives a fixed order even when rows share a
            // creation time.
            return CreateMapQuery(whereExpression).OrderBy(e => e.CreateAt).ThenBy(e => e.Id).ToList();
        }

        public MapEntity GetEntity(Expression<Func<MapEntity, bool>> whereExpression)
        {
            // No ordering is applied, so when several rows match, the database decides which one
            // comes back.
            return CreateMapQuery(whereExpression).FirstOrDefault();
        }

        private IQueryable<MapEntity> CreateMapQuery(Expression<Func<MapEntity, bool>> whereExpression)
        {
            // Every read through this query is untracked and loads the MapExtends collection with
            // each map.
            return Repository.Set<MapEntity>()
                .AsNoTracking()
                .Where(whereExpression)
                .Include(e => e.MapExtends);
        }

        public List<Map> GetModels(Expression<Func<Map, bool>> whereExpression)
        {
            // The mapper turns the predicate written against Map into one against MapEntity, so
            // filtering runs in the query before the results are mapped back to models.
            return Mapper.Map<List<Map>>(GetEntities(Mapper.Map<Expression<Func<MapEntity, bool>>>(whereExpression)), options => options.OverwriteNulls());
        }

        public Map GetModel(Expression<Func<Map, bool>> whereExpression)
        {
            return Mapper.Map<Map>(GetEntity(Mapper.Map<Expression<Func<MapEntity, bool>>>(whereExpression)), options => options.OverwriteNulls());
        }

        public int UpdateEntities(List<MapEntity> entities)
        {
            return Repository.Update(entities);
        }

        public int UpdateEntity(MapEntity entity)
        {
            return Repository.Update(entity);
        }

        public int UpdateModels(List<Map> models)
        {
            // Models become new entity instances first; the count is whatever the repository's
            // Update reports.
            return UpdateEntities(Mapper.Map<List<MapEntity>>(models));
        }

        public int UpdateModel(Map model)
        {
            return UpdateEntity(Mapper.Map<MapEntity>(model));
        }

        public List<MapExtendDto> GetExtends(MapDto mapDto)
        {
            // Flattens the extension rows of the map whose Id equals mapDto.Id and projects them
            // to DTOs inside the query; an unknown Id yields an empty list.
            return [.. Repository.Set<MapEntity>()
                .AsNoTracking()
                .Where(e => e.Id == mapDto.Id)
                .SelectMany(e => e.MapExtends)
                .ProjectTo<MapExtendDto>()];
        }

        /// <summary>
        /// 以事务方式保存地图相关实体，并拒绝同一地图下重复的业务标识。
        /// </summary>
        /// <param name="mapDto">地图数据。</param>
        /// <param name="nodeDtos">站点数据。</param>
        /// <param name="edgeDtos">路线数据。</param>
        /// <returns>受影响的实体数量。</returns>
        public int Save(MapDto mapDto, List<MapExtendDto> mapExtendDtos, List<NodeDto> nodeDtos, List<NodePositionDto> nodePositionDtos, List<NodeActionDto> nodeActionDtos, List<NodeActionParameterDto> nodeActionParamDtos, List<NodeExtendDto> nodeExtendDtos, List<EdgeDto> edgeDtos, List<TrajectoryDto> trajectoryDtos, List<ControlPointDto> controlPointDtos, List<EdgeActionDto> edgeActionDtos, List<EdgeActionParameterDto> edgeActionParamDtos, List<EdgeExtendDto> edgeExtendDtos, List<ZoneDto> zoneDtos, List<ZoneNodeDto> zoneNodeDtos, List<ZoneExtendDto> zoneExtendDtos)
        {
            // Validation runs before any mapping or database work, so rejected input changes
            // nothing.
            ValidateSaveInput(mapDto, nodeDtos, edgeDtos, zoneNodeDtos);

            MapEntity mapEntity = Mapper.Map<MapEntity>(mapDto);
            List<MapExtendEntity> mapExtendEntities = Mapper.Map<List<MapExtendEntity>>(mapExtendDtos);
            List<NodeEntity> nodeEntities = Mapper.Map<List<NodeEntity>>(nodeDtos);
            List<NodePositionEntity> nodePositionEntities = Mapper.Map<List<NodePositionEntity>>(nodePositionDtos);
            List<NodeActionEntity> nodeActionEntities = Mapper.Map<List<NodeActionEntity>>(nodeActionDtos);
            List<NodeActionParameterEntity> nodeActionParamEntities = Mapper.Map<List<NodeActionParameterEntity>>(nodeActionParamDtos);
            List<NodeExtendEntity> nodeExtendEntities = Mapper.Map<List<NodeExtendEntity>>(nodeExtendDtos);
            List<EdgeEntity> edgeEntities = Mapper.Map<List<EdgeEntity>>(edgeDtos);
            List<TrajectoryEntity> trajectoryEntities = Mapper.Map<List<TrajectoryEntity>>(trajectoryDtos);
            List<ControlPointEntity> controlPointEntities = Mapper.Map<List<ControlPointEntity>>(controlPointDtos);
            List<EdgeActionEntity> edgeActionEntities = Mapper.Map<List<EdgeActionEntity>>(edgeActionDtos);
            List<EdgeActionParameterEntity> edgeActionParamEntities = Mapper.Map<List<EdgeActionParameterEntity>>(edgeActionParamDtos);
            List<EdgeExtendEntity> edgeExtendEntities = Mapper.Map<List<EdgeExtendEntity>>(edgeExtendDtos);
            List<ZoneEntity> zoneEntities = Mapper.Map<List<ZoneEntity>>(zoneDtos);
            List<ZoneNodeEntity> zoneNodeEntities = Mapper.Map<List<ZoneNodeEntity>>(zoneNodeDtos);
            List<ZoneExtendEntity> zoneExtendEntities = Mapper.Map<List<ZoneExtendEntity>>(zoneExtendDtos);

            // A new map gets a time-ordered version 7 GUID string before its extensions are
            // pointed at it, so their MapId is set even for a new map.
            mapEntity.Id ??= Guid.CreateVersion7().ToString();
            mapExtendEntities.ForEach(e => e.MapId = mapEntity.Id);
            int affected = 0;
            // affected adds up the rows each delete reports and the entity counts passed to each
            // upsert.
            Repository.CommitOrRollback(() =>
            {
                FrameContext db = Repository.DbContext;
                // 先删除输入中已不存在的记录，子表在前 / first delete the rows missing from the input, children first
                affected += DeleteMissing(db.Set<ZoneExtendEntity>(), zoneExtendEntities) + DeleteMissing(db.Set<ZoneNodeEntity>(), zoneNodeEntities) + DeleteMissing(db.Set<ZoneEntity>(), zoneEntities);
                affected += DeleteMissing(db.Set<EdgeExtendEntity>(), edgeExtendEntities) + DeleteMissing(db.Set<EdgeActionParameterEntity>(), edgeActionParamEntities) + DeleteMissing(db.Set<EdgeActionEntity>(), edgeActionEntities);
                affected += DeleteMissing(db.Set<ControlPointEntity>(), controlPointEntities) + DeleteMissing(db.Set<TrajectoryEntity>(), trajectoryEntities) + DeleteMissing(db.Set<EdgeEntity>(), edgeEntities);
                affected += DeleteMissing(db.Set<NodeExtendEntity>(), nodeExtendEntities) + DeleteMissing(db.Set<NodeActionParameterEntity>(), nodeActionParamEntities) + DeleteMissing(db.Set<NodeActionEntity>(), nodeActionEntities);
                affected += DeleteMissing(db.Set<NodePositionEntity>(), nodePositionEntities) + DeleteMissing(db.Set<NodeEntity>(), nodeEntities) + DeleteMissing(db.Set<MapExtendEntity>().Where(e => e.MapId == mapEntity.Id), mapExtendEntities);

                // 再按主键插入或更新，父表在前 / then upsert by primary key, parents first
                DateTime now = Clock.Now;
                // Upserting needs every Id set, and DeleteMissing has already assigned ids to new
                // entities; the map row goes first so rows that reference it are written after it.
                affected += Upsert(db, [mapEntity], now) + Upsert(db, mapExtendEntities, now);
                affected += Upsert(db, nodeEntities, now) + Upsert(db, nodePositionEntities, now) + Upsert(db, nodeActionEntities, now) + Upsert(db, nodeActionParamEntities, now) + Upsert(db, nodeExtendEntities, now);
                affected += Upsert(db, edgeEntities, now) + Upsert(db, trajectoryEntities, now) + Upsert(db, controlPointEntities, now) + Upsert(db, edgeActionEntities, now) + Upsert(db, edgeActionParamEntities, now) + Upsert(db, edgeExtendEntities, now);
                affected += Upsert(db, zoneEntities, now) + Upsert(db, zoneNodeEntities, now) + Upsert(db, zoneExtendEntities, now);
            });
            return affected;
        }

        /// <summary>
        /// 删除范围内不在输入中的记录 / delete the rows of the scope that are not in the input
        /// </summary>
        private static int DeleteMissing<TEntity>(IQueryable<TEntity> scope, List<TEntity> entities) where TEntity : AuditEntity
        {
            // Entities without an Id get a new GUID here, which keeps them out of the delete and
            // gives the later upsert a key. Example: input ids a, b and one null against stored a
            // and c deletes only c and returns 1.
            foreach (TEntity entity in entities)
                entity.Id ??= Guid.CreateVersion7().ToString();
            string[] keepIds = [.. entities.Select(e => e.Id!)];
            // ExecuteDelete sends one set-based DELETE without loading rows; an empty input list
            // deletes every row in the scope.
            return scope.Where(e => !keepIds.Contains(e.Id)).ExecuteDelete();
        }

        /// <summary>
        /// 按主键插入或更新，并写入审计时间 / upsert by primary key, stamping the audit times
        /// </summary>
        private static int Upsert<TEntity>(FrameContext db, List<TEntity> entities, DateTime now) where TEntity : AuditEntity
        {
            // An empty list returns 0 without calling the bulk extension.
            if (entities.Count == 0)
                return 0;
            foreach (TEntity entity in entities)
            {
                entity.UpdateAt = now;
                // CreateAt is stamped only while it still holds DateTime's default, so a creation
                // time passed in with the entity is kept; UpdateAt is always moved to now.
                if (entity.CreateAt == default)
                    entity.CreateAt = now;
            }
            // BulkInsertOrUpdate matches rows by primary key by default; the method returns the
            // input count, not a row count from the database.
            db.BulkInsertOrUpdate(entities);
            return entities.Count;
        }

        private static void ValidateSaveInput(MapDto mapDto, IReadOnlyList<NodeDto> nodes, IReadOnlyList<EdgeDto> edges, IReadOnlyList<ZoneNodeDto> zoneNodes)
        {
            if (string.IsNullOrWhiteSpace(mapDto.Code))
                throw new InvalidOperationException("地图编码不能为空。");

            // Node primary keys and node business ids must each be non-blank and unique within the
            // input; only the primary-key set is kept for the reference checks below.
            HashSet<string> nodeIds = CollectUniqueIds(nodes, node => node.Id, "站点主键");
            CollectUniqueIds(nodes, node => node.NodeId, "站点");
            // Edges pass the same two checks on their own key and business id.
            CollectUniqueIds(edges, edge => edge.Id, "路线主键");
            CollectUniqueIds(edges, edge => edge.EdgeId, "边");

            for (int i = 0; i < edges.Count; i++)
            {
                EdgeDto edge = edges[i];
                // Edge endpoints are checked against node primary keys, not business ids. Example:
                // nodes with Id n1 and n2 accept an edge from n1 to n2 but reject one that ends at
                // n3.
                if (!nodeIds.Contains(edge.StartNodeId) || !nodeIds.Contains(edge.EndNodeId))
                    throw new InvalidOperationException($"边[{edge.EdgeId}]引用了不存在的起点或终点。");
            }
            for (int i = 0; i < zoneNodes.Count; i++)
            {
                ZoneNodeDto zoneNode = zoneNodes[i];
                // Zone-node links must also point at a node primary key from this same input.
                if (!nodeIds.Contains(zoneNode.NodeId))
                    throw new InvalidOperationException($"区域节点关系引用了不存在的站点[{zoneNode.NodeId}]。");
            }
        }

        private static HashSet<string> CollectUniqueIds<T>(IReadOnlyList<T> source, Func<T, string> idSelector, string entityName)
        {
            // Capacity is at least 16 so that small inputs do not resize, and ordinal comparison
            // keeps ids that differ only in case distinct. Example: n1 and N1 pass, while n1 and
            // n1 throw and name the second n1.
            HashSet<string> ids = new(Math.Max(16, source.Count), StringComparer.Ordinal);
            for (int i = 0; i < source.Count; i++)
            {
                string id = idSelector(source[i]);
                if (string.IsNullOrWhiteSpace(id))
                    throw new InvalidOperationException($"{entityName}标识不能为空。");
                if (!ids.Add(id))
                    throw new InvalidOperationException($"{entityName}标识重复[{id}]。");
            }
            return ids;
        }

        /// <summary>
        /// Writes isEnable, lock.enable and, when capacities is given, data.maxCar into each object
        /// of the named panel array whose id matches a state. Example: zone {"id":"z1"} with state
        /// enabled, unlocked and capacity 3 becomes
        /// {"id":"z1","isEnable":true,"lock":{"enable":false},"data":{"maxCar":3}}.
        /// </summary>
        private static void ApplyRuntimeState(JsonObject panel, string name, IEnumerable<(string Id, bool IsEnable, bool IsLock)> states, IReadOnlyDictionary<string, int> capacities = null)
        {
            // The lookup is built before the array check, so a repeated id throws even when the
            // panel has no such array.
            Dictionary<string, (string Id, bool IsEnable, bool IsLock)> stateById = states.ToDictionary(item => item.Id, StringComparer.Ordinal);
            // A missing or non-array section leaves the panel unchanged.
            if (panel[name] is not JsonArray nodes) return;
            foreach (JsonObject node in nodes.OfType<JsonObject>())
            {
                // Entries without an id are skipped, a non-string id makes GetValue throw, and ids
                // absent from the database keep their stored values.
                string id = node["id"]?.GetValue<string>();
                if (id is not null && stateById.TryGetValue(id, out (string Id, bool IsEnable, bool IsLock) state))
                {
                    node["isEnable"] = state.IsEnable;
                    if (node["lock"] is not JsonObject)
                        node["lock"] = new JsonObject();
                    node["lock"]["enable"] = state.IsLock;
                    if (capacities is not null && capacities.TryGetValue(id, out int capacity))
                    {
                        // A missing or non-object data value is replaced by an empty object before
                        // the capacity is written.
                        if (node["data"] is not JsonObject)
                            node["data"] = new JsonObject();
                        node["data"]["maxCar"] = capacity;
                    }
                }
            }
        }
    }
}
