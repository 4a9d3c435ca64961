/*
 * Charge point that may sit on a graph node and links to cars through CarChargeEntity join rows.
 */
using System.Collections.Generic;
using Common.Service.Entities;
using WELBEZO.Data.Entities.Base;

namespace WELBEZO.Data.Entities.Data;

public class ChargeEntity : AuditEntity
{
    /// <summary>
    /// Optional, so a charge point can exist without being placed on a node.
    /// </summary>
    public string NodeId { get; set; }
    public required string Code { get; set; }
    public string Name { get; set; }
    public required string State { get; set; }

    public virtual NodeEntity Node { get; set; }
    public virtual ICollection<CarChargeEntity> CarCharges { get; set; } = [];
}
