/*
 * Maps the points of a 2D envelope polygon to the factsheet_polygon_point table. Each row is a
 * required x/y float8 pair owned by one envelope.
 */
using Common.Service.Entities.Types;
using WELBEZO.Data.Entities.Factsheet;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace WELBEZO.Data.Entities.Factsheet.Types;

/// <inheritdoc />
public class PolygonPointEntityType : AuditEntityType<PolygonPointEntity>
{
    /// <inheritdoc />
    public override void Configure(EntityTypeBuilder<PolygonPointEntity> builder)
    {
        base.Configure(builder);

        builder.ToTable("factsheet_polygon_point");

        builder.Property(e => e.Envelopes2dId).HasColumnName("envelopes2d_id").HasColumnType("varchar(50)").IsRequired();
        builder.Property(e => e.X).HasColumnName("x").HasColumnType("float8").IsRequired();
        builder.Property(e => e.Y).HasColumnName("y").HasColumnType("float8").IsRequired();

        // An envelope has many points, and deleting the envelope deletes its points by cascade.
        builder.HasOne(e => e.Envelopes2d)
            .WithMany(e => e.PolygonPoints)
            .HasForeignKey(e => e.Envelopes2dId)
            .OnDelete(DeleteBehavior.Cascade);

        // The index is not unique, because an envelope has many points. It supports loading the
        // points of one envelope.
        builder.HasIndex(e => e.Envelopes2dId);
    }
}
