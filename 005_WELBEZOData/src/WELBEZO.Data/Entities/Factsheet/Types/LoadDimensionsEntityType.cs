/*
 * Maps LoadDimensionsEntity to factsheet_load_dimensions with required float8 length and width.
 * The one-to-one link to a load set is declared in LoadSetEntityType. The unique load_set_id index
 * here allows at most one dimensions row per load set, and the row is deleted with its load set.
 */
using WELBEZO.Data.Entities.Factsheet;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace WELBEZO.Data.Entities.Factsheet.Types;

/// <summary>
/// EntityTypeBuilder default
/// </summary>
public class LoadDimensionsEntityType : Common.Service.Entities.Types.AuditEntityType<LoadDimensionsEntity> {
    public override void Configure(EntityTypeBuilder<LoadDimensionsEntity> builder) {
        base.Configure(builder);

        // Table
        builder.ToTable("factsheet_load_dimensions");

        // Field
        builder.Property(e => e.LoadSetId)
            .HasColumnName("load_set_id")
            .HasColumnType("varchar(50)")
            .IsRequired();
        builder.Property(e => e.Length)
            .HasColumnName("length")
            .HasColumnType("float8")
            .IsRequired();
        builder.Property(e => e.Width)
            .HasColumnName("width")
            .HasColumnType("float8")
            .IsRequired();
        // Height has no IsRequired call, so its nullability follows the property's type.
        builder.Property(e => e.Height)
            .HasColumnName("height")
            .HasColumnType("float8");

        // Indices
        builder.HasIndex(e => e.LoadSetId).IsUnique();
    }
}
