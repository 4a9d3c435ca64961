/*
 * Converts flow template and flow instance data between persistence entities, transfer DTOs and
 * domain models by registering AutoMapper maps in one profile constructor. Entity-to-DTO maps
 * flatten related records into code and name strings. DTO-to-entity maps copy members by matching
 * names. Model-to-entity maps ignore related records and child collections, so only a record's own
 * values are written. Templates and instances are configured in parallel, each as a root with
 * process, action and parameter levels under it.
 */
namespace WELBEZO.Data.Mappers
{
    /// <summary>
    /// AutoMapper builds these maps once when it loads the profile. A property with the same name
    /// on both sides needs no change here, but a renamed or derived one needs a ForMember.
    /// </summary>
    public class FlowMapperProfile : AutoMapper.Profile
    {
        public FlowMapperProfile()
        {
            // With this set, a null source collection maps to null rather than an empty one. A DTO
            // or model built from an entity whose children were not loaded therefore keeps null
            // instead of seeming to have zero children.
            AllowNullCollections = true;

            #region TaskTemplateEntity<->TaskTemplateDto
            // CarType is optional, so both values are guarded. A template with no car type yields
            // null CarTypeCode and CarTypeName instead of failing.
            CreateMap<Entities.Flow.TaskTemplateEntity, Dtos.Flow.TaskTemplateDto>()
                .ForMember(s => s.CarTypeCode, o => o.MapFrom(s => s.CarType != null ? s.CarType.Code : null))
                .ForMember(s => s.CarTypeName, o => o.MapFrom(s => s.CarType != null ? s.CarType.Name : null));

            // A plain CreateMap does no unflattening, so CarTypeCode and CarTypeName on the DTO
            // are not turned back into a CarType reference.
            CreateMap<Dtos.Flow.TaskTemplateDto, Entities.Flow.TaskTemplateEntity>();
            #endregion

            #region TaskTemplateProcessEntity<->TaskTemplateProcessDto
            // TaskTemplate is read without a null check, unlike Node and Edge. The TaskTemplate
            // navigation must therefore be loaded for TaskTemplateCode to be filled. A process
            // with no Node or Edge gets null for that code.
            CreateMap<Entities.Flow.TaskTemplateProcessEntity, Dtos.Flow.TaskTemplateProcessDto>()
                .ForMember(d => d.TaskTemplateCode, o => o.MapFrom(s => s.TaskTemplate.Code))
                .ForMember(s => s.NodeCode, o => o.MapFrom(s => s.Node != null ? s.Node.Code : null))
                .ForMember(s => s.EdgeCode, o => o.MapFrom(s => s.Edge != null ? s.Edge.Code : null));

            CreateMap<Dtos.Flow.TaskTemplateProcessDto, Entities.Flow.TaskTemplateProcessEntity>();
            #endregion

            #region TaskTemplateActionEntity<->TaskTemplateActionDto
            // TaskTemplateProcess must be loaded for TaskTemplateProcessCode to carry a value.
            CreateMap<Entities.Flow.TaskTemplateActionEntity, Dtos.Flow.TaskTemplateActionDto>()
                .ForMember(d => d.TaskTemplateProcessCode, o => o.MapFrom(s => s.TaskTemplateProcess.Code));

            CreateMap<Dtos.Flow.TaskTemplateActionDto, Entities.Flow.TaskTemplateActionEntity>();
            #endregion

            #region TaskTemplateParameterEntity<->TaskTemplateParameterDto
            // ReverseMap registers both directions with the same name matching. A member present
            // on only one side is left unset when mapping toward the other.
            CreateMap<Entities.Flow.TaskTemplateParameterEntity, Dtos.Flow.TaskTemplateParameterDto>()
                .ReverseMap();
            #endregion

            #region TaskInstanceEntity<->TaskInstanceDto
            // Car and CarType are checked separately, so an instance may carry a car type code
            // with no car code, or neither.
            CreateMap<Entities.Flow.TaskInstanceEntity, Dtos.Flow.TaskInstanceDto>()
                .ForMember(d => d.CarCode, o => o.MapFrom(s => s.Car != null ? s.Car.Code : null))
                .ForMember(d => d.CarTypeCode, o => o.MapFrom(s => s.CarType != null ? s.CarType.Code : null))
                .ForMember(d => d.CarTypeName, o => o.MapFrom(s => s.CarType != null ? s.CarType.Name : null));

            // As with templates, the flattened car and car type strings on the DTO are not mapped
            // back.
            CreateMap<Dtos.Flow.TaskInstanceDto, Entities.Flow.TaskInstanceEntity>();
            #endregion

            #region TaskInstanceProcessEntity<->TaskInstanceProcessDto
            // Same shape as the template process map: TaskInstance must be loaded, while Node and
            // Edge may be absent.
            CreateMap<Entities.Flow.TaskInstanceProcessEntity, Dtos.Flow.TaskInstanceProcessDto>()
                .ForMember(d => d.TaskInstanceCode, o => o.MapFrom(s => s.TaskInstance.Code))
                .ForMember(s => s.NodeCode, o => o.MapFrom(s => s.Node != null ? s.Node.Code : null))
                .ForMember(s => s.EdgeCode, o => o.MapFrom(s => s.Edge != null ? s.Edge.Code : null));

            CreateMap<Dtos.Flow.TaskInstanceProcessDto, Entities.Flow.TaskInstanceProcessEntity>();
            #endregion

            #region TaskInstanceActionEntity<->TaskInstanceActionDto
            CreateMap<Entities.Flow.TaskInstanceActionEntity, Dtos.Flow.TaskInstanceActionDto>()
                .ForMember(d => d.TaskInstanceProcessCode, o => o.MapFrom(s => s.TaskInstanceProcess.Code));

            CreateMap<Dtos.Flow.TaskInstanceActionDto, Entities.Flow.TaskInstanceActionEntity>();
            #endregion

            #region TaskInstanceParameterEntity<->TaskInstanceParameterDto
            CreateMap<Entities.Flow.TaskInstanceParameterEntity, Dtos.Flow.TaskInstanceParameterDto>()
                .ReverseMap();
            #endregion


            #region TaskTemplateEntity<->TaskTemplate
            // Copies members by matching names only, with no custom members.
            CreateMap<Entities.Flow.TaskTemplateEntity, Models.Flow.TaskTemplate>();

            // Ignoring CarType and both collections means that mapping a model onto an existing
            // entity leaves those members as they were. Loaded related records are neither
            // replaced nor cleared, and on a new entity they keep their initial values.
            CreateMap<Models.Flow.TaskTemplate, Entities.Flow.TaskTemplateEntity>()
                .ForMember(d => d.CarType, o => o.Ignore())
                .ForMember(d => d.TaskTemplateProcesses, o => o.Ignore())
                .ForMember(d => d.TaskInstances, o => o.Ignore());
            #endregion

            #region TaskTemplateProcessEntity<->TaskTemplateProcess
            CreateMap<Entities.Flow.TaskTemplateProcessEntity, Models.Flow.TaskTemplateProcess>();

            // Only the process's own values are copied. The owning template, Node, Edge and the
            // action collection are left untouched.
            CreateMap<Models.Flow.TaskTemplateProcess, Entities.Flow.TaskTemplateProcessEntity>()
                .ForMember(d => d.TaskTemplate, o => o.Ignore())
                .ForMember(d => d.Node, o => o.Ignore())
                .ForMember(d => d.Edge, o => o.Ignore())
                .ForMember(d => d.TaskTemplateActions, o => o.Ignore());
            #endregion

            #region TaskTemplateActionEntity<->TaskTemplateAction
            CreateMap<Entities.Flow.TaskTemplateActionEntity, Models.Flow.TaskTemplateAction>();

            CreateMap<Models.Flow.TaskTemplateAction, Entities.Flow.TaskTemplateActionEntity>()
                .ForMember(d => d.TaskTemplateProcess, o => o.Ignore())
                .ForMember(d => d.TaskTemplateParameters, o => o.Ignore());
            #endregion

            #region TaskTemplateParameterEntity<->TaskTemplateParameter
            CreateMap<Entities.Flow.TaskTemplateParameterEntity, Models.Flow.TaskTemplateParameter>();

            // This map never sets the owning action reference.
            CreateMap<Models.Flow.TaskTemplateParameter, Entities.Flow.TaskTemplateParameterEntity>()
                .ForMember(d => d.TaskTemplateAction, o => o.Ignore());
            #endregion



            #region TaskInstanceEntity<->TaskInstance
            CreateMap<Entities.Flow.TaskInstanceEntity, Models.Flow.TaskInstance>();


            // Besides the template and car links, Append and the node, edge and process
            // collections are ignored. An instance's graph and attached data cannot be changed
            // through this map.
            CreateMap<Models.Flow.TaskInstance, Entities.Flow.TaskInstanceEntity>()
                .ForMember(d => d.TaskTemplate, o => o.Ignore())
                .ForMember(d => d.Append, o => o.Ignore())
                .ForMember(d => d.Car, o => o.Ignore())
                .ForMember(d => d.CarType, o => o.Ignore())
                .ForMember(d => d.TaskInstanceNodes, o => o.Ignore())
                .ForMember(d => d.TaskInstanceEdges, o => o.Ignore())
                .ForMember(d => d.TaskInstanceProcesses, o => o.Ignore());
            #endregion

            #region TaskInstanceProcessEntity<->TaskInstanceProcess
            CreateMap<Entities.Flow.TaskInstanceProcessEntity, Models.Flow.TaskInstanceProcess>();

            // Mirrors the template process map: the parent instance, Node, Edge and actions are
            // kept as they are.
            CreateMap<Models.Flow.TaskInstanceProcess, Entities.Flow.TaskInstanceProcessEntity>()
                .ForMember(d => d.TaskInstance, o => o.Ignore())
                .ForMember(d => d.Node, o => o.Ignore())
                .ForMember(d => d.Edge, o => o.Ignore())
                .ForMember(d => d.TaskInstanceActions, o => o.Ignore());
            #endregion

            #region TaskInstanceActionEntity<->TaskInstanceAction
            CreateMap<Entities.Flow.TaskInstanceActionEntity, Models.Flow.TaskInstanceAction>();

            // The owning process and parameter collection are left untouched.
            CreateMap<Models.Flow.TaskInstanceAction, Entities.Flow.TaskInstanceActionEntity>()
                .ForMember(d => d.TaskInstanceProcess, o => o.Ignore())
                .ForMember(d => d.TaskInstanceParameters, o => o.Ignore());
            #endregion

            #region TaskInstanceParameterEntity<->TaskInstanceParameter
            CreateMap<Entities.Flow.TaskInstanceParameterEntity, Models.Flow.TaskInstanceParameter>();

            // The owning action reference is never set by this map.
            CreateMap<Models.Flow.TaskInstanceParameter, Entities.Flow.TaskInstanceParameterEntity>()
                .ForMember(d => d.TaskInstanceAction, o => o.Ignore());
            #endregion
        }
    }
}
