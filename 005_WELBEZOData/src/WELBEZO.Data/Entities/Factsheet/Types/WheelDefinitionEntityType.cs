/*
 * Maps WheelDefinitionEntity to factsheet_wheel_definition. Each wheel belongs to one AGV geometry
 * and owns one position, and deletion cascades down that chain. Removing a geometry deletes its
 * wheels, and removing a wheel deletes its position.
 */
using Common.Service.Entities.Types;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace WELBEZO.Data.Entities.Factsheet.Types;

public class WheelDefinitionEntityType : AuditEntityType<WheelDefinitionEntity>
{
    public override void Configure(EntityTypeBuilder<WheelDefinitionEntity> builder)
    {
        base.Configure(builder);

        builder.ToTable("factsheet_wheel_definition");

        builder.Property(x => x.AgvGeometryId).HasColumnName("agv_geometry_id").HasColumnType("varchar(50)").IsRequired();
        builder.Property(x => x.Type).HasColumnName("type").HasColumnType("varchar(50)").IsRequired();
        // Stored as PostgreSQL bool columns and required, so each wheel must state both whether it
        // is driven and whether it is steered.
        builder.Property(x => x.IsActiveDriven).HasColumnName("is_active_driven").HasColumnType("bool").IsRequired();
        builder.Property(x => x.IsActiveSteered).HasColumnName("is_active_steered").HasColumnType("bool").IsRequired();
        builder.Property(x => x.Diameter).HasColumnName("diameter").HasColumnType("float8").IsRequired();
        builder.Property(x => x.Width).HasColumnName("width").HasColumnType("float8").IsRequired();
        // CenterDisplacement is the only numeric column here that may be left empty.
        builder.Property(x => x.CenterDisplacement).HasColumnName("center_displacement").HasColumnType("float8");
        // text has no length limit, unlike the varchar(50) columns above.
        builder.Property(x => x.Constraints).HasColumnName("constraints").HasColumnType("text");

        // Many wheels per geometry; deleting a geometry deletes all of its wheel definitions.
        builder.HasOne(x => x.AgvGeometry).WithMany(x => x.WheelDefinitions).HasForeignKey(x => x.AgvGeometryId).OnDelete(DeleteBehavior.Cascade);
        // One-to-one with PositionEntity. The foreign key WheelDefinitionId sits on the position
        // side, so deleting a wheel definition also deletes its position.
        builder.HasOne(x => x.Position).WithOne(x => x.WheelDefinition).HasForeignKey<PositionEntity>(x => x.WheelDefinitionId).OnDelete(DeleteBehavior.Cascade);

        // Speeds lookups of all wheels belonging to one geometry; the index is not unique, since a
        // geometry has many wheels.
        builder.HasIndex(x => x.AgvGeometryId);
    }
}
