/*
 * Declares the contract for car instant actions over CarInstantActionEntity and
 * CarInstantActionDto. It adds lookups at entity, model and DTO level, runtime storing, release
 * and cancel commands, and deletes with an optional type argument. It follows the task-instance
 * service's layout but declares no pause, resume or id-list delete.
 */
using Common.Service.Services.Interfaces;
using Common.Frame.Contexts;
using WELBEZO.Data.Dtos.Instant;
using WELBEZO.Data.Entities.Instant;
using WELBEZO.Data.Models.Instant;
using System.Linq.Expressions;

namespace WELBEZO.Data.Services.Instant.Interfaces
{
    /// <summary>
    /// 小车后台操作服务接口
    /// </summary>
    public interface ICarInstantActionService : IBaseService<Common.Frame.Contexts.FrameContext, CarInstantActionEntity, CarInstantActionDto>, IAuditService<Common.Frame.Contexts.FrameContext, CarInstantActionEntity, CarInstantActionDto>
    {
        List<CarInstantActionEntity> GetEntities(Expression<Func<CarInstantActionEntity, bool>> whereExpression);
        CarInstantActionEntity GetEntity(Expression<Func<CarInstantActionEntity, bool>> whereExpression);
        List<CarInstantAction> GetModels(Expression<Func<CarInstantAction, bool>> whereExpression);
        /// <summary>
        /// Model lookups come in both sync and async forms here, unlike the task-instance service,
        /// which declares only synchronous model lookups.
        /// </summary>
        Task<List<CarInstantAction>> GetModelsAsync(Expression<Func<CarInstantAction, bool>> whereExpression);
        Task<List<CarInstantActionDto>> GetAggregateDtosAsync(Expression<Func<CarInstantActionDto, bool>> whereExpression);
        int StoreRuntime(List<CarInstantAction> models);
        Task<int> StoreRuntimeAsync(List<CarInstantAction> models, CancellationToken cancellationToken = default);
        CarInstantAction GetModel(Expression<Func<CarInstantAction, bool>> whereExpression);
        Task<CarInstantAction> GetModelAsync(Expression<Func<CarInstantAction, bool>> whereExpression);
        int UpdateModels(List<CarInstantAction> models);
        int UpdateModel(CarInstantAction model);
        /// <summary>
        /// Declares only release and cancel commands, and each takes a list of DTOs.
        /// </summary>
        Task<int> ReleaseAsync(List<CarInstantActionDto> dtos);
        Task<int> CancelAsync(List<CarInstantActionDto> dtos);
        Task<int> DeleteM3Async(string? type = null);
        Task<int> DeleteM1Async(string? type = null);
        Task<int> DeleteW1Async(string? type = null);
        Task<int> DeleteD1Async(string? type = null);
        Task<int> DeleteAllAsync(string? type = null);
        /// <summary>
        /// type defaults to null and day, a double, defaults to 30.
        /// </summary>
        Task<int> DeleteDayAsync(string? type = null, double day = 30, CancellationToken cancellationToken = default);
    }
}
