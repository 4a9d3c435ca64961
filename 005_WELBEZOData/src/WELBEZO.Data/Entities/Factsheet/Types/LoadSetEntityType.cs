/*
 * Maps LoadSetEntity to factsheet_load_set, the middle layer of the load tables: each set belongs
 * to one load specification and may own one bounding-box reference and one dimensions row. Only
 * the key, set name and load type are required. The handling ranges, motion limits and times are
 * float8 columns with no IsRequired call. A cascade runs down the chain, so deleting a factsheet
 * deletes its load specification, then its sets, then their bounding-box and dimensions rows.
 */
using WELBEZO.Data.Entities.Factsheet;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace WELBEZO.Data.Entities.Factsheet.Types;

/// <summary>
/// EntityTypeBuilder default
/// </summary>
public class LoadSetEntityType : Common.Service.Entities.Types.AuditEntityType<LoadSetEntity> {
    public override void Configure(EntityTypeBuilder<LoadSetEntity> builder) {
        base.Configure(builder);

        // Table
        builder.ToTable("factsheet_load_set");

        // Field
        builder.Property(e => e.LoadSpecificationId)
            .HasColumnName("load_specification_id")
            .HasColumnType("varchar(50)")
            .IsRequired();
        builder.Property(e => e.SetName)
            .HasColumnName("set_name")
            .HasColumnType("varchar(50)")
            .IsRequired();
        builder.Property(e => e.LoadType)
            .HasColumnName("load_type")
            .HasColumnType("varchar(50)")
            .IsRequired();
        // The positions are held as one jsonb value rather than spread over separate columns.
        builder.Property(e => e.LoadPositions)
            .HasColumnName("load_positions")
            .HasColumnType("jsonb");
        // The column name is given explicitly, so renaming the property leaves max_weigth in
        // place, while changing the string renames the mapped column.
        builder.Property(e => e.MaxWeigth)
            .HasColumnName("max_weigth")
            .HasColumnType("float8");
        // Each Min/Max pair below is stored as two separate columns. Nothing in this mapping
        // requires the minimum not to exceed the maximum.
        builder.Property(e => e.MinLoadhandlingHeight)
            .HasColumnName("min_loadhandling_height")
            .HasColumnType("float8");
        builder.Property(e => e.MaxLoadhandlingHeight)
            .HasColumnName("max_loadhandling_height")
            .HasColumnType("float8");
        builder.Property(e => e.MinLoadhandlingDepth)
            .HasColumnName("min_loadhandling_depth")
            .HasColumnType("float8");
        builder.Property(e => e.MaxLoadhandlingDepth)
            .HasColumnName("max_loadhandling_depth")
            .HasColumnType("float8");
        builder.Property(e => e.MinLoadhandlingTilt)
            .HasColumnName("min_loadhandling_tilt")
            .HasColumnType("float8");
        builder.Property(e => e.MaxLoadhandlingTilt)
            .HasColumnName("max_loadhandling_tilt")
            .HasColumnType("float8");
        builder.Property(e => e.AgvSpeedLimit)
            .HasColumnName("agv_speed_limit")
            .HasColumnType("float8");
        builder.Property(e => e.AgvAccelerationLimit)
            .HasColumnName("agv_acceleration_limit")
            .HasColumnType("float8");
        builder.Property(e => e.AgvDecelerationLimit)
            .HasColumnName("agv_deceleration_limit")
            .HasColumnType("float8");
        builder.Property(e => e.PickTime)
            .HasColumnName("pick_time")
            .HasColumnType("float8");
        builder.Property(e => e.DropTime)
            .HasColumnName("drop_time")
            .HasColumnType("float8");
        builder.Property(e => e.Description)
            .HasColumnName("description")
            .HasColumnType("text");

        // Relationships
        builder.HasOne(e => e.LoadSpecification).WithMany(e => e.LoadSets).HasForeignKey(e => e.LoadSpecificationId).OnDelete(DeleteBehavior.Cascade);
        // The generic argument names the dependent side, so load_set_id is the column in the
        // bounding-box table. Its unique index there makes this link one-to-one, and the same
        // holds for the dimensions link below.
        builder.HasOne(e => e.BoundingBoxReference).WithOne(e => e.LoadSet).HasForeignKey<BoundingBoxReferenceEntity>(e => e.LoadSetId).OnDelete(DeleteBehavior.Cascade);
        builder.HasOne(e => e.LoadDimensions).WithOne(e => e.LoadSet).HasForeignKey<LoadDimensionsEntity>(e => e.LoadSetId).OnDelete(DeleteBehavior.Cascade);

        // Indices
        builder.HasIndex(e => e.LoadSpecificationId);
    }
}
