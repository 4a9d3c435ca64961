/*
 * Declares the car service contract: the inherited base and audit members over FrameContext,
 * CarEntity and CarDto, plus locking and paged lists. It also declares adding and deleting the
 * car's links to standby groups, charge rules and avoid rules by id list, paging of nodes and
 * edges, and loading and storing of runtime Car models. Runtime state is passed as four parallel
 * lists (cars, route car ids, car nodes and car edges), shared by StoreRuntime, StoreRuntimeAsync
 * and one UpdateModels overload.
 */
using Common.Service.Pager;
using Common.Service.Pager.Models;
using Common.Service.Services.Interfaces;
using Common.Frame.Contexts;
using WELBEZO.Data.Dtos.Base;
using WELBEZO.Data.Dtos.Data;
using WELBEZO.Data.Entities.Data;
using WELBEZO.Data.Models.Data;
using System.Linq.Expressions;

namespace WELBEZO.Data.Services.Data.Interfaces
{
    /// <summary>
    /// 小车服务接口
    /// </summary>
    public interface ICarService : IBaseService<Common.Frame.Contexts.FrameContext, CarEntity, CarDto>, IAuditService<Common.Frame.Contexts.FrameContext, CarEntity, CarDto>
    {
        /// <summary>
        /// Lock and UnLock each come as a synchronous and an asynchronous pair that take the same
        /// list of car keys and return an int, so either form can be chosen without changing the
        /// arguments.
        /// </summary>
        int Lock(List<string> keyValues);
        Task<int> LockAsync(List<string> keyValues);
        int UnLock(List<string> keyValues);
        Task<int> UnLockAsync(List<string> keyValues);
        //<summary>
        //查询分页列表
        //</summary>
        //<param name="page">请求信息</param>
        Task<IPage<CarDto>> SelectGetPageAsync(Page page);
        //<summary>
        //查询分页列表
        //</summary>
        //<param name="keyValue">关键词</param>
        //<param name="page">请求信息</param>
        Task<IPage<StandbyDto>> StandbyGetPageAsync(string keyValue, Page page);
        //<summary>
        //小车事件组添加
        //</summary>
        //<param name="keyValue">当前对象ID</param>
        //<param name="standbyIds">关联对象ID列表</param>
        Task<int> StandbyAddAsync(string keyValue, List<string> standbyIds);
        //<summary>
        //小车事件组删除
        //</summary>
        //<param name="keyValue">当前对象ID</param>
        //<param name="standbyIds">关联对象ID列表</param>
        Task<int> StandbyDeleteAsync(string keyValue, List<string> standbyIds);
        //<summary>
        //查询分页列表
        //</summary>
        //<param name="keyValue">关键词</param>
        //<param name="page">请求信息</param>
        Task<IPage<ChargeDto>> ChargeGetPageAsync(string keyValue, Page page);
        //<summary>
        //小车充电规则添加
        //</summary>
        //<param name="keyValue">当前对象ID</param>
        //<param name="chargeIds">关联对象ID列表</param>
        Task<int> ChargeAddAsync(string keyValue, List<string> chargeIds);
        //<summary>
        //小车充电规则删除
        //</summary>
        //<param name="keyValue">当前对象ID</param>
        //<param name="chargeIds">关联对象ID列表</param>
        Task<int> ChargeDeleteAsync(string keyValue, List<string> chargeIds);
        //<summary>
        //查询分页列表
        //</summary>
        //<param name="keyValue">关键词</param>
        //<param name="page">请求信息</param>
        Task<IPage<AvoidDto>> AvoidGetPageAsync(string keyValue, Page page);
        //<summary>
        //小车回避规则添加
        //</summary>
        //<param name="keyValue">当前对象ID</param>
        //<param name="avoidIds">关联对象ID列表</param>
        Task<int> AvoidAddAsync(string keyValue, List<string> avoidIds);
        //<summary>
        //小车回避规则删除
        //</summary>
        //<param name="keyValue">当前对象ID</param>
        //<param name="avoidIds">关联对象ID列表</param>
        Task<int> AvoidDeleteAsync(string keyValue, List<string> avoidIds);
        //<summary>
        //查询分页列表
        //</summary>
        //<param name="keyValue">关键词</param>
        //<param name="page">请求信息</param>
        Task<IPage<NodeDto>> NodeGetPageAsync(string keyValue, Page page);
        //<summary>
        //查询分页列表
        //</summary>
        //<param name="keyValue">关键词</param>
        //<param name="page">请求信息</param>
        Task<IPage<EdgeDto>> EdgeGetPageAsync(string keyValue, Page page);
        /// <summary>
        /// Overloaded for one CarDto or a list of them, and both forms return a single
        /// List&lt;EdgeDto&gt;.
        /// </summary>
        List<EdgeDto> GetCarEdges(CarDto carDto);
        List<EdgeDto> GetCarEdges(List<CarDto> carDtos);
        List<CarDto> GetListToSelectByTaskTemplateId(string taskTemplateId);
        Task<List<CarDto>> GetListToSelectByTaskTemplateIdAsync(string taskTemplateId);
        /// <summary>
        /// Entity-layer lookups and updates take predicates written against CarEntity, while
        /// GetModels, GetModel and LoadRuntimeAsync take predicates over the Car model.
        /// </summary>
        List<CarEntity> GetEntities(Expression<Func<CarEntity, bool>> whereExpression);
        CarEntity GetEntity(Expression<Func<CarEntity, bool>> whereExpression);
        int UpdateEntities(List<CarEntity> entities);
        int UpdateEntity(CarEntity entity);
        /// <summary>
        /// Declared only in async form, filtered by a Car model predicate and cancellable through
        /// the optional token, which defaults to none.
        /// </summary>
        Task<List<WELBEZO.Data.Models.Data.Car>> LoadRuntimeAsync(Expression<Func<WELBEZO.Data.Models.Data.Car, bool>> whereExpression, CancellationToken cancellationToken = default);
        /// <summary>
        /// Takes the cars, the route car ids, the car nodes and the car edges as four separate
        /// lists in one call; the async twin below adds a cancellation token.
        /// </summary>
        int StoreRuntime(List<WELBEZO.Data.Models.Data.Car> cars, List<string> routeCarIds, List<WELBEZO.Data.Models.Data.CarNode> carNodes, List<WELBEZO.Data.Models.Data.CarEdge> carEdges);
        Task<int> StoreRuntimeAsync(List<WELBEZO.Data.Models.Data.Car> cars, List<string> routeCarIds, List<WELBEZO.Data.Models.Data.CarNode> carNodes, List<WELBEZO.Data.Models.Data.CarEdge> carEdges, CancellationToken cancellationToken = default);
        List<Car> GetModels(Expression<Func<Car, bool>> whereExpression);
        Car GetModel(Expression<Func<Car, bool>> whereExpression);
        /// <summary>
        /// Has the same four-list shape as StoreRuntime, while the next overload takes only the
        /// cars; overload resolution picks by argument count, so passing a single list selects the
        /// cars-only form.
        /// </summary>
        int UpdateModels(List<Car> cars, List<string> routeCarIds, List<CarNode> carNodes, List<CarEdge> carEdges);
        int UpdateModels(List<Car> models);
        int UpdateModel(Car car);
    }
}
