/*
 * Declares the standby-group service contract, shaped like the charge and avoid services. It
 * covers inherited base and audit members over StandbyEntity and StandbyDto, paged selection,
 * linking cars, and entity and model access by expression.
 */
using Common.Service.Pager;
using Common.Service.Pager.Models;
using Common.Service.Services.Interfaces;
using Common.Frame.Contexts;
using WELBEZO.Data.Dtos.Data;
using WELBEZO.Data.Entities.Data;
using WELBEZO.Data.Models.Data;
using System.Linq.Expressions;

namespace WELBEZO.Data.Services.Data.Interfaces
{
    /// <summary>
    /// 小车事件组服务接口
    /// </summary>
    public interface IStandbyService : IBaseService<Common.Frame.Contexts.FrameContext, StandbyEntity, StandbyDto>, IAuditService<Common.Frame.Contexts.FrameContext, StandbyEntity, StandbyDto>
    {
        Task<IPage<StandbyDto>> SelectGetPageAsync(Page page);
        /// <summary>
        /// Car paging and linking are declared only as async methods, while GetCars and the entity
        /// and model members below are declared only as synchronous ones.
        /// </summary>
        Task<IPage<CarDto>> CarGetPageAsync(string keyValue, Page page);
        Task<int> CarAddAsync(string keyValue, List<string> carIds);
        Task<int> CarDeleteAsync(string keyValue, List<string> carIds);
        List<CarDto> GetCars(StandbyDto standbyDto);
        List<StandbyEntity> GetEntities(Expression<Func<StandbyEntity, bool>> whereExpression);
        StandbyEntity GetEntity(Expression<Func<StandbyEntity, bool>> whereExpression);
        int UpdateEntities(List<StandbyEntity> entities);
        int UpdateEntity(StandbyEntity entity);
        /// <summary>
        /// Predicates here are over the Standby model, so an expression written for StandbyEntity
        /// will not compile against these methods.
        /// </summary>
        List<Standby> GetModels(Expression<Func<Standby, bool>> whereExpression);
        Standby GetModel(Expression<Func<Standby, bool>> whereExpression);
        int UpdateModels(List<Standby> models);
        int UpdateModel(Standby model);
    }
}
