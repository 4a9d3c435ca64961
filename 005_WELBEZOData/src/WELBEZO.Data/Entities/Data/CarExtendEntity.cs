/*
 * Key and value row that attaches an extra string setting to a car; CarId is optional.
 */
using Common.Service.Entities;
using WELBEZO.Data.Entities.Base;

namespace WELBEZO.Data.Entities.Data;

public class CarExtendEntity : AuditEntity
{
    public string CarId { get; set; }
    public required string Key { get; set; }
    public string Value { get; set; }

    public virtual CarEntity Car { get; set; }
}
