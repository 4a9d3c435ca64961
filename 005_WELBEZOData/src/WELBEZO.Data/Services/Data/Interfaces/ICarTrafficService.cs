/*
 * Declares the car traffic service contract over CarTrafficEntity and CarTrafficDto. It adds
 * entity and model lookups by expression, runtime storing, a single-model add-or-update and a set
 * of delete methods.
 */
using Common.Service.Services.Interfaces;
using Common.Frame.Contexts;
using WELBEZO.Data.Dtos.Data;
using WELBEZO.Data.Entities.Data;
using WELBEZO.Data.Models.Data;
using System.Linq.Expressions;

namespace WELBEZO.Data.Services.Data.Interfaces
{
    /// <summary>
    /// 小车交通服务接口
    /// </summary>
    public interface ICarTrafficService : IBaseService<Common.Frame.Contexts.FrameContext, CarTrafficEntity, CarTrafficDto>, IAuditService<Common.Frame.Contexts.FrameContext, CarTrafficEntity, CarTrafficDto>
    {
        /// <summary>
        /// Entity lookups filter with a CarTrafficEntity predicate, while the model lookups below
        /// use a CarTraffic predicate instead.
        /// </summary>
        List<CarTrafficEntity> GetEntities(
            Expression<Func<CarTrafficEntity, bool>> whereExpression);
        CarTrafficEntity GetEntity(
            Expression<Func<CarTrafficEntity, bool>> whereExpression);
        List<CarTraffic> GetModels(Expression<Func<CarTraffic, bool>> whereExpression);
        int StoreRuntime(List<CarTraffic> models);
        Task<int> StoreRuntimeAsync(List<CarTraffic> models, CancellationToken cancellationToken = default);
        CarTraffic GetModel(Expression<Func<CarTraffic, bool>> whereExpression);
        int UpdateModels(List<CarTraffic> models);
        int UpdateModel(CarTraffic model);
        int AddOrUpdate(CarTraffic model);
        /// <summary>
        /// Unlike the task-instance deletes, these take no type argument; DeleteDayAsync takes a
        /// double day count defaulting to 30, so fractional day counts are accepted.
        /// </summary>
        Task<int> DeleteM3Async();
        Task<int> DeleteM1Async();
        Task<int> DeleteW1Async();
        Task<int> DeleteD1Async();
        Task<int> DeleteDayAsync(double day = 30, CancellationToken cancellationToken = default);
        Task<int> DeleteAllAsync();
    }
}
