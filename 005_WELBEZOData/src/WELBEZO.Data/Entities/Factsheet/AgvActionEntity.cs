/*
 * Holds one AGV action with its type, scopes and descriptions. It belongs to a
 * ProtocolFeaturesEntity through ProtocolFeaturesId, and its ActionParameters collection starts
 * empty rather than null.
 */
using Common.Service.Entities;

namespace WELBEZO.Data.Entities.Factsheet;

public class AgvActionEntity : AuditEntity
{
    public required string ProtocolFeaturesId { get; set; }

    public required string ActionType { get; set; }

    public string? ActionDescription { get; set; }

    public required string[] ActionScopes { get; set; }

    public string? ResultDescription { get; set; }


    //Navigation properties:
    public virtual ProtocolFeaturesEntity? ProtocolFeatures { get; set; }

    public virtual ICollection<ActionParameterEntity> ActionParameters { get; set; } = [];
}
