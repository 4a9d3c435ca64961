/*
 * Configures AutoMapper conversions for car instant actions and their parameters, between entities
 * and DTOs and between entities and models. Entity-to-DTO mapping flattens the owning car's code.
 * Model-to-entity maps skip the navigation properties, so those references are left as they were.
 */
using AutoMapper;
using WELBEZO.Data.Dtos.Instant;
using WELBEZO.Data.Entities.Instant;
using WELBEZO.Data.Models.Instant;

namespace WELBEZO.Data.Mappers
{
	/// <summary>
	/// 指示映射器模型文件。
	/// </summary>
	public class InstantMapperProfile : Profile
	{
		/// <summary>
		/// 初始化<see cref="InstantMapperProfile"/>类的新实例。
		/// </summary>
		public InstantMapperProfile()
		{
			AllowNullCollections = true;
			// CarCode is read through the Car navigation, so it only gets a value when Car has
			// been loaded.
			CreateMap<CarInstantActionEntity, CarInstantActionDto>()
                .ForMember(d => d.CarCode, o => o.MapFrom(s => s.Car.Code));
			// This map is declared on its own rather than with ReverseMap, so the CarCode rule
			// above is not applied backwards.
			CreateMap<CarInstantActionDto, CarInstantActionEntity>();

			CreateMap<CarInstantParameterEntity, CarInstantParameterDto>()
                .ReverseMap();

			CreateMap<CarInstantActionEntity, CarInstantAction>();
			CreateMap<CarInstantAction, CarInstantActionEntity>()
                .ForMember(d => d.Car, o => o.Ignore())
                .ForMember(d => d.CarInstantParameters, o => o.Ignore());
            
			CreateMap<CarInstantParameterEntity, CarInstantParameter>();
			CreateMap<CarInstantParameter, CarInstantParameterEntity>()
                .ForMember(d => d.CarInstantAction, o => o.Ignore());
		}
	}
}
