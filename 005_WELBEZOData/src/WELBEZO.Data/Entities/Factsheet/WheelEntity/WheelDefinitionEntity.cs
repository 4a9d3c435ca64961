using Common.Service.Entities;

namespace WELBEZO.Data.Entities.Factsheet;

public class WheelDefinitionEntity : AuditEntity
{
    public required string AgvGeometryId { get; set; }

    public required string Type { get; set; }

    /// <summary>
    /// True: actively driven wheel.
    ///False: not actively driven wheel.
    /// </summary>
    public bool IsActiveDriven { get; set; }

    /// <summary>
    /// True: actively steered wheel (the orientation of the wheel can be explicitly set and is not an implicit result of the robot movement).
    ///False: not actively steered wheel.
    /// </summary>
    public bool IsActiveSteered { get; set; }

    /// <summary>
    /// Diameter of the wheel.
    /// Unit: m
    /// Range: (0.0, ∞)
    /// </summary>
    public double Diameter { get; set; }

    /// <summary>
    /// width
    /// Unit: m
    /// Range: (0.0, ∞)
    /// </summary>
    public  double Width { get; set; }

    /// <summary>
    /// Horizontal displacement of the center of the wheel, measured from the wheels rotation axis.
    ///0, if centered.
    ///Unit: m
    ///Range: (-∞, ∞)
    /// </summary>
    public double CenterDisplacement { get; set; }

    /// <summary>
    /// Wheel constraints, e.g. min/max load.
    /// </summary>
    public string? Constraints { get; set; }

    //Navigation properties:
    public virtual AgvGeometryEntity? AgvGeometry { get; set; }

    public virtual PositionEntity? Position { get; set; }
}
