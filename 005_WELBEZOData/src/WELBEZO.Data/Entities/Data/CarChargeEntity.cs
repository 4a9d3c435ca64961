/*
 * Join row pairing one car with one charge point, forming the many-to-many link between CarEntity
 * and ChargeEntity.
 */
using Common.Service.Entities;
using WELBEZO.Data.Entities.Base;

namespace WELBEZO.Data.Entities.Data;

public class CarChargeEntity : AuditEntity
{
    public required string CarId { get; set; }
    public required string ChargeId { get; set; }

    public virtual CarEntity Car { get; set; }
    public virtual ChargeEntity Charge { get; set; }
}
