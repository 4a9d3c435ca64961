/*
 * One optional protocol parameter with its support value. It is listed in a
 * ProtocolFeaturesEntity's OptionalParameters through ProtocolFeaturesId.
 */
using Common.Service.Entities;

namespace WELBEZO.Data.Entities.Factsheet;

public class OptionalParameterEntity : AuditEntity
{
    public required string ProtocolFeaturesId { get; set; }

    public required string Parameter { get; set; }

    public required string Support { get; set; }

    public string? Description { get; set; }


    //Navigation properties:
    public virtual ProtocolFeaturesEntity? ProtocolFeatures { get; set; }
}
