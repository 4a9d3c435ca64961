/*
 * Registers AutoMapper maps between the business models and DTOs for cars, instant actions, task
 * instances and their processes, actions and parameters. Model-to-DTO maps flatten referenced
 * objects into code or name strings. Each one is guarded by a null check, so a missing reference
 * gives null rather than an exception. The DTO-to-model maps and the parameter maps carry no
 * member rules of their own.
 */
using AutoMapper;
using WELBEZO.Data.Dtos.Data;
using WELBEZO.Data.Dtos.Flow;
using WELBEZO.Data.Dtos.Instant;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Models.Flow;
using WELBEZO.Data.Models.Instant;

namespace WELBEZO.Data.Mappers
{
    /// <summary>
    /// 业务模型与数据传输对象之间的映射（Core/Boot 直接转换模型和 DTO）/ model ⇄ DTO maps used by Core and Boot
    /// </summary>
    public class ModelMapperProfile : Profile
    {
        /// <summary>
        /// 构造函数 / constructor
        /// </summary>
        public ModelMapperProfile()
        {
            // With AllowNullCollections, a null source collection stays null on the destination
            // instead of becoming an empty collection.
            AllowNullCollections = true;

            #region Car<->CarDto
            // CarTypeCode, CarTypeName and the five node and five edge codes all follow one
            // pattern. A car whose CurrNode is null gets CurrNodeCode null, while one whose
            // CurrNode has Code N1 gets N1.
            CreateMap<Car, CarDto>()
                .ForMember(d => d.CarTypeCode, o => o.MapFrom(s => s.CarType != null ? s.CarType.Code : null))
                .ForMember(d => d.CarTypeName, o => o.MapFrom(s => s.CarType != null ? s.CarType.Name : null))
                .ForMember(d => d.PrevNodeCode, o => o.MapFrom(s => s.PrevNode != null ? s.PrevNode.Code : null))
                .ForMember(d => d.CurrNodeCode, o => o.MapFrom(s => s.CurrNode != null ? s.CurrNode.Code : null))
                .ForMember(d => d.NextNodeCode, o => o.MapFrom(s => s.NextNode != null ? s.NextNode.Code : null))
                .ForMember(d => d.StartNodeCode, o => o.MapFrom(s => s.StartNode != null ? s.StartNode.Code : null))
                .ForMember(d => d.EndNodeCode, o => o.MapFrom(s => s.EndNode != null ? s.EndNode.Code : null))
                .ForMember(d => d.PrevEdgeCode, o => o.MapFrom(s => s.PrevEdge != null ? s.PrevEdge.Code : null))
                .ForMember(d => d.CurrEdgeCode, o => o.MapFrom(s => s.CurrEdge != null ? s.CurrEdge.Code : null))
                .ForMember(d => d.NextEdgeCode, o => o.MapFrom(s => s.NextEdge != null ? s.NextEdge.Code : null))
                .ForMember(d => d.StartEdgeCode, o => o.MapFrom(s => s.StartEdge != null ? s.StartEdge.Code : null))
                .ForMember(d => d.EndEdgeCode, o => o.MapFrom(s => s.EndEdge != null ? s.EndEdge.Code : null));
            // This direction is a plain convention map with no member rules, so the null-guarded
            // lookups above have no counterpart going back.
            CreateMap<CarDto, Car>();
            #endregion

            #region CarInstantAction<->CarInstantActionDto
            // CarCode comes from the referenced car and is null when Car is not loaded.
            CreateMap<CarInstantAction, CarInstantActionDto>()
                .ForMember(d => d.CarCode, o => o.MapFrom(s => s.Car != null ? s.Car.Code : null));
            CreateMap<CarInstantActionDto, CarInstantAction>();
            // ReverseMap registers both directions at once. Parameters need no custom members
            // here, so nothing differs between the two directions.
            CreateMap<CarInstantParameter, CarInstantParameterDto>()
                .ReverseMap();
            #endregion

            #region TaskInstance<->TaskInstanceDto
            // CarCode, CarTypeCode and CarTypeName use the same null guard as the car map, so a
            // task instance whose CarId was cleared by a delete maps to null codes.
            CreateMap<TaskInstance, TaskInstanceDto>()
                .ForMember(d => d.CarCode, o => o.MapFrom(s => s.Car != null ? s.Car.Code : null))
                .ForMember(d => d.CarTypeCode, o => o.MapFrom(s => s.CarType != null ? s.CarType.Code : null))
                .ForMember(d => d.CarTypeName, o => o.MapFrom(s => s.CarType != null ? s.CarType.Name : null));
            CreateMap<TaskInstanceDto, TaskInstance>();
            // A process's node and edge are optional, so NodeCode and EdgeCode are null for a
            // process without them.
            CreateMap<TaskInstanceProcess, TaskInstanceProcessDto>()
                .ForMember(d => d.TaskInstanceCode, o => o.MapFrom(s => s.TaskInstance != null ? s.TaskInstance.Code : null))
                .ForMember(d => d.NodeCode, o => o.MapFrom(s => s.Node != null ? s.Node.Code : null))
                .ForMember(d => d.EdgeCode, o => o.MapFrom(s => s.Edge != null ? s.Edge.Code : null));
            CreateMap<TaskInstanceProcessDto, TaskInstanceProcess>();
            // TaskInstanceProcessCode is read from the parent process, so it is null when that
            // navigation is not loaded.
            CreateMap<TaskInstanceAction, TaskInstanceActionDto>()
                .ForMember(d => d.TaskInstanceProcessCode, o => o.MapFrom(s => s.TaskInstanceProcess != null ? s.TaskInstanceProcess.Code : null));
            CreateMap<TaskInstanceActionDto, TaskInstanceAction>();
            // Task instance parameters map in both directions by convention.
            CreateMap<TaskInstanceParameter, TaskInstanceParameterDto>()
                .ReverseMap();
            #endregion
        }
    }
}
