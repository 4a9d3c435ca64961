/*
 * Maps the loads in a state onto state_load and wires two one-to-one details, the bounding-box
 * reference and the dimensions, each keyed by LoadId on the dependent side. Deleting a state
 * cascades to its loads, and deleting a load cascades to both of those rows.
 */
using Common.Service.Entities.Types;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace WELBEZO.Data.Entities.State.Types
{
  public class LoadEntityType : AuditEntityType<LoadEntity>
  {
    public override void Configure(EntityTypeBuilder<LoadEntity> builder)
    {
      base.Configure(builder);

      builder.ToTable("state_load");

      builder.Property(e => e.StateId).HasColumnName("state_id").HasColumnType("varchar(50)").IsRequired();
      // This LoadId is the load's own identifier. The LoadId columns on the dependent tables hold
      // this row's primary key instead, because no principal key is named.
      builder.Property(e => e.LoadId).HasColumnName("load_id").HasColumnType("varchar(50)").IsRequired();
      builder.Property(e => e.LoadType).HasColumnName("load_type").HasColumnType("varchar(50)");
      builder.Property(e => e.LoadPosition).HasColumnName("load_position").HasColumnType("varchar(50)");
      builder.Property(e => e.Weight).HasColumnName("weight").HasColumnType("float8").IsRequired();

      builder.HasOne(e => e.State)
        .WithMany(e => e.Loads)
        .HasForeignKey(e => e.StateId)
        .OnDelete(DeleteBehavior.Cascade);

      builder.HasOne(e => e.BoundingBoxReference)
        .WithOne(e => e.Load)
        .HasForeignKey<BoundingBoxReferenceEntity>(e => e.LoadId)
        .OnDelete(DeleteBehavior.Cascade);

      builder.HasOne(e => e.LoadDimensions)
        .WithOne(e => e.Load)
        .HasForeignKey<LoadDimensionsEntity>(e => e.LoadId)
        .OnDelete(DeleteBehavior.Cascade);

      builder.HasIndex(p => p.StateId);
      // This index is not unique, so the same load identifier can appear on several rows.
      builder.HasIndex(p => p.LoadId);
    }
  }
}
