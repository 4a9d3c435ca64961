/*
 * Maps Envelopes3dEntity to factsheet_envelopes3d with the same parent link, cascade and
 * non-unique index as the 2D envelopes, but through the Envelopes3ds collection of AgvGeometry.
 */
using WELBEZO.Data.Entities.Factsheet;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace WELBEZO.Data.Entities.Factsheet.Types;

/// <summary>
/// EntityTypeBuilder default
/// </summary>
public class Envelopes3dEntityType : Common.Service.Entities.Types.AuditEntityType<Envelopes3dEntity> {
    public override void Configure(EntityTypeBuilder<Envelopes3dEntity> builder) {
        base.Configure(builder);

        // Table
        builder.ToTable("factsheet_envelopes3d");

        // Field
        builder.Property(e => e.AgvGeometryId)
            .HasColumnName("agv_geometry_id")
            .HasColumnType("varchar(50)")
            .IsRequired();
        builder.Property(e => e.Set)
            .HasColumnName("set")
            .HasColumnType("varchar(50)")
            .IsRequired();
        // Format is required like Set, while the payload columns that follow, Data as jsonb and
        // Url, carry no IsRequired call.
        builder.Property(e => e.Format)
            .HasColumnName("format")
            .HasColumnType("varchar(50)")
            .IsRequired();
        builder.Property(e => e.Data)
            .HasColumnName("data")
            .HasColumnType("jsonb");
        // Url shares the 50-character varchar limit of the identifier columns, so a longer value
        // fails when saved.
        builder.Property(e => e.Url)
            .HasColumnName("url")
            .HasColumnType("varchar(50)");
        // Stored as text, so unlike the columns above it has no length limit.
        builder.Property(e => e.Description)
            .HasColumnName("description")
            .HasColumnType("text");

        // Relationships
        builder.HasOne(e => e.AgvGeometry).WithMany(e => e.Envelopes3ds).HasForeignKey(e => e.AgvGeometryId).OnDelete(DeleteBehavior.Cascade);

        // Indices
        builder.HasIndex(e => e.AgvGeometryId);
    }
}
