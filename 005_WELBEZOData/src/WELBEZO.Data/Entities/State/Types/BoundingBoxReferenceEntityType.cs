/*
 * Maps a load's bounding-box reference onto the state_bounding_box_reference table, storing the
 * position as required float8 x, y and z columns with an optional theta.
 */
using Common.Service.Entities.Types;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace WELBEZO.Data.Entities.State.Types
{
  public class BoundingBoxReferenceEntityType : AuditEntityType<BoundingBoxReferenceEntity>
  {
    public override void Configure(EntityTypeBuilder<BoundingBoxReferenceEntity> builder)
    {
      base.Configure(builder);

      builder.ToTable("state_bounding_box_reference");

      builder.Property(e => e.LoadId).HasColumnName("load_id").HasColumnType("varchar(50)").IsRequired();
      builder.Property(e => e.X).HasColumnName("x").HasColumnType("float8").IsRequired();
      builder.Property(e => e.Y).HasColumnName("y").HasColumnType("float8").IsRequired();
      builder.Property(e => e.Z).HasColumnName("z").HasColumnType("float8").IsRequired();
      builder.Property(e => e.Theta).HasColumnName("theta").HasColumnType("float8");

      // The unique index allows at most one box per LoadId, which matches the one-to-one link that
      // LoadEntityType declares with LoadId as the dependent key.
      builder.HasIndex(e => e.LoadId).IsUnique();
    }
  }
}
