/*
 * Join row pairing one car with one avoid point, forming the many-to-many link between CarEntity
 * and AvoidEntity.
 */
using Common.Service.Entities;
using WELBEZO.Data.Entities.Base;

namespace WELBEZO.Data.Entities.Data;

public class CarAvoidEntity : AuditEntity
{
    public required string CarId { get; set; }
    public required string AvoidId { get; set; }

    public virtual CarEntity Car { get; set; }
    public virtual AvoidEntity Avoid { get; set; }
}
