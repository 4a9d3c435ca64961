/*
 * Declares the avoid-rule service contract on top of the shared base and audit services over
 * FrameContext, AvoidEntity and AvoidDto. Beyond the inherited members it adds paged selection,
 * linking and unlinking cars by id list, and lookup and update at two layers, entity and model.
 * Each layer is filtered by a LINQ expression over its own type.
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
    /// 回避服务接口
    /// </summary>
    public interface IAvoidService : IBaseService<Common.Frame.Contexts.FrameContext, AvoidEntity, AvoidDto>, IAuditService<Common.Frame.Contexts.FrameContext, AvoidEntity, AvoidDto>
    {
       //<summary>
        //查询分页列表
        //</summary>
        //<param name="page">请求信息</param>
        Task<IPage<AvoidDto>> SelectGetPageAsync(Page page);
        //<summary>
        //查询分页列表
        //</summary>
        //<param name="keyValue">关键词</param>
        //<param name="page">请求信息</param>
        Task<IPage<CarDto>> CarGetPageAsync(string keyValue, Page page);
        //<summary>
        //小车添加
        //</summary>
        //<param name="keyValue">当前对象ID</param>
        //<param name="carIds">关联对象ID列表</param>
        Task<int> CarAddAsync(string keyValue, List<string> carIds);
        //<summary>
        //小车删除
        //</summary>
        //<param name="keyValue">当前对象ID</param>
        //<param name="carIds">关联对象ID列表</param>
        Task<int> CarDeleteAsync(string keyValue, List<string> carIds);
        /// <summary>
        /// Takes a whole AvoidDto rather than an id, so the caller passes the DTO it already holds
        /// to get the linked cars.
        /// </summary>
        List<CarDto> GetCars(AvoidDto avoidDto);
        /// <summary>
        /// The predicate is an expression tree over AvoidEntity, so it must be written against
        /// entity members, not against the Avoid model that GetModels and GetModel take.
        /// </summary>
        List<AvoidEntity> GetEntities(Expression<Func<AvoidEntity, bool>> whereExpression);
        AvoidEntity GetEntity(Expression<Func<AvoidEntity, bool>> whereExpression);
        int UpdateEntities(List<AvoidEntity> entities);
        int UpdateEntity(AvoidEntity entity);
        List<Avoid> GetModels(Expression<Func<Avoid, bool>> whereExpression);
        Avoid GetModel(Expression<Func<Avoid, bool>> whereExpression);
        int UpdateModels(List<Avoid> models);
        int UpdateModel(Avoid model);
    }
}
