/*
 * Defines the two-way maps between persisted entities and domain models; the profile constructor
 * calls it. Entity-to-model maps mostly copy by name, flatten car traffic to the two car codes,
 * and set a car's RecoveryState to Runnable. Model-to-entity maps ignore the navigation references
 * and collections listed for each type. Mapping a model onto an existing entity therefore leaves
 * those related objects untouched, and a newly created entity gets none of them.
 */
using AutoMapper;
using WELBEZO.Data.Entities.Base;
using WELBEZO.Data.Entities.Connection;
using WELBEZO.Data.Entities.Data;
using WELBEZO.Data.Entities.Factsheet;
using WELBEZO.Data.Entities.Flow;
using WELBEZO.Data.Entities.Instant;
using WELBEZO.Data.Entities.Order;
using WELBEZO.Data.Entities.State;
using WELBEZO.Data.Models.Data;

namespace WELBEZO.Data.Mappers;

public partial class DataMapperProfile
{
    /// <summary>
    /// 实体对象转领域对象映射
    /// </summary>
    private void CreateEntity2ModelMaps()
    {
        // RecoveryState is always set to the constant Runnable rather than taken from the source,
        // so every car mapped from an entity starts in that state.
        CreateMap<CarEntity, Car>()
            .ForMember(d => d.RecoveryState, o => o.MapFrom(_ => "Runnable"));
        // Each reference, link collection and child collection listed here is ignored, so only the
        // remaining same-named members flow from the model. A navigation member added to CarEntity
        // later should get its own Ignore, otherwise it is mapped by name whenever Car has a
        // matching member.
        CreateMap<Car, CarEntity>()
            .ForMember(d => d.CarType, o => o.Ignore())
            .ForMember(d => d.PrevNode, o => o.Ignore())
            .ForMember(d => d.CurrNode, o => o.Ignore())
            .ForMember(d => d.NextNode, o => o.Ignore())
            .ForMember(d => d.StartNode, o => o.Ignore())
            .ForMember(d => d.EndNode, o => o.Ignore())
            .ForMember(d => d.PrevEdge, o => o.Ignore())
            .ForMember(d => d.CurrEdge, o => o.Ignore())
            .ForMember(d => d.NextEdge, o => o.Ignore())
            .ForMember(d => d.StartEdge, o => o.Ignore())
            .ForMember(d => d.EndEdge, o => o.Ignore())
            .ForMember(d => d.CarExtends, o => o.Ignore())
            .ForMember(d => d.CarStandbys, o => o.Ignore())
            .ForMember(d => d.CarCharges, o => o.Ignore())
            .ForMember(d => d.CarAvoids, o => o.Ignore())
            .ForMember(d => d.NodeOccupyCars, o => o.Ignore())
            .ForMember(d => d.EdgeOccupyCars, o => o.Ignore())
            .ForMember(d => d.TrafficFromCars, o => o.Ignore())
            .ForMember(d => d.TrafficToCars, o => o.Ignore())
            .ForMember(d => d.CarNodes, o => o.Ignore())
            .ForMember(d => d.CarEdges, o => o.Ignore())
            .ForMember(d => d.TaskInstances, o => o.Ignore())
            .ForMember(d => d.CarInstantActions, o => o.Ignore())
            .ForMember(d => d.Factsheets, o => o.Ignore())
            .ForMember(d => d.Connections, o => o.Ignore())
            .ForMember(d => d.States, o => o.Ignore())
            .ForMember(d => d.Orders, o => o.Ignore());

        CreateMap<CarTypeEntity, CarType>();
        // Ignoring Cars, CarActions and TaskTemplates keeps mapping a car type from replacing the
        // collections of entities that point at it.
        CreateMap<CarType, CarTypeEntity>()
            .ForMember(d => d.Cars, o => o.Ignore())
            .ForMember(d => d.CarActions, o => o.Ignore())
            .ForMember(d => d.TaskTemplates, o => o.Ignore());

        CreateMap<CarNodeEntity, CarNode>();
        // Both ends of the link are ignored, so the link entity is written only through its other
        // members copied by name.
        CreateMap<CarNode, CarNodeEntity>()
            .ForMember(d => d.Car, o => o.Ignore())
            .ForMember(d => d.Node, o => o.Ignore());

        CreateMap<CarEdgeEntity, CarEdge>();
        CreateMap<CarEdge, CarEdgeEntity>()
            .ForMember(d => d.Car, o => o.Ignore())
            .ForMember(d => d.Edge, o => o.Ignore());

        CreateMap<CarExtendEntity, CarExtend>();
        CreateMap<CarExtend, CarExtendEntity>()
            .ForMember(d => d.Car, o => o.Ignore());

        CreateMap<CarStandbyEntity, CarStandby>();
        CreateMap<CarStandby, CarStandbyEntity>()
            .ForMember(d => d.Car, o => o.Ignore())
            .ForMember(d => d.Standby, o => o.Ignore());
        CreateMap<StandbyEntity, Standby>();
        // Like the other node-based entities, standby ignores both its node and its car link
        // collection.
        CreateMap<Standby, StandbyEntity>()
            .ForMember(d => d.Node, o => o.Ignore())
            .ForMember(d => d.CarStandbys, o => o.Ignore());

        CreateMap<CarChargeEntity, CarCharge>();
        CreateMap<CarCharge, CarChargeEntity>()
            .ForMember(d => d.Car, o => o.Ignore())
            .ForMember(d => d.Charge, o => o.Ignore());
        CreateMap<ChargeEntity, Charge>();
        CreateMap<Charge, ChargeEntity>()
            .ForMember(d => d.Node, o => o.Ignore())
            .ForMember(d => d.CarCharges, o => o.Ignore());

        CreateMap<CarAvoidEntity, CarAvoid>();
        CreateMap<CarAvoid, CarAvoidEntity>()
            .ForMember(d => d.Car, o => o.Ignore())
            .ForMember(d => d.Avoid, o => o.Ignore());
        CreateMap<AvoidEntity, Avoid>();
        CreateMap<Avoid, AvoidEntity>()
            .ForMember(d => d.Node, o => o.Ignore())
            .ForMember(d => d.CarAvoids, o => o.Ignore());


        // The codes are read through the FromCar and ToCar references, so those references must be
        // loaded for the codes to carry values. The reverse map ignores both references and does
        // not turn the codes back into cars.
        CreateMap<CarTrafficEntity, CarTraffic>()
            .ForMember(d => d.FromCarCode, o => o.MapFrom(s => s.FromCar.Code))
            .ForMember(d => d.ToCarCode, o => o.MapFrom(s => s.ToCar.Code));
        CreateMap<CarTraffic, CarTrafficEntity>()
            .ForMember(d => d.FromCar, o => o.Ignore())
            .ForMember(d => d.ToCar, o => o.Ignore());

        CreateMap<CarActionEntity, CarAction>();
        // Ignoring CarType keeps a mapped action from replacing the car type it belongs to.
        CreateMap<CarAction, CarActionEntity>()
            .ForMember(d => d.CarType, o => o.Ignore());
    }
}
