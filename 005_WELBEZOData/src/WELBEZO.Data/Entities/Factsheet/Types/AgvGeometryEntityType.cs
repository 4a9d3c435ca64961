/*
 * Maps AgvGeometryEntity to factsheet_agv_geometry after the base audit mapping. Its one-to-one
 * link to a factsheet is declared from the factsheet's side in FactsheetEntityType, so only the
 * key column and its index are set here. The unique index on factsheet_id lets each factsheet own
 * at most one geometry row.
 */
using WELBEZO.Data.Entities.Factsheet;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace WELBEZO.Data.Entities.Factsheet.Types;

/// <summary>
/// EntityTypeBuilder default
/// </summary>
public class AgvGeometryEntityType : Common.Service.Entities.Types.AuditEntityType<AgvGeometryEntity> {
    public override void Configure(EntityTypeBuilder<AgvGeometryEntity> builder) {
        base.Configure(builder);

        // Table
        builder.ToTable("factsheet_agv_geometry");

        // Field
        builder.Property(e => e.FactsheetId)
            .HasColumnName("factsheet_id")
            .HasColumnType("varchar(50)")
            .IsRequired();

        // Indices
        builder.HasIndex(e => e.FactsheetId).IsUnique();
    }
}
