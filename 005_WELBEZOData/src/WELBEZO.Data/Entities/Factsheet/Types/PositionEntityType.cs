/*
 * Maps a wheel definition's position to the factsheet_position table, with required x and y and an
 * optional theta, all stored as float8.
 */
using Common.Service.Entities.Types;
using WELBEZO.Data.Entities.Factsheet;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace WELBEZO.Data.Entities.Factsheet.Types;

/// <inheritdoc />
public class PositionEntityType : AuditEntityType<PositionEntity>
{
    /// <inheritdoc />
    public override void Configure(EntityTypeBuilder<PositionEntity> builder)
    {
        base.Configure(builder);

        builder.ToTable("factsheet_position");

        // This is the required key to the owning wheel definition, limited to 50 characters.
        builder.Property(e => e.WheelDefinitionId).HasColumnName("wheel_definition_id").HasColumnType("varchar(50)").IsRequired();
        builder.Property(e => e.X).HasColumnName("x").HasColumnType("float8").IsRequired();
        builder.Property(e => e.Y).HasColumnName("y").HasColumnType("float8").IsRequired();
        builder.Property(e => e.Theta).HasColumnName("theta").HasColumnType("float8");

        // The index is unique, so each wheel definition has at most one position row.
        builder.HasIndex(e => e.WheelDefinitionId).IsUnique();
    }
}
