/*
 * Action defined for one car type, identified by Code and carrying a free-text Message.
 */
using Common.Service.Entities;
using WELBEZO.Data.Entities.Base;

namespace WELBEZO.Data.Entities.Data;

public class CarActionEntity : AuditEntity
{
    public required string CarTypeId { get; set; }
    public required string Code { get; set; }
    public string Name { get; set; }
    public string Message { get; set; }

    public virtual CarTypeEntity CarType { get; set; }
}
