/*
 * Registers the AutoMapper conversions between entity types and DTO types, and between entity
 * types and model types. Entity and DTO maps run both ways by name convention, except that an
 * edge's DTO also gets its start and end node codes. Entity to model maps copy members by name and
 * flatten the zone–node join rows into direct lists. Model to entity maps ignore navigation
 * members, so converting a model copies only its other members and leaves related rows to be set
 * elsewhere.
 */
using System.Linq;
using AutoMapper;
using WELBEZO.Data.Dtos.Base;
using WELBEZO.Data.Entities.Base;
using WELBEZO.Data.Models.Base;

namespace WELBEZO.Data.Mappers;

public class BaseMapperProfile : Profile
{
    /// <summary>
    /// AutoMapper reads these CreateMap calls when the profile is added to a mapper configuration,
    /// and one map can use another whatever order they are declared in.
    /// </summary>
    public BaseMapperProfile()
    {
        // With this on, a null source collection maps to a null destination instead of an empty
        // collection, so code reading mapped collections must handle null.
        AllowNullCollections = true;
        #region 自定义实体映射

        #region Dto映射

        // ReverseMap also adds the DTO to entity direction with the same name-matching and no
        // ignored members, so nested DTO members are mapped into the entity too.
        CreateMap<MapEntity, MapDto>().ReverseMap();
        CreateMap<MapExtendEntity, MapExtendDto>().ReverseMap();
        CreateMap<ZoneEntity, ZoneDto>().ReverseMap();
        CreateMap<ZoneNodeEntity, ZoneNodeDto>().ReverseMap();
        CreateMap<ZoneExtendEntity, ZoneExtendDto>().ReverseMap();
        CreateMap<NodeEntity, NodeDto>().ReverseMap();
        CreateMap<NodePositionEntity, NodePositionDto>().ReverseMap();
        CreateMap<NodeActionEntity, NodeActionDto>().ReverseMap();
        CreateMap<NodeActionParameterEntity, NodeActionParameterDto>().ReverseMap();
        CreateMap<NodeExtendEntity, NodeExtendDto>().ReverseMap();
        // The member chain s.StartNode.Code is null-guarded by AutoMapper, so an edge whose
        // StartNode or EndNode was not loaded gets a default code rather than throwing.
        CreateMap<EdgeEntity, EdgeDto>()
            .ForMember(d => d.StartNodeCode, o => o.MapFrom(s => s.StartNode.Code))//部分属性值需构建指向其他实体的导航属性Code
            .ForMember(d => d.EndNodeCode, o => o.MapFrom(s => s.EndNode.Code));
        // Written without ReverseMap, so the two code rules above are not inverted, and this
        // direction uses only name matching.
        CreateMap<EdgeDto, EdgeEntity>();
        CreateMap<TrajectoryEntity, TrajectoryDto>().ReverseMap();
        CreateMap<ControlPointEntity, ControlPointDto>().ReverseMap();
        CreateMap<EdgeActionEntity, EdgeActionDto>().ReverseMap();
        CreateMap<EdgeActionParameterEntity, EdgeActionParameterDto>().ReverseMap();
        CreateMap<EdgeExtendEntity, EdgeExtendDto>().ReverseMap();
        #endregion
        #region Model映射
        //正向映射 -> 将实体对象ents转换为Model对象models
        //反向映射 -> 将Model对象models转换为实体对象ents
        CreateMap<MapEntity, Map>();
        // Ignoring MapExtends means mapping a Map model onto an entity neither builds nor replaces
        // the entity's extension rows.
        CreateMap<Map, MapEntity>()
            .ForMember(d => d.MapExtends, o => o.Ignore()); //忽略属性映射
        CreateMap<MapExtendEntity, MapExtend>();
        CreateMap<MapExtend, MapExtendEntity>()
            .ForMember(d => d.Map, o => o.Ignore()); //忽略属性映射
        // Each join row yields its Node, which is then mapped to the node model through the
        // NodeEntity map further down. For example, a zone with join rows for nodes A and B gets
        // Nodes = [A, B], and a zone with no join rows gets an empty list.
        CreateMap<ZoneEntity, Zone>()
            .ForMember(d => d.Nodes, o => o.MapFrom(_ => _.ZoneNodes.Select(_ => _.Node)));
        // Zone membership is not rebuilt from the model's Nodes, because the join rows are ignored
        // here.
        CreateMap<Zone, ZoneEntity>()
            .ForMember(d => d.ZoneNodes, o => o.Ignore()) //忽略属性映射
            .ForMember(d => d.ZoneExtends, o => o.Ignore()); //忽略属性映射
        CreateMap<ZoneNodeEntity, ZoneNode>();
        // Only the join row's own members are copied, and its Zone and Node references stay unset.
        CreateMap<ZoneNode, ZoneNodeEntity>()
            .ForMember(d => d.Zone, o => o.Ignore()) //忽略属性映射
            .ForMember(d => d.Node, o => o.Ignore()); //忽略属性映射
        CreateMap<ZoneExtendEntity, ZoneExtend>();
        CreateMap<ZoneExtend, ZoneExtendEntity>()
            .ForMember(d => d.Zone, o => o.Ignore()); //忽略属性映射
        // This is the mirror of the Zone rule: a node's Zones come from the Zone side of its join
        // rows.
        CreateMap<NodeEntity, Node>()
            .ForMember(d => d.Zones, o => o.MapFrom(_ => _.ZoneNodes.Select(_ => _.Zone)));
        // A node entity is referenced from cars, edges, tasks, zones and its own detail rows. All
        // of those members are ignored here, so a Node model changes only the node's own fields.
        CreateMap<Node, NodeEntity>()
            .ForMember(d => d.ZoneNodes, o => o.Ignore()) //忽略属性映射
            .ForMember(d => d.Standbys, o => o.Ignore()) //忽略属性映射
            .ForMember(d => d.Charges, o => o.Ignore()) //忽略属性映射
            .ForMember(d => d.Avoids, o => o.Ignore()) //忽略属性映射
            .ForMember(d => d.OccupyCar, o => o.Ignore()) //忽略属性映射
            .ForMember(d => d.NodePosition, o => o.Ignore()) //忽略属性映射
            .ForMember(d => d.NodeActions, o => o.Ignore()) //忽略属性映射
            .ForMember(d => d.NodeExtends, o => o.Ignore()) //忽略属性映射
            .ForMember(d => d.EdgeStartNodes, o => o.Ignore()) //忽略属性映射
            .ForMember(d => d.EdgeEndNodes, o => o.Ignore()) //忽略属性映射
            .ForMember(d => d.CarPrevNodes, o => o.Ignore()) //忽略属性映射
            .ForMember(d => d.CarCurrNodes, o => o.Ignore()) //忽略属性映射
            .ForMember(d => d.CarNextNodes, o => o.Ignore()) //忽略属性映射
            .ForMember(d => d.CarStartNodes, o => o.Ignore()) //忽略属性映射
            .ForMember(d => d.CarEndNodes, o => o.Ignore()) //忽略属性映射
            .ForMember(d => d.CarNodes, o => o.Ignore()) //忽略属性映射
            .ForMember(d => d.TaskTemplateProcesses, o => o.Ignore()) //忽略属性映射
            .ForMember(d => d.TaskInstanceProcesses, o => o.Ignore()) //忽略属性映射
            .ForMember(d => d.TaskInstanceNodes, o => o.Ignore()); //忽略属性映射
        CreateMap<NodePositionEntity, NodePosition>();
        CreateMap<NodePosition, NodePositionEntity>()
            .ForMember(d => d.Node, o => o.Ignore()); //忽略属性映射
        CreateMap<NodeActionEntity, NodeAction>();
        CreateMap<NodeAction, NodeActionEntity>()
            .ForMember(d => d.Node, o => o.Ignore()) //忽略属性映射
            .ForMember(d => d.NodeActionParameters, o => o.Ignore()); //忽略属性映射
        CreateMap<NodeActionParameterEntity, NodeActionParameter>();
        CreateMap<NodeActionParameter, NodeActionParameterEntity>()
            .ForMember(d => d.NodeAction, o => o.Ignore()); //忽略属性映射
        CreateMap<NodeExtendEntity, NodeExtend>();
        CreateMap<NodeExtend, NodeExtendEntity>()
            .ForMember(d => d.Node, o => o.Ignore()); //忽略属性映射
        CreateMap<EdgeEntity, Edge>();
        // As with nodes, every related car, task, trajectory, action and extension member is
        // ignored, including CarEdges, so only the edge's own fields come from the model.
        CreateMap<Edge, EdgeEntity>()
            .ForMember(d => d.OccupyCar, o => o.Ignore()) //忽略属性映射
            .ForMember(d => d.Trajectory, o => o.Ignore()) //忽略属性映射
            .ForMember(d => d.EdgeActions, o => o.Ignore()) //忽略属性映射
            .ForMember(d => d.EdgeExtends, o => o.Ignore()) //忽略属性映射
            .ForMember(d => d.StartNode, o => o.Ignore()) //忽略属性映射
            .ForMember(d => d.EndNode, o => o.Ignore()) //忽略属性映射
            .ForMember(d => d.CarPrevEdges, o => o.Ignore()) //忽略属性映射
            .ForMember(d => d.CarCurrEdges, o => o.Ignore()) //忽略属性映射
            .ForMember(d => d.CarNextEdges, o => o.Ignore()) //忽略属性映射
            .ForMember(d => d.CarStartEdges, o => o.Ignore()) //忽略属性映射
            .ForMember(d => d.CarEndEdges, o => o.Ignore()) //忽略属性映射
            .ForMember(d => d.CarEdges, o => o.Ignore())
            .ForMember(d => d.TaskTemplateProcesses, o => o.Ignore()) //忽略属性映射
            .ForMember(d => d.TaskInstanceProcesses, o => o.Ignore()) //忽略属性映射
            .ForMember(d => d.TaskInstanceEdges, o => o.Ignore()); //忽略属性映射
        CreateMap<TrajectoryEntity, Trajectory>();
        // The control points are not mapped from the model, so a trajectory's points keep whatever
        // the entity already holds.
        CreateMap<Trajectory, TrajectoryEntity>()
            .ForMember(d => d.Edge, o => o.Ignore()) //忽略属性映射
            .ForMember(d => d.ControlPoints, o => o.Ignore()); //忽略属性映射
        CreateMap<ControlPointEntity, ControlPoint>();
        CreateMap<ControlPoint, ControlPointEntity>()
            .ForMember(d => d.Trajectory, o => o.Ignore()); //忽略属性映射
        CreateMap<EdgeActionEntity, EdgeAction>();
        CreateMap<EdgeAction, EdgeActionEntity>()
            .ForMember(d => d.Edge, o => o.Ignore()) //忽略属性映射
            .ForMember(d => d.EdgeActionParameters, o => o.Ignore()); //忽略属性映射
        CreateMap<EdgeActionParameterEntity, EdgeActionParameter>();
        CreateMap<EdgeActionParameter, EdgeActionParameterEntity>()
            .ForMember(d => d.EdgeAction, o => o.Ignore()); //忽略属性映射
        CreateMap<EdgeExtendEntity, EdgeExtend>();
        // The child-to-parent reference is ignored here, as in the other extension and parameter
        // maps above.
        CreateMap<EdgeExtend, EdgeExtendEntity>()
            .ForMember(d => d.Edge, o => o.Ignore()); //忽略属性映射
        #endregion

        #endregion
    }
}
