using Common.Service.Entities;

namespace WELBEZO.Data.Entities.Factsheet;

/// <summary>
/// One vertex of a 2D envelope polygon, in metres.
/// </summary>
public class PolygonPointEntity : AuditEntity
{
    public required string Envelopes2dId { get; set; }

    /// <summary>
    /// X-value of a point.
    /// Unit: m
    /// </summary>
    public double X { get; set; }

    /// <summary>
    /// Uses the same unit as X.
    /// </summary>
    public double Y { get; set; }

    //Navigation properties:
    public virtual Envelopes2dEntity? Envelopes2d { get; set; }
}
