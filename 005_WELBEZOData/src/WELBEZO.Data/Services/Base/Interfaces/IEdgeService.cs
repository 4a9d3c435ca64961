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
/// 边服务接口.
/// </summary>
public interface IEdgeService : IAuditService<FrameContext, EdgeEntity, EdgeDto>
{
    /// <summary>
    /// 获取Page.
    /// </summary>
    /// <param name="page"></param>
    /// <returns></returns>
    Task<IPage<EdgeDto>> SelectGetPageAsync(Page page);

    /// <summary>
    /// 获取实体轨迹信息.
    /// </summary>
    /// <param name="edgeDto">实体对象.</param>
    /// <returns>轨迹实体对象.</returns>
    TrajectoryDto GetTrajectory(EdgeDto edgeDto);

    /// <summary>
    /// 获取实体控制点信息.
    /// </summary>
    /// <param name="edgeDto">实体对象.</param>
    /// <returns>轨迹实体对象.</returns>
    List<ControlPointDto> GetControlPoints(EdgeDto edgeDto);

    /// <summary>
    /// 获取实体控制点信息.
    /// </summary>
    /// <param name="trajectoryDto">轨迹实体对象.</param>
    /// <returns>控制点实体对象.</returns>
    List<ControlPointDto> GetControlPoints(TrajectoryDto trajectoryDto);

    /// <summary>
    /// 获取实体动作信息.
    /// </summary>
    /// <param name="edgeDto">实体对象.</param>
    /// <returns>边动作实体对象.</returns>
    List<EdgeActionDto> GetActions(EdgeDto edgeDto);

    /// <summary>
    /// 获取边实体动作参数信息.
    /// </summary>
    /// <param name="edgeDto">实体对象.</param>
    /// <returns>边动作参数实体对象集合.</returns>
    List<EdgeActionParameterDto> GetActionParameters(EdgeDto edgeDto);

    /// <summary>
    /// 获取边实体动作参数信息.
    /// </summary>
    /// <param name="edgeActionDto">边动作实体对象.</param>
    /// <returns>边动作参数集合.</returns>
    List<EdgeActionParameterDto> GetActionParameters(EdgeActionDto edgeActionDto);

    /// <summary>
    /// 获取边拓展信息.
    /// </summary>
    /// <param name="edgeDto">实体对象.</param>
    /// <returns>边拓展实体对象.</returns>
    List<EdgeExtendDto> GetExtends(EdgeDto edgeDto);

    /// <summary>
    /// 获取实体数据库映射.
    /// </summary>
    /// <param name="whereExpression">模型条件.</param>
    /// <returns>实体更新是否成功.</returns>
    List<EdgeEntity> GetEntities(Expression<System.Func<EdgeEntity, bool>>? whereExpression);

    /// <summary>
    /// 获取实体数据库映射.
    /// </summary>
    /// <param name="whereExpression">模型条件.</param>
    /// <returns>实体更新是否成功.</returns>
    EdgeEntity? GetEntity(Expression<System.Func<EdgeEntity, bool>>? whereExpression);

    /// <summary>
    /// 更新实体数据库映射.
    /// </summary>
    /// <param name="entities">实体对象数组.</param>
    /// <returns>实体更新是否成功.</returns>
    int UpdateEntities(List<EdgeEntity> entities);

    /// <summary>
    /// 更新实体数据库映射.
    /// </summary>
    /// <param name="entity">实体对象.</param>
    /// <returns>实体更新是否成功.</returns>
    int UpdateEntity(EdgeEntity entity);

    /// <summary>
    /// 获取模型.
    /// </summary>
    /// <param name="whereExpression">模型条件.</param>
    /// <returns>模型查询是否成功.</returns>
    List<Edge> GetModels(Expression<System.Func<Edge, bool>> whereExpression);

    /// <summary>
    /// 获取模型.
    /// </summary>
    /// <param name="whereExpression">模型条件.</param>
    /// <returns>模型查询是否成功.</returns>
    Edge? GetModel(Expression<System.Func<Edge, bool>> whereExpression);

    /// <summary>
    /// 更新模型.
    /// </summary>
    /// <param name="models">模型对象数组.</param>
    /// <returns>模型更新是否成功.</returns>
    int UpdateModels(List<Edge> models);

    /// <summary>
    /// 更新模型.
    /// </summary>
    /// <param name="model">模型对象.</param>
    /// <returns>模型更新是否成功.</returns>
    int UpdateModel(Edge model);
}
