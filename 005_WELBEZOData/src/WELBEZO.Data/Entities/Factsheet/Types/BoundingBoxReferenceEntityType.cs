/*
 * Maps BoundingBoxReferenceEntity to factsheet_bounding_box_reference, storing a reference point
 * as required float8 x, y and z. Its one-to-one link to a load set is configured in
 * LoadSetEntityType. The unique load_set_id index here keeps that to one row per load set, and
 * deleting the load set deletes the row.
 */
using WELBEZO.Data.Entities.Factsheet;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace WELBEZO.Data.Entities.Factsheet.Types;

/// <summary>
/// EntityTypeBuilder default
/// </summary>
public class BoundingBoxReferenceEntityType : Common.Service.Entities.Types.AuditEntityType<BoundingBoxReferenceEntity> {
    public override void Configure(EntityTypeBuilder<BoundingBoxReferenceEntity> builder) {
        base.Configure(builder);

        // Table
        builder.ToTable("factsheet_bounding_box_reference");

        // Field
        builder.Property(e => e.LoadSetId)
            .HasColumnName("load_set_id")
            .HasColumnType("varchar(50)")
            .IsRequired();
        builder.Property(e => e.X)
            .HasColumnName("x")
            .HasColumnType("float8")
            .IsRequired();
        builder.Property(e => e.Y)
            .HasColumnName("y")
            .HasColumnType("float8")
            .IsRequired();
        builder.Property(e => e.Z)
            .HasColumnName("z")
            .HasColumnType("float8")
            .IsRequired();
        // Theta has no IsRequired call, so whether it may be null follows the property's own type
        // by EF Core convention.
        builder.Property(e => e.Theta)
            .HasColumnName("theta")
            .HasColumnType("float8");

        // Indices
        builder.HasIndex(e => e.LoadSetId).IsUnique();
    }
}
