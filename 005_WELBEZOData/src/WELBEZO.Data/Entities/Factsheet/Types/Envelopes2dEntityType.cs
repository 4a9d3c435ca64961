/*
 * Maps Envelopes2dEntity to factsheet_envelopes2d and attaches each envelope to one AgvGeometry
 * parent, whose Envelopes2ds collection holds it. The agv_geometry_id index is not unique, so one
 * geometry can carry many envelopes. Deleting the geometry, or the factsheet above it, removes
 * them.
 */
using WELBEZO.Data.Entities.Factsheet;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace WELBEZO.Data.Entities.Factsheet.Types;

/// <summary>
/// EntityTypeBuilder default
/// </summary>
public class Envelopes2dEntityType : Common.Service.Entities.Types.AuditEntityType<Envelopes2dEntity> {
    public override void Configure(EntityTypeBuilder<Envelopes2dEntity> builder) {
        base.Configure(builder);

        // Table
        builder.ToTable("factsheet_envelopes2d");

        // Field
        builder.Property(e => e.AgvGeometryId)
            .HasColumnName("agv_geometry_id")
            .HasColumnType("varchar(50)")
            .IsRequired();
        // Set is required and limited to 50 characters, and PostgreSQL rejects longer values on
        // save.
        builder.Property(e => e.Set)
            .HasColumnName("set")
            .HasColumnType("varchar(50)")
            .IsRequired();
        builder.Property(e => e.Description)
            .HasColumnName("description")
            .HasColumnType("text");

        // Relationships
        builder.HasOne(e => e.AgvGeometry).WithMany(e => e.Envelopes2ds).HasForeignKey(e => e.AgvGeometryId).OnDelete(DeleteBehavior.Cascade);

        // Indices
        builder.HasIndex(e => e.AgvGeometryId);
    }
}
