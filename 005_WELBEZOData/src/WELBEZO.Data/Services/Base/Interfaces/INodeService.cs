using Common.Frame.Contexts;
using Common.Service.Pager;
using Common.Service.Pager.Models;
using Common.Service.Services.Interfaces;
using WELBEZO.Data.Dtos.Base;
using WELBEZO.Data.Entities.Base;
using WELBEZO.Data.Models.Base;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace WELBEZO.Data.Services.Base.Interfaces;

/// <summary>
/// 节点服务接口.
/// </summary>
public interface INodeService : IAuditService<FrameContext, NodeEntity, NodeDto>
{
    /// <summary>
    /// 获取Page.
    /// </summary>
    /// <param name="page"></param>
    /// <returns></returns>
    Task<IPage<NodeDto>> SelectGetPageAsync(Page page);

    /// <summary>
    /// 获取实体区信息.
    /// </summary>
    /// <param name="nodeDto">实体对象.</param>
    /// <returns>区实体对象.</returns>
    List<ZoneDto> GetZones(NodeDto nodeDto);

    /// <summary>
    /// 获取节点位置.
    /// </summary>
    /// <param name="nodeDto">实体对象.</param>
    /// <returns>节点位置实体对象.</returns>
    NodePositionDto GetNodePosition(NodeDto nodeDto);

    /// <summary>
    /// 获取节点动作.
    /// </summary>
    /// <param name="nodeDto">实体对象.</param>
    /// <returns>节点动作实体对象集合.</returns>
    List<NodeActionDto> GetActions(NodeDto nodeDto);

    /// <summary>
    /// 获取节点动作参数.
    /// </summary>
    /// <param name="nodeDto">实体对象.</param>
    /// <returns>节点动作参数实体对象集合.</returns>
    List<NodeActionParameterDto> GetActionParameters(NodeDto nodeDto);

    /// <summary>
    /// 获取节点动作参数.
    /// </summary>
    /// <param name="nodeActionDto">实体对象.</param>
    /// <returns>节点动作参数实体对象集合.</returns>
    List<NodeActionParameterDto> GetActionParameters(NodeActionDto nodeActionDto);

    /// <summary>
    /// 获取节点拓展.
    /// </summary>
    /// <param name="nodeDto">实体对象.</param>
    /// <returns>节点拓展实体对象集合.</returns>
    List<NodeExtendDto> GetExtends(NodeDto nodeDto);

    /// <summary>
    /// 获取实体数据库映射.
    /// </summary>
    /// <param name="whereExpression">模型条件.</param>
    /// <returns>实体更新是否成功.</returns>
    List<NodeEntity> GetEntities(System.Linq.Expressions.Expression<System.Func<NodeEntity, bool>>? whereExpression);

    /// <summary>
    /// 获取实体数据库映射.
    /// </summary>
    /// <param name="whereExpression">模型条件.</param>
    /// <returns>实体更新是否成功.</returns>
    NodeEntity? GetEntity(System.Linq.Expressions.Expression<System.Func<NodeEntity, bool>>? whereExpression);

    /// <summary>
    /// 更新实体数据库映射.
    /// </summary>
    /// <param name="entities">实体对象数组.</param>
    /// <returns>实体更新是否成功.</returns>
    int UpdateEntities(List<NodeEntity> entities);

    /// <summary>
    /// 更新实体数据库映射.
    /// </summary>
    /// <param name="entity">实体对象.</param>
    /// <returns>实体更新是否成功.</returns>
    int UpdateEntity(NodeEntity entity);

    /// <summary>
    /// 获取模型.
    /// </summary>
    /// <param name="whereExpression">模型条件.</param>
    /// <returns>模型查询是否成功.</returns>
    List<Node> GetModels(System.Linq.Expressions.Expression<System.Func<Node, bool>> whereExpression);

    /// <summary>
    /// 获取模型.
    /// </summary>
    /// <param name="whereExpression">模型条件.</param>
    /// <returns>模型查询是否成功.</returns>
    Node? GetModel(System.Linq.Expressions.Expression<System.Func<Node, bool>> whereExpression);

    /// <summary>
    /// 更新模型.
    /// </summary>
    /// <param name="models">模型对象数组.</param>
    /// <returns>模型更新是否成功.</returns>
    int UpdateModels(List<Node> models);

    /// <summary>
    /// 更新模型.
    /// </summary>
    /// <param name="model">模型对象.</param>
    /// <returns>模型更新是否成功.</returns>
    int UpdateModel(Node model);
}
