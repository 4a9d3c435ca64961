/*
 * Stores an optional description for one factsheet, identified by its FactsheetId.
 */
using Common.Service.Entities;

namespace WELBEZO.Data.Entities.Factsheet;

public class LocalizationParametersEntity : AuditEntity
{
    /// <summary>
    /// The required modifier makes callers set this when creating the object.
    /// </summary>
    public required string FactsheetId { get; set; }

    public string? Description { get; set; }

    //Navigation properties:
    public virtual FactsheetEntity? Factsheet { get; set; }
}
