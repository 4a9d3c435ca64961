/*
 * Geometry section of a factsheet, linked by FactsheetId. It groups wheel definitions, 2D polygon
 * envelopes and 3D envelopes, and each collection starts empty.
 */
using Common.Service.Entities;

namespace WELBEZO.Data.Entities.Factsheet;

public class AgvGeometryEntity : AuditEntity
{
    public required string FactsheetId { get; set; }


    //Navigation properties:
    public virtual FactsheetEntity? Factsheet { get; set; }

    public virtual ICollection<WheelDefinitionEntity> WheelDefinitions { get; set; } = [];

    public virtual ICollection<Envelopes2dEntity> Envelopes2ds { get; set; } = [];

    public virtual ICollection<Envelopes3dEntity> Envelopes3ds { get; set; } = [];
}
