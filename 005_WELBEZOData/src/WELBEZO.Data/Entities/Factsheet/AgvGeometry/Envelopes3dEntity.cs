using Common.Service.Entities;

namespace WELBEZO.Data.Entities.Factsheet;

/// <summary>
/// A named 3D envelope. The shape is described by Format plus inline Data or a Url, and both of
/// those may be null.
/// </summary>
public class Envelopes3dEntity : AuditEntity
{
    public required string AgvGeometryId { get; set; }

    /// <summary>
    /// The name may be used in an action parameter to decide, which polygon should be used.
    /// </summary>
    public required string Set { get; set; }

    public required string Format { get; set; }

    public string? Data { get; set; }

    public string? Url { get; set; }

    public string? Description { get; set; }


    //Navigation properties:
    public virtual AgvGeometryEntity? AgvGeometry { get; set; }
}
