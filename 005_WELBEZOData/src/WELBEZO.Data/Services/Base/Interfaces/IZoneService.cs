using Common.Frame.Contexts;
using Common.Service.Pager;
using Common.Service.Pager.Models;
using Common.Service.Services.Interfaces;
using WELBEZO.Data.Dtos.Base;
using WELBEZO.Data.Entities.Base;
using WELBEZO.Data.Models.Base;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace WELBEZO.Data.Services.Base.Interfaces;

/// <summary>
/// 区服务接口.
/// </summary>
public interface IZoneService : IAuditService<FrameContext, ZoneEntity, ZoneDto>
{
    /// <summary>
    /// 获取区关联节点.
    /// </summary>
    /// <param name="keyValue">节点标识.</param>
    /// <param name="page">分页实体.</param>
    /// <returns>节点分页.</returns>
    Task<IPage<NodeDto>> NodeToPageAsync(string keyValue, Page page);

    /// <summary>
    /// 获取节点.
    /// </summary>
    /// <param name="zoneDto">实体对象.</param>
    /// <returns>节点实体对象.</returns>
    List<NodeDto> GetNodes(ZoneDto zoneDto);

    /// <summary>
    /// 获取区拓展.
    /// </summary>
    /// <param name="zoneDto">实体对象.</param>
    /// <returns>分区拓展实体对象集合.</returns>
    List<ZoneExtendDto> GetExtends(ZoneDto zoneDto);

    /// <summary>
    /// 获取实体数据库映射.
    /// </summary>
    /// <param name="whereExpression">模型条件.</param>
    /// <returns>实体更新是否成功.</returns>
    List<ZoneEntity> GetEntities(Expression<System.Func<ZoneEntity, bool>>? whereExpression);

    /// <summary>
    /// 获取实体数据库映射.
    /// </summary>
    /// <param name="whereExpression">模型条件.</param>
    /// <returns>实体更新是否成功.</returns>
    ZoneEntity? GetEntity(Expression<System.Func<ZoneEntity, bool>>? whereExpression);

    /// <summary>
    /// 更新实体数据库映射.
    /// </summary>
    /// <param name="entities">实体对象数组.</param>
    /// <returns>实体更新是否成功.</returns>
    int UpdateEntities(List<ZoneEntity> entities);

    /// <summary>
    /// 更新实体数据库映射.
    /// </summary>
    /// <param name="entity">实体对象.</param>
    /// <returns>实体更新是否成功.</returns>
    int UpdateEntity(ZoneEntity entity);

    /// <summary>
    /// 获取模型.
    /// </summary>
    /// <param name="whereExpression">模型条件.</param>
    /// <returns>模型查询是否成功.</returns>
    List<Zone> GetModels(Expression<System.Func<Zone, bool>> whereExpression);

    /// <summary>
    /// 获取模型.
    /// </summary>
    /// <param name="whereExpression">模型条件.</param>
    /// <returns>模型查询是否成功.</returns>
    Zone? GetModel(Expression<System.Func<Zone, bool>> whereExpression);

    /// <summary>
    /// 更新模型.
    /// </summary>
    /// <param name="models">模型对象数组.</param>
    /// <returns>模型更新是否成功.</returns>
    int UpdateModels(List<Zone> models);

    /// <summary>
    /// 更新模型.
    /// </summary>
    /// <param name="model">模型对象.</param>
    /// <returns>模型更新是否成功.</returns>
    int UpdateModel(Zone model);
}
