/*
 * Join row linking a car to a node, holding both ids and copies of their codes, plus a Type string
 * and a Process value.
 */
using System;
using Common.Service.Entities;
using WELBEZO.Data.Entities.Base;

namespace WELBEZO.Data.Entities.Data;

public class CarNodeEntity : AuditEntity
{
    public required string CarId { get; set; }
    public required string NodeId { get; set; }
    /// <summary>
    /// The codes are stored beside the ids, so they can be read without loading the Car or Node
    /// navigations.
    /// </summary>
    public required string CarCode { get; set; }
    public required string NodeCode { get; set; }
    public string Type { get; set; }
    public double Process { get; set; }

    public virtual CarEntity Car { get; set; }
    public virtual NodeEntity Node { get; set; }
}
