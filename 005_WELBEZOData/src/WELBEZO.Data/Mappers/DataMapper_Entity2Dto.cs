/*
 * Registers AutoMapper maps between the car-related entities and their transfer objects, then
 * calls CreateEntity2ModelMaps so the same profile also holds the entity-to-model maps. The
 * outbound maps flatten referenced entities into code and name strings. The inbound maps carry no
 * custom member rules and copy members by matching name.
 */
using AutoMapper;
using WELBEZO.Data.Dtos.Data;
using WELBEZO.Data.Entities.Data;

namespace WELBEZO.Data.Mappers;

public partial class DataMapperProfile : Profile
{
    /// <summary>
    /// 实体对象转数据传输对象映射
    /// </summary>
    public DataMapperProfile()
    {
        // With this set, a null source collection stays null on the destination instead of
        // becoming an empty collection, so code that reads mapped collections must handle null.
        base.AllowNullCollections = true;

        // Every node and edge reference is read through a null check, so an unset one leaves its
        // code null. For example, a car with no PrevNode but a set CurrNode gets PrevNodeCode null
        // while CurrNodeCode holds the node's code.
        CreateMap<CarEntity, CarDto>()
            .ForMember(d => d.CarTypeCode, o => o.MapFrom(s => s.CarType.Code))
            .ForMember(d => d.CarTypeName, o => o.MapFrom(s => s.CarType.Name))
            .ForMember(d => d.PrevNodeCode, o => o.MapFrom(s => s.PrevNode == null ? null : s.PrevNode.Code))
            .ForMember(d => d.CurrNodeCode, o => o.MapFrom(s => s.CurrNode == null ? null : s.CurrNode.Code))
            .ForMember(d => d.NextNodeCode, o => o.MapFrom(s => s.NextNode == null ? null : s.NextNode.Code))
            .ForMember(d => d.StartNodeCode, o => o.MapFrom(s => s.StartNode == null ? null : s.StartNode.Code))
            .ForMember(d => d.EndNodeCode, o => o.MapFrom(s => s.EndNode == null ? null : s.EndNode.Code))
            .ForMember(d => d.PrevEdgeCode, o => o.MapFrom(s => s.PrevEdge == null ? null : s.PrevEdge.Code))
            .ForMember(d => d.CurrEdgeCode, o => o.MapFrom(s => s.CurrEdge == null ? null : s.CurrEdge.Code))
            .ForMember(d => d.NextEdgeCode, o => o.MapFrom(s => s.NextEdge == null ? null : s.NextEdge.Code))
            .ForMember(d => d.StartEdgeCode, o => o.MapFrom(s => s.StartEdge == null ? null : s.StartEdge.Code))
            .ForMember(d => d.EndEdgeCode, o => o.MapFrom(s => s.EndEdge == null ? null : s.EndEdge.Code));
        // The reverse is declared on its own rather than with ReverseMap, so none of the
        // flattening rules above are reversed.
        CreateMap<CarDto, CarEntity>();

        CreateMap<CarTypeEntity, CarTypeDto>().ReverseMap();
        CreateMap<CarNodeEntity, CarNodeDto>().ReverseMap();
        CreateMap<CarEdgeEntity, CarEdgeDto>().ReverseMap();
        CreateMap<CarExtendEntity, CarExtendDto>().ReverseMap();
        CreateMap<CarStandbyEntity, CarStandbyDto>().ReverseMap();
        // Standby, charge and avoid each expose only the referenced node's code. Declaring their
        // reverse maps separately keeps the NodeCode rule one-way.
        CreateMap<StandbyEntity, StandbyDto>().ForMember(d => d.NodeCode, o => o.MapFrom(s => s.Node.Code));
        CreateMap<StandbyDto, StandbyEntity>();
        CreateMap<CarChargeEntity, CarChargeDto>().ReverseMap();
        CreateMap<ChargeEntity, ChargeDto>().ForMember(d => d.NodeCode, o => o.MapFrom(s => s.Node.Code));
        CreateMap<ChargeDto, ChargeEntity>();
        CreateMap<CarAvoidEntity, CarAvoidDto>().ReverseMap();
        CreateMap<AvoidEntity, AvoidDto>().ForMember(d => d.NodeCode, o => o.MapFrom(s => s.Node.Code));
        CreateMap<AvoidDto, AvoidEntity>();
        // A traffic record names both cars involved by their codes.
        CreateMap<CarTrafficEntity, CarTrafficDto>()
            .ForMember(d => d.FromCarCode, o => o.MapFrom(s => s.FromCar.Code))
            .ForMember(d => d.ToCarCode, o => o.MapFrom(s => s.ToCar.Code));
        CreateMap<CarTrafficDto, CarTrafficEntity>();
        CreateMap<CarActionEntity, CarActionDto>()
            .ForMember(d => d.CarTypeCode, o => o.MapFrom(s => s.CarType.Code))
            .ForMember(d => d.CarTypeName, o => o.MapFrom(s => s.CarType.Name));
        CreateMap<CarActionDto, CarActionEntity>();

        // Adds the entity-to-model maps to this same profile, so registering DataMapperProfile
        // once brings in both sets.
        CreateEntity2ModelMaps();
    }
}
