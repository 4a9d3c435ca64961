/*
 * Join row pairing one car with one standby point, forming the many-to-many link between CarEntity
 * and StandbyEntity.
 */
using Common.Service.Entities;
using WELBEZO.Data.Entities.Base;

namespace WELBEZO.Data.Entities.Data;

public class CarStandbyEntity : AuditEntity
{
    public required string CarId { get; set; }
    public required string StandbyId { get; set; }

    public virtual CarEntity Car { get; set; }
    public virtual StandbyEntity Standby { get; set; }
}
