/*
 * Configures AutoMapper conversions for orders and their nodes, edges, trajectories, control
 * points and actions, between entities and DTOs, and also between the order entity and model.
 * Entity-to-DTO maps flatten related objects into plain fields, while the separately declared
 * reverse maps match members by name only.
 */
using AutoMapper;
using WELBEZO.Data.Dtos.Order;
using WELBEZO.Data.Entities.Order;
using WELBEZO.Data.Models.Order;

namespace WELBEZO.Data.Mappers;

/// <summary>
/// 订单映射器模型文件。
/// </summary>
public class OrderMapperProfile : Profile
{
	/// <summary>初始化<see cref="OrderMapperProfile"/>类的新实例。</summary>
	public OrderMapperProfile()
	{
		AllowNullCollections = true;
		CreateMap<OrderEntity, OrderDto>().ReverseMap();
		// For example, a node at X 1.5, Y 2.0, Theta 0.7 yields NodePositionX 1.5, NodePositionY
		// 2.0 and NodePositionTheta 0.7.
		CreateMap<NodeEntity, NodeDto>()
            .ForMember(d => d.NodePositionX, o => o.MapFrom(s => s.NodePosition.X))
            .ForMember(d => d.NodePositionY, o => o.MapFrom(s => s.NodePosition.Y))
            .ForMember(d => d.NodePositionTheta, o => o.MapFrom(s => s.NodePosition.Theta));
		CreateMap<NodeDto, NodeEntity>();
		CreateMap<NodePositionEntity, NodePositionDto>().ReverseMap();
		// Edges carry the codes of their start and end nodes instead of the node objects, so these
		// codes stay empty unless StartNode and EndNode are loaded.
		CreateMap<EdgeEntity, EdgeDto>()
            .ForMember(d => d.StartNodeCode, o => o.MapFrom(s => s.StartNode.Code))
            .ForMember(d => d.EndNodeCode, o => o.MapFrom(s => s.EndNode.Code));
		CreateMap<EdgeDto, EdgeEntity>();
		CreateMap<TrajectoryEntity, TrajectoryDto>().ReverseMap();
		CreateMap<ControlPointEntity, ControlPointDto>().ReverseMap();
		CreateMap<ActionEntity, ActionDto>().ReverseMap();
		CreateMap<ActionParameterEntity, ActionParameterDto>().ReverseMap();
        CreateMap<OrderEntity,Order>();
        // Car is ignored, so mapping a model onto an existing entity keeps that entity's car
        // reference.
        CreateMap<Order,OrderEntity>().ForMember(d => d.Car, o => o.Ignore());
	}
}
