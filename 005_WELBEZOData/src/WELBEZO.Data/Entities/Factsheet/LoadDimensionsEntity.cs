using Common.Service.Entities;

namespace WELBEZO.Data.Entities.Factsheet;

/// <summary>
/// Length, width and height of a load set's bounding box, all in metres.
/// </summary>
public class LoadDimensionsEntity : AuditEntity
{
    public required string LoadSetId { get; set; }

    /// <summary>
    /// Bounding box of the load.
    /// Unit: m
    /// </summary>
    public double Length { get; set; }

    public double Width { get; set; }

    public double Height { get; set; }


    //Navigation properties:
    public virtual LoadSetEntity? LoadSet { get; set; }
}
