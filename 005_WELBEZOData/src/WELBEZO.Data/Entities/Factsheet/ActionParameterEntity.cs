/*
 * Entity Framework entity for one parameter of an AGV action. It is tied to its AgvActionEntity
 * through AgvActionId, and deleting the action cascades to its parameters.
 */
using Common.Service.Entities;

namespace WELBEZO.Data.Entities.Factsheet;

public class ActionParameterEntity : AuditEntity
{
    public required string AgvActionId { get; set; }

    public required string Key { get; set; }

    public required string ValueDataType { get; set; }

    public string? Description { get; set; }

    public bool IsOptional { get; set; }

    //Navigation properties:
    public virtual AgvActionEntity? AgvAction { get; set; }
}
