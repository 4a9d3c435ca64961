/*
 * Protocol features section of a factsheet, holding the optional parameters and supported AGV
 * actions. Both collections start empty, not null.
 */
using Common.Service.Entities;

namespace WELBEZO.Data.Entities.Factsheet;

public class ProtocolFeaturesEntity : AuditEntity
{
    public required string FactsheetId { get; set; }

    //Navigation properties:
    public virtual FactsheetEntity? Factsheet { get; set; }

    public virtual ICollection<OptionalParameterEntity> OptionalParameters { get; set; } = [];

    public virtual ICollection<AgvActionEntity> AgvActions { get; set; } = [];
}
