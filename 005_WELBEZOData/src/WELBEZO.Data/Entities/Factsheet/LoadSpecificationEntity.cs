using Common.Service.Entities;

namespace WELBEZO.Data.Entities.Factsheet;

/// <summary>
/// Load section of a factsheet, holding the allowed load position labels and the load sets.
/// LoadPositions may be null.
/// </summary>
public class LoadSpecificationEntity : AuditEntity
{
    public required string FactsheetId { get; set; }

    /// <summary>
    /// Available load position labels where it is allowed to load or unload a load.
    /// </summary>
    public  string[]? LoadPositions { get; set; }

    //Navigation properties:
    public virtual FactsheetEntity? Factsheet { get; set; }

    public virtual ICollection<LoadSetEntity> LoadSets { get; set; } = [];
}
