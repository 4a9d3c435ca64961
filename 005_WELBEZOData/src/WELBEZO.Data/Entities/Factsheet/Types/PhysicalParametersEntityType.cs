/*
 * Maps a factsheet's physical parameters to the factsheet_physical_parameters table as float8
 * columns: speed range, acceleration and deceleration limits, height range, width and length. Each
 * factsheet has one row, linked by a required varchar(50) factsheet id.
 */
using Common.Service.Entities.Types;
using WELBEZO.Data.Entities.Factsheet;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace WELBEZO.Data.Entities.Factsheet.Types;

/// <inheritdoc />
public class PhysicalParametersEntityType : AuditEntityType<PhysicalParametersEntity>
{
    /// <inheritdoc />
    public override void Configure(EntityTypeBuilder<PhysicalParametersEntity> builder)
    {
        base.Configure(builder);

        builder.ToTable("factsheet_physical_parameters");

        builder.Property(e => e.FactsheetId).HasColumnName("factsheet_id").HasColumnType("varchar(50)").IsRequired();
        // Minimum and maximum speed, maximum acceleration, maximum deceleration, maximum height,
        // width and length are all required.
        builder.Property(e => e.SpeedMin).HasColumnName("speed_min").HasColumnType("float8").IsRequired();
        builder.Property(e => e.SpeedMax).HasColumnName("speed_max").HasColumnType("float8").IsRequired();
        builder.Property(e => e.AccelerationMax).HasColumnName("acceleration_max").HasColumnType("float8").IsRequired();
        builder.Property(e => e.DecelerationMax).HasColumnName("deceleration_max").HasColumnType("float8").IsRequired();
        // HeightMin is the only measurement without IsRequired, so its nullability depends on the
        // property's CLR type.
        builder.Property(e => e.HeightMin).HasColumnName("height_min").HasColumnType("float8");
        builder.Property(e => e.HeightMax).HasColumnName("height_max").HasColumnType("float8").IsRequired();
        builder.Property(e => e.Width).HasColumnName("width").HasColumnType("float8").IsRequired();
        builder.Property(e => e.Length).HasColumnName("length").HasColumnType("float8").IsRequired();

        // The unique index makes the database reject a second row with the same factsheet_id.
        builder.HasIndex(e => e.FactsheetId).IsUnique();
    }
}
