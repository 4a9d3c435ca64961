using Common.Service.Entities;

namespace WELBEZO.Data.Entities.Factsheet;

public class PositionEntity : AuditEntity
{
    public required string WheelDefinitionId { get; set; }

    /// <summary>
    /// x
    /// Unit: m
    /// Range: (-∞, ∞)
    /// </summary>
    public double X { get; set; }

    /// <summary>
    /// y
    /// Unit: m
    /// Range: (-∞, ∞)
    /// </summary>
    public double Y { get; set; }

    /// <summary>
    /// Orientation of robot on current node.
    /// Unit: rad
    /// Range: (-∞, ∞)
    /// </summary>
    public double Theta { get; set; }

    //Navigation properties:
    public virtual WheelDefinitionEntity? WheelDefinition { get; set; }
}
