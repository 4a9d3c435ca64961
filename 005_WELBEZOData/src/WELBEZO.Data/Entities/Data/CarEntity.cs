/*
 * Central record for a single car, tying it to its car type, to the graph nodes and edges it was
 * at, is at, goes to, started from and ends at, and to the rows kept about it. Each of the five
 * node and five edge positions is an optional string id paired with a navigation property of the
 * same prefix. Collections cover join rows to standby, charge and avoid points, occupied nodes and
 * edges, traffic relations with other cars in both directions, task instances, and protocol
 * records such as factsheets, connections, orders and states. Every collection starts as an empty
 * list, so callers can add to a new instance without null checks.
 */
using System;
using System.Collections.Generic;
using Common.Service.Entities;
using WELBEZO.Data.Entities.Base;
using WELBEZO.Data.Entities.Connection;
using WELBEZO.Data.Entities.Factsheet;
using WELBEZO.Data.Entities.Flow;
using WELBEZO.Data.Entities.Instant;
using WELBEZO.Data.Entities.Order;
using WELBEZO.Data.Entities.State;
using NodeEntity = WELBEZO.Data.Entities.Base.NodeEntity;
using EdgeEntity = WELBEZO.Data.Entities.Base.EdgeEntity;

namespace WELBEZO.Data.Entities.Data;

public class CarEntity : AuditEntity
{
    public required string CarTypeId { get; set; }
    /// <summary>
    /// Node position ids; each pairs with the navigation of the same name below, and any of them
    /// may be left unset.
    /// </summary>
    public string PrevNodeId { get; set; }
    public string CurrNodeId { get; set; }
    public string NextNodeId { get; set; }
    public string StartNodeId { get; set; }
    public string EndNodeId { get; set; }
    public string PrevEdgeId { get; set; }
    public string CurrEdgeId { get; set; }
    public string NextEdgeId { get; set; }
    public string StartEdgeId { get; set; }
    public string EndEdgeId { get; set; }

    public required string Code { get; set; }
    public string Name { get; set; }
    /// <summary>
    /// IpAddress is required, while Port is a plain int that stays 0 unless set.
    /// </summary>
    public required string IpAddress { get; set; }
    public int Port { get; set; }
    public string Type { get; set; }
    public string Manufacturer { get; set; }
    public string SerialNumber { get; set; }
    public double Length { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public string ControlType { get; set; }
    public string AvoidType { get; set; }
    /// <summary>
    /// Previous, current and next state are plain strings; this class enforces no fixed set of
    /// values.
    /// </summary>
    public string PrevState { get; set; }
    public string CurrState { get; set; }
    public string NextState { get; set; }
    public double Battery { get; set; }
    public double MinBattery { get; set; }
    public double MaxBattery { get; set; }
    /// <summary>
    /// Position X and Y with angle Theta, plus Speed; units are not fixed by this class.
    /// </summary>
    public double X { get; set; }
    public double Y { get; set; }
    public double Theta { get; set; }
    public double Speed { get; set; }

    /// <summary>
    /// These flags default to false, so a newly created car starts unlocked, offline and not normal
    /// until set.
    /// </summary>
    public bool IsLock { get; set; }
    public bool IsOnline { get; set; }
    public bool IsNormal { get; set; }

    /// <summary>
    /// CarOrder, CarState and Rule are single string fields, separate from the Orders and States
    /// collections below.
    /// </summary>
    public string CarOrder { get; set; }
    public string CarState { get; set; }
    public string Rule { get; set; }

    public virtual ICollection<CarExtendEntity> CarExtends { get; set; } = [];
    public virtual ICollection<CarStandbyEntity> CarStandbys { get; set; } = [];
    public virtual ICollection<CarChargeEntity> CarCharges { get; set; } = [];
    public virtual ICollection<CarAvoidEntity> CarAvoids { get; set; } = [];
    /// <summary>
    /// NodeEntity and EdgeEntity here resolve to the Base namespace types through the using aliases
    /// at the top of the file.
    /// </summary>
    public virtual ICollection<NodeEntity> NodeOccupyCars { get; set; } = [];
    public virtual ICollection<EdgeEntity> EdgeOccupyCars { get; set; } = [];
    /// <summary>
    /// There are two traffic collections because each CarTrafficEntity refers to two cars, FromCar
    /// and ToCar.
    /// </summary>
    public virtual ICollection<CarTrafficEntity> TrafficFromCars { get; set; } = [];
    public virtual ICollection<CarTrafficEntity> TrafficToCars { get; set; } = [];
    public virtual ICollection<CarNodeEntity> CarNodes { get; set; } = [];
    public virtual ICollection<CarEdgeEntity> CarEdges { get; set; } = [];
    public virtual ICollection<CarInstantActionEntity> CarInstantActions { get; set; } = [];
    public virtual ICollection<TaskInstanceEntity> TaskInstances { get; set; } = [];
    public virtual ICollection<FactsheetEntity> Factsheets { get; set; } = [];
    public virtual ICollection<ConnectionEntity> Connections { get; set; } = [];
    public virtual ICollection<OrderEntity> Orders { get; set; } = [];
    public virtual ICollection<StateEntity> States { get; set; } = [];

    public virtual CarTypeEntity CarType { get; set; }
    /// <summary>
    /// Navigation counterparts of the node and edge ids above; being virtual lets EF Core
    /// lazy-loading proxies override them when that feature is on.
    /// </summary>
    public virtual NodeEntity PrevNode { get; set; }
    public virtual NodeEntity CurrNode { get; set; }
    public virtual NodeEntity NextNode { get; set; }
    public virtual NodeEntity StartNode { get; set; }
    public virtual NodeEntity EndNode { get; set; }
    public virtual EdgeEntity PrevEdge { get; set; }
    public virtual EdgeEntity CurrEdge { get; set; }
    public virtual EdgeEntity NextEdge { get; set; }
    public virtual EdgeEntity StartEdge { get; set; }
    public virtual EdgeEntity EndEdge { get; set; }
}
