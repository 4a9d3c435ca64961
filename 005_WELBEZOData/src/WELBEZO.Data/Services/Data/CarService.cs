/*
 * Reads and writes vehicle records through an EF Core repository in three groups. Untracked entity
 * and model queries eagerly load a vehicle's type, node and edge pointers, link tables and route
 * lists. Runtime writes bulk-update only the columns in RuntimeFields and replace per-vehicle node
 * and edge routes. Management operations page a vehicle's standby, charge, avoid, node and edge
 * targets and add or remove link rows. Both UpdateModels overloads and StoreRuntime funnel into
 * StoreRuntimeAsync, which maps and checks its input before handing a single write delegate to
 * RuntimeStoreService.WriteAsync, while link changes run LockLinksAsync inside a
 * CommitOrRollbackAsync unit before reading or deleting.
 */
namespace WELBEZO.Data.Services.Data
{
    using WELBEZO.Data.Dtos.Base;
    using WELBEZO.Data.Dtos.Data;
    using WELBEZO.Data.Entities.Data;
    using WELBEZO.Data.Models.Data;
    using WELBEZO.Data.Services.Data.Interfaces;
    using WELBEZO.Data.Services.Runtime;
    using Common.EntityFramework.Extensions;
    using Common.EntityFramework.Services.Interfaces;
    using Common.Frame.Contexts;
    using Common.Mapping;
    using Common.Service.Entities;
    using Common.Service.Pager;
    using Common.Service.Pager.Models;
    using Common.Service.Service;
    using EFCore.BulkExtensions;
    using FluentValidation;
    using Microsoft.EntityFrameworkCore;
    using System.Linq.Expressions;

    /// <summary>
    /// 车辆服务实现。
    /// </summary>
    public partial class CarService : AuditService<FrameContext, CarEntity, CarDto>, ICarService
    {
        #region 构造函数

        /// <summary>
        /// 创建 <see cref="CarService"/> 实例。
        /// </summary>
        /// <param name="repository">车辆数据仓储。</param>
        /// <param name="validator">车辆数据验证器。</param>
        public CarService(IRepository<FrameContext, CarEntity> repository, IValidator<CarDto> validator) : base(repository, validator)
        {
        }

        #endregion

        #region 公共方法
        #region 自动属性

        /// <summary>
        /// 基础数据字段集合。
        /// </summary>
        private static readonly string[] RuntimeFields =
        [
            nameof(CarEntity.Id),
            nameof(CarEntity.PrevNodeId),
            nameof(CarEntity.CurrNodeId),
            nameof(CarEntity.NextNodeId),
            nameof(CarEntity.StartNodeId),
            nameof(CarEntity.EndNodeId),
            nameof(CarEntity.PrevEdgeId),
            nameof(CarEntity.CurrEdgeId),
            nameof(CarEntity.NextEdgeId),
            nameof(CarEntity.StartEdgeId),
            nameof(CarEntity.EndEdgeId),
            nameof(CarEntity.PrevState),
            nameof(CarEntity.CurrState),
            nameof(CarEntity.NextState),
            nameof(CarEntity.Battery),
            nameof(CarEntity.X),
            nameof(CarEntity.Y),
            nameof(CarEntity.Theta),
            nameof(CarEntity.Speed),
            nameof(CarEntity.IsOnline),
            nameof(CarEntity.IsNormal),
            nameof(CarEntity.CarOrder),
            nameof(CarEntity.CarState)
        ];

        /// <summary>
        /// 基础管理字段集合。
        /// </summary>
        private static readonly Expression<Func<CarDto, object?>>[] ManagementFields =
        [
            e => e.CarTypeId, e => e.Code, e => e.Name, e => e.IpAddress, e => e.Port,
            e => e.Type, e => e.Manufacturer, e => e.SerialNumber, e => e.Length, e => e.Width,
            e => e.Height, e => e.ControlType, e => e.AvoidType, e => e.MinBattery, e => e.MaxBattery,
            e => e.IsLock, e => e.IsEnable, e => e.SortNumber, e => e.Remark, e => e.Extend,
            e => e.UpdateAt, e => e.UpdateBy
        ];
        #endregion

        #region 实体服务

        /// <summary>
        /// 通过查询表达式查询实体集合
        /// </summary>
        /// <param name="whereExpression">查询表达式</param>
        /// <returns>实体集合</returns>
        public List<CarEntity> GetEntities(Expression<Func<CarEntity, bool>> whereExpression)
        {
            // Builds on the shared eager-loading query and sorts by creation time, with Id as a
            // tie-breaker so rows created at the same instant still come back in a repeatable
            // order; the list is empty when nothing matches.
            return CreateCarQuery(whereExpression)
                .OrderBy(e => e.CreateAt).ThenBy(e => e.Id)
                .ToList();
        }

        /// <summary>
        /// 通过查询表达式查询实体
        /// </summary>
        /// <param name="whereExpression">查询表达式</param>
        /// <returns>实体</returns>
        public CarEntity? GetEntity(Expression<Func<CarEntity, bool>> whereExpression)
        {
            // Uses the same filtered, eager-loaded query but without the ordering GetEntities
            // adds, and returns the first row or null when no car matches.
            return CreateCarQuery(whereExpression)
                .FirstOrDefault();
        }

        /// <summary>
        /// 通过实体集合更新实体集合。
        /// </summary>
        /// <param name="entities">实体集合。</param>
        /// <returns>更新数量。</returns>
        public int UpdateEntities(List<CarEntity> entities)
        {
            // Goes straight to the repository, so neither the RuntimeFields column restriction nor
            // the route replacement of StoreRuntimeAsync applies here.
            return Repository.Update(entities);
        }

        /// <summary>
        /// 通过实体更新实体。
        /// </summary>
        /// <param name="entity">实体。</param>
        /// <returns>更新数量。</returns>
        public int UpdateEntity(CarEntity entity)
        {
            // Single-entity counterpart of UpdateEntities, which also bypasses StoreRuntimeAsync.
            return Repository.Update(entity);
        }

        /// <summary>
        /// 异步加载运行时车辆 Model 集合。
        /// </summary>
        /// <param name="whereExpression">Model 查询表达式。</param>
        /// <param name="cancellationToken">取消令牌。</param>
        public async Task<List<Car>> LoadRuntimeAsync(Expression<Func<Car, bool>> whereExpression,
            CancellationToken cancellationToken = default)
        {
            // The caller filters on the Car model, but Where on the CarEntity set needs a
            // predicate over CarEntity, so Mapper rewrites the expression before it reaches the
            // query.
            Expression<Func<CarEntity, bool>> entityExpression = Mapper.Map<Expression<Func<CarEntity, bool>>>(whereExpression);
            // Loads a lighter graph than CreateCarQuery: only the car type, the current node and
            // the node and edge route lists. The filtered Include orders each route list by
            // SortNumber, so the route order is fixed before mapping. No tracking is needed,
            // because the entities are only mapped here and never saved.
            List<CarEntity> entities = await Repository.Set()
                .AsNoTracking()
                .Where(entityExpression)
                .Include(e => e.CarType)
                .Include(e => e.CurrNode)
                .Include(e => e.CarNodes.OrderBy(e => e.SortNumber))
                .Include(e => e.CarEdges.OrderBy(e => e.SortNumber))
                .ToListAsync(cancellationToken).ConfigureAwait(false);
            // Maps the detached entities to Car models with the same mapping options the other
            // model queries use.
            return Mapper.Map<List<Car>>(entities, options => options.OverwriteNulls());
        }

        /// <summary>
        /// 通过查询表达式查询 Model 集合
        /// </summary>
        /// <param name="whereExpression">查询表达式</param>
        /// <returns>Model 集合</returns>
        public List<Car> GetModels(Expression<Func<Car, bool>> whereExpression)
        {
            // Same round trip as LoadRuntimeAsync, but synchronous and through GetEntities, so the
            // query behind the models is the full eager-loaded one with the CreateAt, Id ordering.
            return Mapper.Map<List<Car>>(GetEntities(Mapper.Map<Expression<Func<CarEntity, bool>>>(whereExpression)), options => options.OverwriteNulls());
        }

        /// <summary>
        /// 通过查询表达式查询 Model
        /// </summary>
        /// <param name="whereExpression">查询表达式</param>
        /// <returns>Model</returns>
        public Car? GetModel(Expression<Func<Car, bool>> whereExpression)
        {
            // Single-result variant: the translated predicate goes to GetEntity, and the result is
            // mapped with the same options.
            return Mapper.Map<Car>(GetEntity(Mapper.Map<Expression<Func<CarEntity, bool>>>(whereExpression)), options => options.OverwriteNulls());
        }

        /// <summary>
        /// 通过 Model 更新实体。
        /// </summary>
        /// <param name="car">Model。</param>
        /// <returns>更新数量。</returns>
        public int UpdateModel(Car car)
        {
            // Wraps the model in a one-element list so the single and batch paths share the same
            // Id filtering and route handling.
            return UpdateModels([car]);
        }

        /// <summary>
        /// 通过 Model 集合更新实体集合。
        /// </summary>
        /// <param name="models">Model 集合。</param>
        /// <returns>更新数量。</returns>
        public int UpdateModels(List<Car> models)
        {
            // Cars with a blank Id are dropped, and duplicates collapse to the first occurrence
            // under ordinal comparison; for example, Ids A, A and an empty string leave one car A.
            List<Car> cars = models.Where(car => !string.IsNullOrWhiteSpace(car.Id))
                .DistinctBy(car => car.Id, StringComparer.Ordinal)
                .ToList();
            // Each remaining car is passed both as a base-data row and as a route car, with all
            // their nodes and edges flattened into single lists. Every car's stored route is
            // therefore handled as the routeCarIds parameter of StoreRuntime describes.
            return StoreRuntime(cars,
                cars.Select(car => car.Id).ToList(),
                cars.SelectMany(car => car.CarNodes).ToList(),
                cars.SelectMany(car => car.CarEdges).ToList());
        }

        /// <summary>
        /// 通过完整路径 Model 集合更新实体集合。
        /// </summary>
        /// <param name="cars">所有车辆 Model。</param>
        /// <param name="routeCarIds">路径车辆 Id 集合。</param>
        /// <param name="carNodes">路径车辆节点 Model 集合。</param>
        /// <param name="carEdges">路径车辆边 Model 集合。</param>
        /// <returns>变更影响的数据库记录数。</returns>
        public int UpdateModels(List<Car> cars, List<string> routeCarIds,
            List<CarNode> carNodes, List<CarEdge> carEdges)
        {
            // Unlike the single-list overload, the caller chooses which cars have their routes
            // processed; StoreRuntimeAsync later discards nodes and edges whose CarId is not in
            // routeCarIds.
            return StoreRuntime(cars, routeCarIds, carNodes, carEdges);
        }

        /// <summary>
        /// 将运行时模型写入数据库。
        /// </summary>
        /// <param name="cars">需要更新基础数据的车辆模型；可以为空。</param>
        /// <param name="routeCarIds">本轮完整处理路径的车辆标识集合；该集合中的路径会被替换或删除。</param>
        /// <param name="carNodes">车辆到节点的路径模型集合。</param>
        /// <param name="carEdges">车辆到边的路径模型集合。</param>
        /// <returns>本次变更影响的数据库记录数。</returns>
        public int StoreRuntime(List<Car> cars, List<string> routeCarIds,
            List<CarNode> carNodes, List<CarEdge> carEdges)
        {
            // Blocks on the async version with no cancellation token. GetAwaiter().GetResult()
            // rethrows the original exception rather than an AggregateException, so the
            // InvalidOperationException for missing route ids reaches the caller as is.
            return StoreRuntimeAsync(cars, routeCarIds, carNodes, carEdges).GetAwaiter().GetResult();
        }

        /// <summary>
        /// 异步将运行时车辆模型写入数据库。
        /// </summary>
        /// <param name="cars">需要更新基础数据的车辆模型；可以为空。</param>
        /// <param name="routeCarIds">本轮完整处理路径的车辆标识集合；该集合中的路径会被替换或删除。</param>
        /// <param name="carNodes">车辆到节点的路径模型集合。</param>
        /// <param name="carEdges">车辆到边的路径模型集合。</param>
        /// <param name="cancellationToken">取消令牌。</param>
        /// <returns>本次变更影响的数据库记录数。</returns>
        public async Task<int> StoreRuntimeAsync(List<Car> cars, List<string> routeCarIds,
            List<CarNode> carNodes, List<CarEdge> carEdges, CancellationToken cancellationToken = default)
        {
            // Cancellation is checked once up front; after this point the token is only passed on
            // to the write call.
            cancellationToken.ThrowIfCancellationRequested();
            // This timestamp covers the mapping phase below, which the "car.map" measurement
            // closes.
            long started = RuntimeStoreService.MeasureStart();
            // Blank and duplicate Ids are filtered again here, so cars passed directly to the
            // four-argument overload get the same treatment as in UpdateModels.
            List<CarEntity> carEntities = BuildRuntimeEntities(cars);
            // Collected into a set so the per-row Contains checks below are lookups rather than
            // list scans.
            HashSet<string> routeIds = DataIdSet.Create(routeCarIds);
            // With no route car Id, every node and edge row would be filtered out below and
            // silently lost, so this combination throws instead.
            if (routeIds.Count == 0 && (carNodes.Count > 0 || carEdges.Count > 0))
            {
                throw new InvalidOperationException("路径更新缺少路径车辆标识。");
            }
            // With no cars to update and no route to replace, the method returns 0 without
            // touching the context or starting a write. A call with only route ids and no cars
            // still goes on to the route step.
            if (carEntities.Count == 0 && routeIds.Count == 0)
            {
                return 0;
            }
            FrameContext db = Repository.DbContext;
            // Keeps only rows that belong to a route car and copies them into new entities; for
            // example, with routeIds {C1} a node for C2 is dropped here rather than written.
            List<CarNodeEntity> nodes = carNodes.Where(node => routeIds.Contains(node.CarId))
                .Select(Mapper.CopyValues<CarNode, CarNodeEntity>).ToList();
            // Applies the same filtering and copying to edge rows.
            List<CarEdgeEntity> edges = carEdges.Where(edge => routeIds.Contains(edge.CarId))
                .Select(Mapper.CopyValues<CarEdge, CarEdgeEntity>).ToList();
            // Mapping ends here, before any database work, so the "car.map" figure excludes write
            // time.
            RuntimeStoreService.MeasureEnd("car.map", started);
            // All database work runs inside one delegate handed to RuntimeStoreService.WriteAsync,
            // which passes in its own token; the delegate's return value becomes the method
            // result.
            return await RuntimeStoreService.WriteAsync(db, async token =>
            {
                // Skipped when every car was filtered out, which is the case for a route-only
                // call.
                if (carEntities.Count > 0)
                {
                    // Reuses the captured started variable to time the bulk update separately as
                    // "car.bulk".
                    started = RuntimeStoreService.MeasureStart();
                    // Only the RuntimeFields columns are included, so management columns such as
                    // Code, Name or IsEnable keep their stored values. The spread copies the
                    // static array into a fresh collection for each call.
                    await db.BulkUpdateAsync(carEntities,
                            new BulkConfig { PropertiesToInclude = [.. RuntimeFields] }, cancellationToken: token)
                        .ConfigureAwait(false);
                    RuntimeStoreService.MeasureEnd("car.bulk", started);
                }
                // Route replacement runs only when route car ids were given. Edges are stored
                // before nodes, and both are scoped to the same set of car ids.
                if (routeIds.Count > 0)
                {
                    // The query selects the stored edges of the route cars for StoreRouteAsync to
                    // compare with the new edge rows. The CarId selector and routeIds feed its
                    // scope check.
                    await StoreRouteAsync(db.Set<CarEdgeEntity>().Where(e => routeIds.Contains(e.CarId)),
                        e => e.CarId, routeIds, edges, token).ConfigureAwait(false);
                    // Applies the same replacement to node rows.
                    await StoreRouteAsync(db.Set<CarNodeEntity>().Where(e => routeIds.Contains(e.CarId)),
                        e => e.CarId, routeIds, nodes, token).ConfigureAwait(false);
                }
                // The result counts submitted cars plus route car ids, not rows reported by the
                // database: two cars and three route ids give 5, however many node or edge rows
                // changed.
                return carEntities.Count + routeIds.Count;
            }, cancellationToken).ConfigureAwait(false);
        }

        #region 库存车辆相关方法

        /// <summary>通过标识锁定车辆实体。</summary>
        public int Lock(List<string> keyValues)
        {
            // Delegates to SetLock with the flag set to true.
            return SetLock(keyValues, true);
        }

        /// <summary>通过标识异步锁定车辆实体。</summary>
        public Task<int> LockAsync(List<string> keyValues)
        {
            // Delegates to SetLockAsync with the flag set to true.
            return SetLockAsync(keyValues, true);
        }

        /// <summary>通过标识解锁车辆实体。</summary>
        public int UnLock(List<string> keyValues)
        {
            // Delegates to SetLock with the flag set to false.
            return SetLock(keyValues, false);
        }

        /// <summary>通过标识异步解锁车辆实体。</summary>
        public Task<int> UnLockAsync(List<string> keyValues)
        {
            // Delegates to SetLockAsync with the flag set to false.
            return SetLockAsync(keyValues, false);
        }

        /// <summary>
        /// 查询已启用的车辆集合（分页）
        /// </summary>
        /// <param name="page">页码参数</param>
        /// <returns>分页的车辆集合映射</returns>
        public Task<IPage<CarDto>> SelectGetPageAsync(Page page)
        {
            // Projects to CarDto before filtering, so the IsEnable condition is written against
            // the DTO property; ToPageAsync builds the page from the untracked query.
            return Repository.Set()
                .AsNoTracking()
                .ProjectTo<CarDto>()
                .Where(e => e.IsEnable)
                .ToPageAsync(page);
        }

        /// <summary>
        /// 根据车辆标识并连同外键查询车辆实体及其枚举子集合
        /// </summary>
        /// <param name="whereExpression">查询表达式</param>
        /// <returns>车辆实体查询对象</returns>
        private IQueryable<CarEntity> CreateCarQuery(Expression<Func<CarEntity, bool>> whereExpression)
        {
            // Shared by GetEntities and GetEntity. It applies the caller's filter to the untracked
            // set and eager-loads the type with its actions ordered by SortNumber, the five node
            // and five edge pointers, the extends and link tables with their targets, and the
            // occupancy and traffic rows. It also loads the node and edge route lists ordered by
            // SortNumber, each row with its Node or Edge.
            return Repository.Set()
                .AsNoTracking()
                .Where(whereExpression)
                .Include(e => e.CarType)
                    .ThenInclude(e => e.CarActions.OrderBy(e => e.SortNumber))
                .Include(e => e.PrevNode)
                .Include(e => e.CurrNode)
                .Include(e => e.NextNode)
                .Include(e => e.StartNode)
                .Include(e => e.EndNode)
                .Include(e => e.PrevEdge)
                .Include(e => e.CurrEdge)
                .Include(e => e.NextEdge)
                .Include(e => e.StartEdge)
                .Include(e => e.EndEdge)
                .Include(e => e.CarExtends)
                .Include(e => e.CarStandbys)
                    .ThenInclude(e => e.Standby)
                .Include(e => e.CarCharges)
                    .ThenInclude(e => e.Charge)
                .Include(e => e.CarAvoids)
                    .ThenInclude(e => e.Avoid)
                .Include(e => e.NodeOccupyCars)
                .Include(e => e.EdgeOccupyCars)
                .Include(e => e.TrafficFromCars)
                .Include(e => e.TrafficToCars)
                .Include(e => e.CarNodes.OrderBy(e => e.SortNumber))
                    .ThenInclude(e => e.Node)
                .Include(e => e.CarEdges.OrderBy(e => e.SortNumber))
                    .ThenInclude(e => e.Edge);
        }

        #endregion
        #region 待机位车辆相关方法

        /// <summary>
        /// 根据车辆标识查询待机位集合（分页）
        /// </summary>
        /// <param name="keyValue">车辆标识</param>
        /// <param name="page">页码参数</param>
        /// <returns>分页的待机位集合映射</returns>
        public async Task<IPage<StandbyDto>> StandbyGetPageAsync(string keyValue, Page page)
        {
            // 待机位实体集合
            var gridQuery = Repository.Set()
                .AsNoTracking()
                .Where(e => e.Id == keyValue)
                .SelectMany(e => e.CarStandbys, (x, y) => new { x, y })
                .Select(e => e.y.Standby).ProjectTo<StandbyDto>();
            // The query restricts to the single car with this Id, flattens its CarStandbys link
            // rows and selects each linked Standby, so an unknown Id or a car with no links yields
            // an empty page.
            return await gridQuery.ToPageAsync(page);
        }

        /// <summary>
        /// 批量添加待机位与车辆关联。
        /// </summary>
        /// <param name="keyValue">车辆标识。</param>
        /// <param name="standbyIds">待机位标识集合。</param>
        public Task<int> StandbyAddAsync(string keyValue, List<string> standbyIds)
        {
            // Every new link gets CarId = keyValue. The car filter limits the existence check to
            // this car's links, and the StandbyId selector supplies the values compared with the
            // requested ids.
            return AddLinksAsync(Repository.GetRepository<CarStandbyEntity>(), [keyValue], standbyIds,
                e => e.CarId == keyValue, e => e.StandbyId, id => new CarStandbyEntity { CarId = keyValue, StandbyId = id });
        }

        /// <summary>
        /// 批量删除车辆与待机位的关联关系。
        /// </summary>
        /// <param name="keyValue">车辆的唯一标识键值。</param>
        /// <param name="standbyIds">要删除的待机位标识键值集合。</param>
        /// <returns>删除操作影响的行数。</returns>
        public Task<int> StandbyDeleteAsync(string keyValue, List<string> standbyIds)
        {
            // The factory receives the deduplicated id array and builds a predicate that matches
            // only this car's links to those standbys.
            return DeleteLinksAsync(Repository.GetRepository<CarStandbyEntity>(), [keyValue], standbyIds,
                ids => e => e.CarId == keyValue && ids.Contains(e.StandbyId));
        }

        #endregion
        #region 充电位车辆相关方法

        /// <summary>
        /// 根据车辆标识查询充电位集合（分页）
        /// </summary>
        /// <param name="keyValue">车辆标识</param>
        /// <param name="page">页码参数</param>
        /// <returns>分页的充电位集合映射</returns>
        public async Task<IPage<ChargeDto>> ChargeGetPageAsync(string keyValue, Page page)
        {
            // 充电位实体集合
            var gridQuery = Repository.Set()
                .AsNoTracking()
                .Where(e => e.Id == keyValue)
                .SelectMany(e => e.CarCharges, (x, y) => new { x, y })
                .Select(e => e.y.Charge).ProjectTo<ChargeDto>();
            // Follows the standby page pattern, going through CarCharges to each Charge.
            return await gridQuery.ToPageAsync(page);
        }

        /// <summary>
        /// 批量添加充电位与车辆关联。
        /// </summary>
        /// <param name="keyValue">车辆标识。</param>
        /// <param name="chargeIds">充电位标识集合。</param>
        public Task<int> ChargeAddAsync(string keyValue, List<string> chargeIds)
        {
            // Uses the same add path as StandbyAddAsync, keyed on ChargeId.
            return AddLinksAsync(Repository.GetRepository<CarChargeEntity>(), [keyValue], chargeIds,
                e => e.CarId == keyValue, e => e.ChargeId, id => new CarChargeEntity { CarId = keyValue, ChargeId = id });
        }

        /// <summary>
        /// 批量删除车辆与充电位的关联关系。
        /// </summary>
        /// <param name="keyValue">车辆的唯一标识键值。</param>
        /// <param name="chargeIds">要删除的充电位标识键值集合。</param>
        /// <returns>删除操作影响的行数。</returns>
        public Task<int> ChargeDeleteAsync(string keyValue, List<string> chargeIds)
        {
            // Deletes only this car's charge links whose ChargeId is in the deduplicated array.
            return DeleteLinksAsync(Repository.GetRepository<CarChargeEntity>(), [keyValue], chargeIds,
                ids => e => e.CarId == keyValue && ids.Contains(e.ChargeId));
        }

        #endregion
        #region 避让位车辆相关方法

        /// <summary>
        /// 根据车辆标识查询避让位集合（分页）
        /// </summary>
        /// <param name="keyValue">车辆标识</param>
        /// <param name="page">页码参数</param>
        /// <returns>分页的避让位集合映射</returns>
        public async Task<IPage<AvoidDto>> AvoidGetPageAsync(string keyValue, Page page)
        {
            // 避让位实体集合
            var gridQuery = Repository.Set()
                .AsNoTracking()
                .Where(e => e.Id == keyValue)
                .SelectMany(e => e.CarAvoids, (x, y) => new { x, y })
                .Select(e => e.y.Avoid).ProjectTo<AvoidDto>();
            // Follows the standby page pattern, going through CarAvoids to each Avoid.
            return await gridQuery.ToPageAsync(page);
        }

        /// <summary>
        /// 批量添加避让位与车辆关联。
        /// </summary>
        /// <param name="keyValue">车辆标识。</param>
        /// <param name="avoidIds">避让位标识集合。</param>
        public Task<int> AvoidAddAsync(string keyValue, List<string> avoidIds)
        {
            // Uses the same add path as StandbyAddAsync, keyed on AvoidId.
            return AddLinksAsync(Repository.GetRepository<CarAvoidEntity>(), [keyValue], avoidIds,
                e => e.CarId == keyValue, e => e.AvoidId, id => new CarAvoidEntity { CarId = keyValue, AvoidId = id });
        }

        /// <summary>
        /// 批量删除车辆与避让位的关联关系。
        /// </summary>
        /// <param name="keyValue">车辆的唯一标识键值。</param>
        /// <param name="avoidIds">要删除的避让位标识键值集合。</param>
        /// <returns>删除操作影响的行数。</returns>
        public Task<int> AvoidDeleteAsync(string keyValue, List<string> avoidIds)
        {
            // Deletes only this car's avoid links whose AvoidId is in the deduplicated array.
            return DeleteLinksAsync(Repository.GetRepository<CarAvoidEntity>(), [keyValue], avoidIds,
                ids => e => e.CarId == keyValue && ids.Contains(e.AvoidId));
        }

        #endregion
        #region 途经节点车辆相关方法

        /// <summary>
        /// 根据车辆标识查询节点集合（分页）
        /// </summary>
        /// <param name="keyValue">车辆标识</param>
        /// <param name="page">页码参数</param>
        /// <returns>分页的节点集合映射</returns>
        public async Task<IPage<NodeDto>> NodeGetPageAsync(string keyValue, Page page)
        {
            // 节点实体集合
            var gridQuery = Repository.Set()
                .AsNoTracking()
                .Where(e => e.Id == keyValue)
                .SelectMany(e => e.CarNodes, (x, y) => new { x, y })
                .Select(e => e.y.Node).ProjectTo<NodeDto>();
            // Pages the Node behind each of the car's CarNodes rows, one entry per row.
            return await gridQuery.ToPageAsync(page);
        }
        #endregion
        #region 途经边车辆相关方法

        /// <summary>
        /// 根据车辆标识查询边集合（分页）
        /// </summary>
        /// <param name="keyValue">车辆标识</param>
        /// <param name="page">页码参数</param>
        /// <returns>分页的边集合映射</returns>
        public async Task<IPage<EdgeDto>> EdgeGetPageAsync(string keyValue, Page page)
        {
            // 边实体集合
            var gridQuery = Repository.Set()
                .AsNoTracking()
                .Where(e => e.Id == keyValue)
                .SelectMany(e => e.CarEdges, (x, y) => new { x, y })
                .Select(e => e.y.Edge).ProjectTo<EdgeDto>();
            // Pages the Edge behind each of the car's CarEdges rows, one entry per row.
            return await gridQuery.ToPageAsync(page);
        }

        /// <summary>
        /// 根据车辆查询边集合
        /// </summary>
        /// <param name="carDto">DTO</param>
        /// <returns>边集合</returns>
        public List<EdgeDto> GetCarEdges(CarDto carDto)
        {
            // A DTO without an Id returns an empty list at once, without running a query.
            if (string.IsNullOrWhiteSpace(carDto.Id))
            {
                return [];
            }
            // Uses the same projection as EdgeGetPageAsync, but unpaged and synchronous.
            return Repository.Set()
                .AsNoTracking()
                .Where(e => e.Id == carDto.Id)
                .SelectMany(e => e.CarEdges, (x, y) => new { x, y })
                .Select(e => e.y.Edge).ProjectTo<EdgeDto>()
                .ToList();
        }
        #endregion

        #region 库存或充电位选择

        /// <summary>
        /// 根据作业单元模板标识查询可用车辆集合。
        /// </summary>
        /// <param name="taskTemplateId">作业单元模板标识。</param>
        /// <returns>可用车辆列表。</returns>
        public List<CarDto> GetListToSelectByTaskTemplateId(string taskTemplateId)
        {
            // Materializes the query built by CreateTaskTemplateCarQuery; the async variant below
            // runs the same query.
            return CreateTaskTemplateCarQuery(taskTemplateId).ToList();
        }

        /// <summary>
        /// 根据作业单元模板标识异步查询可用车辆集合
        /// </summary>
        /// <param name="taskTemplateId">作业单元模板标识</param>
        /// <returns>查询结果</returns>
        public async Task<List<CarDto>> GetListToSelectByTaskTemplateIdAsync(string taskTemplateId)
        {
            // Async execution of the same query the synchronous variant uses.
            return await CreateTaskTemplateCarQuery(taskTemplateId).ToListAsync();
        }

        #endregion
        #region 更新

        /// <summary>
        /// 通过 DTO 集合更新实体集合。
        /// </summary>
        /// <param name="dtos">DTO 集合。</param>
        /// <returns>更新数量。</returns>
        public override int Update(List<CarDto> dtos)
        {
            // Sends list updates through the base overload with ManagementFields. That list holds
            // none of the runtime columns, such as X, Y, Battery or CurrNodeId, which
            // StoreRuntimeAsync writes through RuntimeFields.
            return Update(dtos, ManagementFields);
        }

        /// <summary>
        /// 通过 DTO 更新实体。
        /// </summary>
        /// <param name="dto">DTO。</param>
        /// <returns>更新数量。</returns>
        public override int Update(CarDto dto)
        {
            // Wraps the DTO and calls the list override above, so single updates also use
            // ManagementFields.
            return Update([dto]);
        }

        /// <summary>
        /// 通过 DTO 集合更新实体集合。
        /// </summary>
        /// <param name="dtos">DTO 集合。</param>
        /// <returns>异步返回值。</returns>
        public override Task<int> UpdateAsync(List<CarDto> dtos)
        {
            // Async counterpart that passes the same ManagementFields list.
            return UpdateAsync(dtos, ManagementFields);
        }

        /// <summary>
        /// 通过 DTO 异步更新实体集合。
        /// </summary>
        /// <param name="dto">DTO。</param>
        /// <returns>更新数量。</returns>
        public override Task<int> UpdateAsync(CarDto dto)
        {
            // Goes through the async list override, keeping the same field list.
            return UpdateAsync([dto]);
        }

        #endregion
        #endregion
        #endregion
        #region 内部方法

        /// <summary>
        /// 将运行时车辆模型转换为实体。
        /// </summary>
        private static List<CarEntity> BuildRuntimeEntities(IReadOnlyList<Car> models)
        {
            // Blank Ids are dropped and the first of any duplicate Id is kept before values are
            // copied into new CarEntity objects. An empty input gives an empty list, which later
            // skips the bulk update.
            return models.Where(model => !string.IsNullOrWhiteSpace(model.Id))
                .DistinctBy(model => model.Id)
                .Select(Mapper.CopyValues<Car, CarEntity>)
                .ToList();
        }

        /// <summary>
        /// 替换路径集合并删除本轮未写回的旧路径。
        /// </summary>
        /// <typeparam name="TEntity">路径实体类型。</typeparam>
        private async Task StoreRouteAsync<TEntity>(IQueryable<TEntity> query, Expression<Func<TEntity, string>> parent,
            IReadOnlySet<string> scope, List<TEntity> entities, CancellationToken token)
            where TEntity : AuditEntity
        {
            // 当前写入使用的数据库上下文。
            FrameContext db = Repository.DbContext;
            // The scope check runs first, before anything is deleted or written, using the parent
            // selector and the allowed car Ids.
            await RuntimeStoreService.CheckScopeAsync(db, parent, scope, entities, token).ConfigureAwait(false);
            // Compares the stored rows selected by query with the new entities; according to the
            // summary, stored rows not written back in this round are removed here.
            await RuntimeStoreService.DeleteMissingAsync(query, entities, token).ConfigureAwait(false);
            // An empty list skips the upsert, so a route car with no new rows only goes through
            // the delete step.
            if (entities.Count > 0)
            {
                // Bulk insert-or-update of the new rows, matched by key.
                await db.BulkInsertOrUpdateAsync(entities, cancellationToken: token).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// 并发安全地追加车辆关联关系。
        /// </summary>
        /// <typeparam name="TEntity">车辆关联实体类型。</typeparam>
        /// <param name="repository">关联仓储。</param>
        /// <param name="carIds">车辆标识集合。</param>
        /// <param name="targetIds">需要新增的目标标识集合。</param>
        /// <param name="carFilter">目标标识查询条件。</param>
        /// <param name="targetIdSelector">目标标识投影。</param>
        /// <param name="createEntity">关联实体构造方法。</param>
        internal static Task<int> AddLinksAsync<TEntity>(IRepository<FrameContext, TEntity> repository,
            IEnumerable<string> carIds, List<string> targetIds,
            Expression<Func<TEntity, bool>> carFilter,
            Expression<Func<TEntity, string>> targetIdSelector,
            Func<string, TEntity> createEntity) where TEntity : class
        {
            // Requested ids are turned into a set first, so repeated ids collapse.
            HashSet<string> targetIdSet = DataIdSet.Create(targetIds);
            if (targetIdSet.Count == 0)
            {
                // With no target ids, returns 0 without opening a transaction or taking a lock.
                return Task.FromResult(0);
            }
            // The lock, the existence check and the inserts run as one unit through
            // CommitOrRollbackAsync, and its result is returned.
            return repository.CommitOrRollbackAsync(async () =>
            {
                // The lock is taken before existing links are read, so the read and the inserts
                // that depend on it both come after it within the same unit.
                await LockLinksAsync(repository.DbContext, carIds).ConfigureAwait(false);
                // Reads which of the requested target ids this car filter already links, collected
                // with ordinal comparison.
                HashSet<string> existing = await repository.Set().AsNoTracking().Where(carFilter)
                    .Select(targetIdSelector).Where(id => targetIdSet.Contains(id))
                    .ToHashSetAsync(StringComparer.Ordinal).ConfigureAwait(false);
                // existing.Add returns true only for ids not yet in the set, so it filters out
                // existing links and records new ones in one pass; for example, requested {S1, S2,
                // S3} with S2 stored adds rows for S1 and S3 only.
                repository.Set().AddRange(targetIdSet.Where(existing.Add).Select(createEntity));
            });
        }

        /// <summary>通过删除条件原子删除车辆关联关系。</summary>
        internal static async Task<int> DeleteLinksAsync<TEntity>(IRepository<FrameContext, TEntity> repository,
            IEnumerable<string> carIds, List<string> targetIds,
            Func<string[], Expression<Func<TEntity, bool>>> predicateFactory) where TEntity : class
        {
            // Deduplicated and turned into an array because predicateFactory expects string[].
            string[] targetIdArray = DataIdSet.Create(targetIds).ToArray();
            if (targetIdArray.Length == 0)
            {
                // With nothing requested, returns 0 without opening a transaction or taking a
                // lock.
                return 0;
            }
            // Captured by the delegate, because the count is produced inside the unit and not
            // taken from CommitOrRollbackAsync's return value.
            int affected = 0;
            await repository.CommitOrRollbackAsync(async () =>
            {
                // Takes the same lock as AddLinksAsync, before the delete.
                await LockLinksAsync(repository.DbContext, carIds).ConfigureAwait(false);
                // Runs a set-based delete with the predicate built from the id array and stores
                // the reported count.
                affected = await repository.ExecuteDeleteAsync(predicateFactory(targetIdArray))
                    .ConfigureAwait(false);
            }).ConfigureAwait(false);
            // Returns the count the delete reported.
            return affected;
        }
        #endregion
    }
}
