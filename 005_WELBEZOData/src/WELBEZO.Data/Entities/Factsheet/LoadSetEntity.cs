using Common.Service.Entities;

namespace WELBEZO.Data.Entities.Factsheet;

/// <summary>
/// One named load handling setup within a load specification. The Min/Max pairs bound the lifting
/// mechanism, not the payload. All the limits are non-nullable doubles, so a value that was never
/// set is stored as 0. A limit of 0 therefore cannot be told apart from one that was not given. For
/// example, an AgvSpeedLimit of 0 is smaller than any positive SpeedMax, so it is not read as
/// missing.
/// </summary>
public class LoadSetEntity : AuditEntity
{
    public required string LoadSpecificationId { get; set; }

    public required string SetName { get; set; }

    public required string LoadType { get; set; }

    /// <summary>
    /// Nullable. Null means no positions are stored for this set.
    /// </summary>
    public string[]? LoadPositions { get; set; }

    /// <summary>
    /// Max weight that the robot is allowed to load.
    ///Recommended, for visualization purposes.
    ///Unit: KG
    /// </summary>
    public double MaxWeigth { get; set; }

    /// <summary>
    /// Lowest allowed height of the lifting mechanism, not the height of the lifted payload.
    ///Recommended, for visualization purposes.
    ///Unit: m
    /// </summary>
    public double MinLoadhandlingHeight { get; set; }

    /// <summary>
    /// Highest allowed height of the lifting mechanism, not the height of the lifted payload.
    ///Recommended, for visualization purposes.
    ///Unit: m
    /// </summary>
    public  double MaxLoadhandlingHeight { get; set; }


    /// <summary>
    /// Lowest allowed depth of the lifting mechanism, not the depth of the lifted payload.
    ///Recommended, for visualization purposes.
    ///Unit: m
    /// </summary>
    public double MinLoadhandlingDepth { get; set; }


    /// <summary>
    /// Highest allowed depth of the lifting mechanism, not the depth of the lifted payload.
    ///Recommended, for visualization purposes.
    ///Unit: m
    /// </summary>
    public double MaxLoadhandlingDepth { get; set; }


    /// <summary>
    /// Lowest allowed tilt of the lifting mechanism, not the tilt of the lifted payload.
    ///Recommended, for visualization purposes.
    ///Unit: rad
    /// </summary>
    public double MinLoadhandlingTilt { get; set; }


    /// <summary>
    /// Highest allowed tilt of the lifting mechanism, not the tilt of the lifted payload.
    ///Recommended, for visualization purposes.
    ///Unit: rad
    /// </summary>
    public double MaxLoadhandlingTilt { get; set; }


    /// <summary>
    /// AGV-specific speed limit when driving with this load set.
    ///If the value is smaller than factsheet.physicalParameters.speedMax, it overrides it for the respective load set. If not defined factsheet.physicalParameters.speedMax is used.
    ///Unit: m/s
    /// </summary>
    public double AgvSpeedLimit { get; set; }

    /// <summary>
    /// AGV-specific acceleration limit when driving with load set.
    ///If the value is smaller than factsheet.physicalParameters.accelerationMax, it overrides it for the respective load set. If not defined factsheet.physicalParameters.accelerationMax is used.
    ///Unit: m/s^2
    ///Recommended, for visualization purposes.
    /// </summary>
    public double AgvAccelerationLimit { get; set; }

    /// <summary>
    /// AGV-specific deceleration limit when driving with load set.
    ///If the value is smaller than factsheet.physicalParameters.decelerationMax, it overrides it for the respective load set. If not defined factsheet.physicalParameters.decelerationMax is used.
    ///Unit: m/s^2
    ///Recommended, for visualization purposes.
    /// </summary>
    public double AgvDecelerationLimit { get; set; }


    /// <summary>
    /// Expected time to pick
    ///Unit: s
    ///Recommended, for visualization purposes.
    /// </summary>
    public double PickTime { get; set; }


    /// <summary>
    /// Expected time to drop
    ///Unit: s
    ///Recommended, for visualization purposes.
    /// </summary>
    public double DropTime { get; set; }


    /// <summary>
    /// 描述
    /// </summary>
    public string? Description { get; set; }

    //Navigation properties:
    public virtual LoadSpecificationEntity? LoadSpecification { get; set; }

    /// <summary>
    /// Optional one-to-one details. Either of these may be absent for a set.
    /// </summary>
    public virtual BoundingBoxReferenceEntity? BoundingBoxReference { get; set; }

    public virtual LoadDimensionsEntity? LoadDimensions { get; set; }
}
