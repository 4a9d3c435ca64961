/*
 * Type specification section of a factsheet, linked by FactsheetId. It stores series, kinematic,
 * class, maximum load mass, and the localization and navigation type lists. An object initializer
 * must set those lists because they are required members, though an empty array satisfies that.
 */
using Common.Service.Entities;

namespace WELBEZO.Data.Entities.Factsheet;

public class TypeSpecificationEntity : AuditEntity
{
    public required string FactsheetId { get; set; }

    public required string SeriesName { get; set; }

    public string? SeriesDescription { get; set; }

    public required string AgvKinematic { get; set; }

    public required string AgvClass { get; set; }

    public double MaxLoadMass { get; set; }

    public required string[] LocalizationTypes { get; set; }


    public required string[] NavigationTypes { get; set; }

    //Navigation properties:
    public virtual FactsheetEntity? Factsheet { get; set; }
}
