using Common.Service.Entities;

namespace WELBEZO.Data.Entities.Factsheet;

/// <summary>
/// Bounding box position and orientation for one load set, measured from the AGV reference point.
/// </summary>
public class BoundingBoxReferenceEntity : AuditEntity
{
    public required string LoadSetId { get; set; }

    /// <summary>
    /// Point compass direction. A direction vector pointing to the center of the bounding box, defined from the reference point of the AGV.
    ///Values from -π to π.
    ///Unit: m
    /// </summary>
    public double X { get; set; }

    /// <summary>
    /// Same frame and unit as X.
    /// </summary>
    public double Y { get; set; }

    public double Z { get; set; }

    /// <summary>
    /// Orientation of the bounding box in vehicle coordinates.
    ///Values from 0 to 2π.
    ///Unit: rad
    /// </summary>
    public double Theta { get; set; }

    //Navigation properties:
    public virtual LoadSetEntity? LoadSet { get; set; }
}
