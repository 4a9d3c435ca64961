/*
 * Declares the charge-rule service contract: inherited base and audit members over ChargeEntity
 * and ChargeDto, plus paged selection, linking cars by id list, and entity and model lookups and
 * updates filtered by expression.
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
    /// 充电服务接口
    /// </summary>
    public interface IChargeService : IBaseService<Common.Frame.Contexts.FrameContext, ChargeEntity, ChargeDto>, IAuditService<Common.Frame.Contexts.FrameContext, ChargeEntity, ChargeDto>
    {
        Task<IPage<ChargeDto>> SelectGetPageAsync(Page page);
        Task<IPage<CarDto>> CarGetPageAsync(string keyValue, Page page);
        Task<int> CarAddAsync(string keyValue, List<string> carIds);
        Task<int> CarDeleteAsync(string keyValue, List<string> carIds);
        /// <summary>
        /// Takes the whole ChargeDto, unlike the paged CarGetPageAsync, which takes a string
        /// keyValue and a Page.
        /// </summary>
        List<CarDto> GetCars(ChargeDto chargeDto);
        List<ChargeEntity> GetEntities(Expression<Func<ChargeEntity, bool>> whereExpression);
        ChargeEntity GetEntity(Expression<Func<ChargeEntity, bool>> whereExpression);
        int UpdateEntities(List<ChargeEntity> entities);
        int UpdateEntity(ChargeEntity entity);
        /// <summary>
        /// Model-layer counterparts of GetEntities and GetEntity, with predicates over Charge
        /// instead of ChargeEntity, so an entity predicate cannot be reused here.
        /// </summary>
        List<Charge> GetModels(Expression<Func<Charge, bool>> whereExpression);
        Charge GetModel(Expression<Func<Charge, bool>> whereExpression);
        int UpdateModels(List<Charge> models);
        int UpdateModel(Charge model);
    }
}
