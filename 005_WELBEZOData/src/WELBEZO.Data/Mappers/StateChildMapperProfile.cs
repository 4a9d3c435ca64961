/*
 * Registers AutoMapper maps in both directions for each child of a state and their nested parts:
 * AGV position, velocity, battery, safety, node and edge states, trajectories, loads, action
 * states, errors and infos. Entity-to-model maps are plain convention maps. Each model-to-entity
 * map ignores the navigation back to the owning entity (State, NodeState, EdgeState, Trajectory,
 * Load, Error or Info), so mapping a model never builds a new parent object. Node positions and
 * trajectories also skip their Node or Edge navigation.
 */
using AutoMapper;
using WELBEZO.Data.Entities.State;
using WELBEZO.Data.Models.State;

namespace WELBEZO.Data.Mappers
{
    /// <summary>
    /// 状态子对象实体 ⇄ 模型映射（StateEntity ⇄ State 携带这些子对象）/ entity ⇄ model maps of the children of State
    /// </summary>
    public class StateChildMapperProfile : Profile
    {
        /// <summary>
        /// 构造函数：反向映射忽略父对象与跨聚合导航 / constructor: the reverse maps skip the parent and cross-aggregate navigations
        /// </summary>
        public StateChildMapperProfile()
        {
            // As in the other profiles, null child collections stay null rather than becoming
            // empty.
            AllowNullCollections = true;

            CreateMap<AgvPositionEntity, AgvPosition>();
            // Ignoring State leaves the entity's parent navigation unset, so AutoMapper never
            // creates a StateEntity from a child model. The same rule repeats for each child map
            // below.
            CreateMap<AgvPosition, AgvPositionEntity>().ForMember(d => d.State, o => o.Ignore());
            CreateMap<VelocityEntity, Velocity>();
            CreateMap<Velocity, VelocityEntity>().ForMember(d => d.State, o => o.Ignore());
            CreateMap<BatteryStateEntity, BatteryState>();
            CreateMap<BatteryState, BatteryStateEntity>().ForMember(d => d.State, o => o.Ignore());
            CreateMap<SafetyStateEntity, SafetyState>();
            CreateMap<SafetyState, SafetyStateEntity>().ForMember(d => d.State, o => o.Ignore());

            CreateMap<NodeStateEntity, NodeState>();
            // The node state map skips only its State parent. Nested node positions are mapped by
            // the map that follows.
            CreateMap<NodeState, NodeStateEntity>().ForMember(d => d.State, o => o.Ignore());
            CreateMap<NodePositionEntity, NodePosition>();
            // A node position has two navigations to skip: its owning NodeState, and the Node it
            // refers to, which lies outside the state aggregate.
            CreateMap<NodePosition, NodePositionEntity>()
                .ForMember(d => d.NodeState, o => o.Ignore())
                .ForMember(d => d.Node, o => o.Ignore());

            CreateMap<EdgeStateEntity, EdgeState>();
            // The edge state map skips only its State parent; its trajectory is mapped by the maps
            // below.
            CreateMap<EdgeState, EdgeStateEntity>().ForMember(d => d.State, o => o.Ignore());
            CreateMap<TrajectoryEntity, Trajectory>();
            // Trajectory maps likewise skip both the owning EdgeState and the Edge outside the
            // aggregate. These types come from the State namespaces, separate from the order
            // trajectory table.
            CreateMap<Trajectory, TrajectoryEntity>()
                .ForMember(d => d.EdgeState, o => o.Ignore())
                .ForMember(d => d.Edge, o => o.Ignore());
            CreateMap<ControlPointEntity, ControlPoint>();
            // Control points sit one level lower, so the parent they skip is the Trajectory.
            CreateMap<ControlPoint, ControlPointEntity>().ForMember(d => d.Trajectory, o => o.Ignore());

            CreateMap<LoadEntity, Load>();
            CreateMap<Load, LoadEntity>().ForMember(d => d.State, o => o.Ignore());
            CreateMap<BoundingBoxReferenceEntity, BoundingBoxReference>();
            // Bounding box references and load dimensions belong to a load, so Load is the
            // navigation they skip.
            CreateMap<BoundingBoxReference, BoundingBoxReferenceEntity>().ForMember(d => d.Load, o => o.Ignore());
            CreateMap<LoadDimensionsEntity, LoadDimensions>();
            CreateMap<LoadDimensions, LoadDimensionsEntity>().ForMember(d => d.Load, o => o.Ignore());

            CreateMap<ActionStateEntity, ActionState>();
            CreateMap<ActionState, ActionStateEntity>().ForMember(d => d.State, o => o.Ignore());
            CreateMap<ErrorEntity, Error>();
            // Errors hang off the state, and their references hang off the error, so each level
            // skips only its own parent.
            CreateMap<Error, ErrorEntity>().ForMember(d => d.State, o => o.Ignore());
            CreateMap<ErrorReferenceEntity, ErrorReference>();
            // An error reference skips the Error it belongs to, not the State above it.
            CreateMap<ErrorReference, ErrorReferenceEntity>().ForMember(d => d.Error, o => o.Ignore());
            CreateMap<InfoEntity, Info>();
            CreateMap<Info, InfoEntity>().ForMember(d => d.State, o => o.Ignore());
            CreateMap<InfoReferenceEntity, InfoReference>();
            // Info references follow the same two-level rule as error references.
            CreateMap<InfoReference, InfoReferenceEntity>().ForMember(d => d.Info, o => o.Ignore());
        }
    }
}
