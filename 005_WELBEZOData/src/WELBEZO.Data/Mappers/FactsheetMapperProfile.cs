/*
 * AutoMapper profile that sets up conversions between the factsheet entity classes and their DTOs
 * in both directions, and between the factsheet entity and the factsheet model. AutoMapper maps
 * nested members by looking up the registered map for each member's type pair, so the top-level
 * factsheet map relies on the nested pair registrations below it. The using aliases bind each
 * short entity name to the WELBEZO.Data.Entities.Factsheet namespace, even though
 * WELBEZO.Data.Entities.Data is also imported.
 */
using AutoMapper;
using WELBEZO.Data.Dtos.Factsheet;
using WELBEZO.Data.Entities.Data;
using WELBEZO.Data.Entities.Factsheet;
using ActionParameterEntity = WELBEZO.Data.Entities.Factsheet.ActionParameterEntity;
using AgvActionEntity = WELBEZO.Data.Entities.Factsheet.AgvActionEntity;
using AgvGeometryEntity = WELBEZO.Data.Entities.Factsheet.AgvGeometryEntity;
using BoundingBoxReferenceEntity = WELBEZO.Data.Entities.Factsheet.BoundingBoxReferenceEntity;
using Envelopes2dEntity = WELBEZO.Data.Entities.Factsheet.Envelopes2dEntity;
using Envelopes3dEntity = WELBEZO.Data.Entities.Factsheet.Envelopes3dEntity;
using FactsheetModel = WELBEZO.Data.Models.Factsheet.Factsheet;
using LoadDimensionsEntity = WELBEZO.Data.Entities.Factsheet.LoadDimensionsEntity;
using LoadSetEntity = WELBEZO.Data.Entities.Factsheet.LoadSetEntity;
using LoadSpecificationEntity = WELBEZO.Data.Entities.Factsheet.LoadSpecificationEntity;
using LocalizationParametersEntity = WELBEZO.Data.Entities.Factsheet.LocalizationParametersEntity;
using MaxArrayLensEntity = WELBEZO.Data.Entities.Factsheet.MaxArrayLensEntity;
using MaxStringLensEntity = WELBEZO.Data.Entities.Factsheet.MaxStringLensEntity;
using OptionalParameterEntity = WELBEZO.Data.Entities.Factsheet.OptionalParameterEntity;
using PhysicalParametersEntity = WELBEZO.Data.Entities.Factsheet.PhysicalParametersEntity;
using PolygonPointEntity = WELBEZO.Data.Entities.Factsheet.PolygonPointEntity;
using PositionEntity = WELBEZO.Data.Entities.Factsheet.PositionEntity;
using ProtocolFeaturesEntity = WELBEZO.Data.Entities.Factsheet.ProtocolFeaturesEntity;
using ProtocolLimitsEntity = WELBEZO.Data.Entities.Factsheet.ProtocolLimitsEntity;
using TimingEntity = WELBEZO.Data.Entities.Factsheet.TimingEntity;
using TypeSpecificationEntity = WELBEZO.Data.Entities.Factsheet.TypeSpecificationEntity;
using WheelDefinitionEntity = WELBEZO.Data.Entities.Factsheet.WheelDefinitionEntity;

namespace WELBEZO.Data.Mappers
{
    /// <summary>
    /// AutoMapper reads these maps when the profile is added to a mapper configuration, and the
    /// constructor below is where they are defined.
    /// </summary>
    public class FactsheetMapperProfile : Profile
    {
        public FactsheetMapperProfile()
        {
            // With this set, a null source collection maps to a null destination collection.
            // AutoMapper's default would instead produce an empty collection.
            AllowNullCollections = true;

            // Actual mapping between entity and DTO classes in both directions.
            CreateMap<FactsheetEntity, FactsheetDto>().ReverseMap();
            // AutoMapper uses these pair maps for the nested members of a factsheet. If a nested
            // type pair has no map, mapping a factsheet that holds that member fails with a
            // missing-map error.
            CreateMap<TypeSpecificationEntity, TypeSpecificationDto>().ReverseMap();
            CreateMap<PhysicalParametersEntity, PhysicalParametersDto>().ReverseMap();
            CreateMap<ProtocolLimitsEntity, ProtocolLimitsDto>().ReverseMap();
            CreateMap<MaxStringLensEntity, MaxStringLensDto>().ReverseMap();
            CreateMap<MaxArrayLensEntity, MaxArrayLensDto>().ReverseMap();
            CreateMap<TimingEntity, TimingDto>().ReverseMap();
            CreateMap<ProtocolFeaturesEntity, ProtocolFeaturesDto>().ReverseMap();
            CreateMap<OptionalParameterEntity, OptionalParameterDto>().ReverseMap();
            CreateMap<AgvActionEntity, AgvActionDto>().ReverseMap();
            // Each ReverseMap adds the opposite map, from DTO to entity, and matches members by
            // name just as the forward map does.
            CreateMap<ActionParameterEntity, ActionParameterDto>().ReverseMap();
            CreateMap<AgvGeometryEntity, AgvGeometryDto>().ReverseMap();
            CreateMap<WheelDefinitionEntity, WheelDefinitionDto>().ReverseMap();
            CreateMap<PositionEntity, PositionDto>().ReverseMap();
            CreateMap<Envelopes2dEntity, Envelopes2dDto>().ReverseMap();
            CreateMap<PolygonPointEntity, PolygonPointDto>().ReverseMap();
            CreateMap<Envelopes3dEntity, Envelopes3dDto>().ReverseMap();
            CreateMap<LoadSpecificationEntity, LoadSpecificationDto>().ReverseMap();
            CreateMap<LoadSetEntity, LoadSetDto>().ReverseMap();
            CreateMap<BoundingBoxReferenceEntity, BoundingBoxReferenceDto>().ReverseMap();
            CreateMap<LoadDimensionsEntity, LoadDimensionsDto>().ReverseMap();
            CreateMap<LocalizationParametersEntity, LocalizationParametersDto>().ReverseMap();

            // Mapping to/from Models.
            CreateMap<FactsheetEntity, FactsheetModel>();
            // This map is declared on its own rather than through ReverseMap so that Car can be
            // excluded. When mapping onto an existing entity, Car keeps its current value. On a
            // new entity, Car stays at its default. Because the member is explicitly ignored,
            // configuration validation does not report it as unmapped.
            CreateMap<FactsheetModel, FactsheetEntity>()
                .ForMember(d => d.Car, o => o.Ignore());
        }
    }
}
