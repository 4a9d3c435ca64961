/*
 * Registers AutoMapper maps for the link entities between task instances and their nodes and
 * edges. Each link entity maps both ways to its DTO through ReverseMap and one way to its model.
 * In the model-to-entity maps the TaskInstance, Node and Edge navigations are ignored, so only
 * plain members are copied and no referenced entities are built.
 */
using AutoMapper;
using WELBEZO.Data.Dtos.Flow;
using WELBEZO.Data.Entities.Flow;
using WELBEZO.Data.Models.Flow;

namespace WELBEZO.Data.Mappers
{
    /// <summary>
    /// 任务即时-节点/边的映射（任务即时实体 ⇄ 模型时需要）/ maps of the task instance node and edge links
    /// </summary>
    public class TaskInstanceLinkMapperProfile : Profile
    {
        /// <summary>
        /// 构造函数 / constructor
        /// </summary>
        public TaskInstanceLinkMapperProfile()
        {
            // AllowNullCollections keeps null collections as null in these link maps too.
            AllowNullCollections = true;

            #region TaskInstanceNodeEntity<->TaskInstanceNodeDto/TaskInstanceNode
            // ReverseMap registers the DTO-to-entity direction with no ignore rules, unlike the
            // model-to-entity map below.
            CreateMap<TaskInstanceNodeEntity, TaskInstanceNodeDto>()
                .ReverseMap();
            CreateMap<TaskInstanceNodeEntity, TaskInstanceNode>();
            // Ignoring both navigations means the entity built from a model carries only the
            // link's own values, and EF Core sees no new task instance or node to insert.
            CreateMap<TaskInstanceNode, TaskInstanceNodeEntity>()
                .ForMember(d => d.TaskInstance, o => o.Ignore())
                .ForMember(d => d.Node, o => o.Ignore());
            #endregion

            #region TaskInstanceEdgeEntity<->TaskInstanceEdgeDto/TaskInstanceEdge
            CreateMap<TaskInstanceEdgeEntity, TaskInstanceEdgeDto>()
                .ReverseMap();
            CreateMap<TaskInstanceEdgeEntity, TaskInstanceEdge>();
            // The edge link gets the same treatment: TaskInstance and Edge stay unset on the
            // entity.
            CreateMap<TaskInstanceEdge, TaskInstanceEdgeEntity>()
                .ForMember(d => d.TaskInstance, o => o.Ignore())
                .ForMember(d => d.Edge, o => o.Ignore());
            #endregion
        }
    }
}
