/*
 * Configures AutoMapper conversions for vehicle state. The state entity and its related types,
 * such as node and edge states, positions, velocity, loads, actions, battery, errors, info and
 * safety, map both ways to their DTOs. The state entity also maps to and from the model.
 */
using AutoMapper;
using WELBEZO.Data.Dtos.State;
using WELBEZO.Data.Entities.State;
using WELBEZO.Data.Models.State;

namespace WELBEZO.Data.Mappers
{
	/// <summary>
	/// 表示一个状态映射器模型文件。
	/// </summary>
	public class StateMapperProfile : Profile
	{
		/// <summary>
		/// 初始化<see cref="StateMapperProfile"/>类的新实例。
		/// </summary>
		public StateMapperProfile()
		{
			// Because null collections are allowed, a missing list in the source stays null in the
			// result instead of becoming an empty list.
			AllowNullCollections = true;
			CreateMap<StateEntity, StateDto>().ReverseMap();
			CreateMap<NodeStateEntity, NodeStateDto>().ReverseMap();
			CreateMap<NodePositionEntity, NodePositionDto>().ReverseMap();
			CreateMap<EdgeStateEntity, EdgeStateDto>().ReverseMap();
			CreateMap<TrajectoryEntity, TrajectoryDto>().ReverseMap();
			CreateMap<ControlPointEntity, ControlPointDto>().ReverseMap();
			CreateMap<AgvPositionEntity, AgvPositionDto>().ReverseMap();
			CreateMap<VelocityEntity, VelocityDto>().ReverseMap();
			CreateMap<LoadEntity, LoadDto>().ReverseMap();
			CreateMap<BoundingBoxReferenceEntity, BoundingBoxReferenceDto>().ReverseMap();
			CreateMap<LoadDimensionsEntity, LoadDimensionsDto>().ReverseMap();
			CreateMap<ActionStateEntity, ActionStateDto>().ReverseMap();
			CreateMap<BatteryStateEntity, BatteryStateDto>().ReverseMap();
			CreateMap<ErrorEntity, ErrorDto>().ReverseMap();
			CreateMap<ErrorReferenceEntity, ErrorReferenceDto>().ReverseMap();
			CreateMap<InfoEntity, InfoDto>().ReverseMap();
			CreateMap<InfoReferenceEntity, InfoReferenceDto>().ReverseMap();
			CreateMap<SafetyStateEntity, SafetyStateDto>().ReverseMap();
			// The entity-to-model map uses name matching only. The reverse map is declared
			// separately so that Car can be skipped, which keeps an existing entity's car
			// reference from being overwritten by the model.
			CreateMap<StateEntity, State>();
			CreateMap<State, StateEntity>().ForMember(d => d.Car, o => o.Ignore());
		}
	}
}
