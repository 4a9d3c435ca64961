/*
 * Maps the load specification entity to the factsheet_load_specification table, linked to its
 * factsheet by a required varchar(50) id, with the load positions stored as a single PostgreSQL
 * jsonb value.
 */
using Common.Service.Entities.Types;
using WELBEZO.Data.Entities.Factsheet;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace WELBEZO.Data.Entities.Factsheet.Types;

/// <inheritdoc />
public class LoadSpecificationEntityType : AuditEntityType<LoadSpecificationEntity>
{
    /// <inheritdoc />
    public override void Configure(EntityTypeBuilder<LoadSpecificationEntity> builder)
    {
        base.Configure(builder);

        builder.ToTable("factsheet_load_specification");

        builder.Property(e => e.FactsheetId).HasColumnName("factsheet_id").HasColumnType("varchar(50)").IsRequired();
        builder.Property(e => e.LoadPositions).HasColumnName("load_positions").HasColumnType("jsonb");

        // The index is unique, so each factsheet can have at most one load specification row.
        builder.HasIndex(e => e.FactsheetId).IsUnique();
    }
}
