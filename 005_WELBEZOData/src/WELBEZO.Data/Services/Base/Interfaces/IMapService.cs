using Common.Frame.Contexts;
using Common.Service.Services.Interfaces;
using WELBEZO.Data.Dtos.Base;
using WELBEZO.Data.Entities.Base;
using WELBEZO.Data.Models.Base;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace WELBEZO.Data.Services.Base.Interfaces;

/// <summary>
/// 地图服务接口.
/// </summary>
public interface IMapService : IAuditService<FrameContext, MapEntity, MapDto>
{
    /// <summary>
    /// 获取编辑数据.
    /// </summary>
    /// <param name="cancellationToken">停止时的通知.</param>
    /// <returns>地图实体.</returns>
    Task<MapDto> GetEditorAsync(System.Threading.CancellationToken cancellationToken = default);

    /// <summary>
    /// 获取地图拓展信息.
    /// </summary>
    /// <param name="mapDto">实体对象.</param>
    /// <returns>拓展实体对象.</returns>
    List<MapExtendDto> GetExtends(MapDto mapDto);

    /// <summary>
    /// 获取实体数据库映射.
    /// </summary>
    /// <param name="whereExpression">模型条件.</param>
    /// <returns>实体更新是否成功.</returns>
    List<MapEntity> GetEntities(Expression<System.Func<MapEntity, bool>>? whereExpression);

    /// <summary>
    /// 获取实体数据库映射.
    /// </summary>
    /// <param name="whereExpression">模型条件.</param>
    /// <returns>实体更新是否成功.</returns>
    MapEntity? GetEntity(Expression<System.Func<MapEntity, bool>>? whereExpression);

    /// <summary>
    /// 更新实体数据库映射.
    /// </summary>
    /// <param name="entities">实体对象数组.</param>
    /// <returns>实体更新是否成功.</returns>
    int UpdateEntities(List<MapEntity> entities);

    /// <summary>
    /// 更新实体数据库映射.
    /// </summary>
    /// <param name="entity">实体对象.</param>
    /// <returns>实体更新是否成功.</returns>
    int UpdateEntity(MapEntity entity);

    /// <summary>
    /// 获取模型.
    /// </summary>
    /// <param name="whereExpression">模型条件.</param>
    /// <returns>模型查询是否成功.</returns>
    List<Map> GetModels(Expression<System.Func<Map, bool>> whereExpression);

    /// <summary>
    /// 获取模型.
    /// </summary>
    /// <param name="whereExpression">模型条件.</param>
    /// <returns>模型查询是否成功.</returns>
    Map? GetModel(Expression<System.Func<Map, bool>> whereExpression);

    /// <summary>
    /// 更新模型.
    /// </summary>
    /// <param name="models">模型对象数组.</param>
    /// <returns>模型更新是否成功.</returns>
    int UpdateModels(List<Map> models);

    /// <summary>
    /// 更新模型.
    /// </summary>
    /// <param name="model">模型对象.</param>
    /// <returns>模型更新是否成功.</returns>
    int UpdateModel(Map model);

    /// <summary>
    /// 保存数据.
    /// </summary>
    /// <param name="mapDto">地图实体对象.</param>
    /// <param name="mapExtendDtos">地图拓展实体对象集合.</param>
    /// <param name="nodeDtos">节点实体对象集合.</param>
    /// <param name="nodePositionDtos">节点位置实体对象集合.</param>
    /// <param name="nodeActionDtos">节点动作实体对象集合.</param>
    /// <param name="nodeActionParamDtos">节点动作参数实体对象集合.</param>
    /// <param name="nodeExtendDtos">节点拓展实体对象集合.</param>
    /// <param name="edgeDtos">边实体对象集合.</param>
    /// <param name="trajectoryDtos">轨迹实体对象集合.</param>
    /// <param name="controlPointDtos">控制点实体对象集合.</param>
    /// <param name="edgeActionDtos">边动作实体对象集合.</param>
    /// <param name="edgeActionParamDtos">边动作参数实体对象集合.</param>
    /// <param name="edgeExtendDtos">边拓展实体对象集合.</param>
    /// <param name="zoneDtos">分区对象集合.</param>
    /// <param name="zoneNodeDtos">区关联节点对象集合.</param>
    /// <param name="zoneExtendDtos">分区拓展对象集合.</param>
    /// <returns>保存数据是否成功.</returns>
    int Save(
        MapDto mapDto,
        List<MapExtendDto> mapExtendDtos,
        List<NodeDto> nodeDtos,
        List<NodePositionDto> nodePositionDtos,
        List<NodeActionDto> nodeActionDtos,
        List<NodeActionParameterDto> nodeActionParamDtos,
        List<NodeExtendDto> nodeExtendDtos,
        List<EdgeDto> edgeDtos,
        List<TrajectoryDto> trajectoryDtos,
        List<ControlPointDto> controlPointDtos,
        List<EdgeActionDto> edgeActionDtos,
        List<EdgeActionParameterDto> edgeActionParamDtos,
        List<EdgeExtendDto> edgeExtendDtos,
        List<ZoneDto> zoneDtos,
        List<ZoneNodeDto> zoneNodeDtos,
        List<ZoneExtendDto> zoneExtendDtos);
}
