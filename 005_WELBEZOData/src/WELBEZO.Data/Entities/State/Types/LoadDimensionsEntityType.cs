/*
 * Maps a load's length, width and optional height onto state_load_dimensions as float8 columns,
 * with one row per load.
 */
using Common.Service.Entities.Types;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace WELBEZO.Data.Entities.State.Types
{
  public class LoadDimensionsEntityType : AuditEntityType<LoadDimensionsEntity>
  {
    public override void Configure(EntityTypeBuilder<LoadDimensionsEntity> builder)
    {
      base.Configure(builder);

      builder.ToTable("state_load_dimensions");

      builder.Property(e => e.LoadId).HasColumnName("load_id").HasColumnType("varchar(50)").IsRequired();
      builder.Property(e => e.Length).HasColumnName("length").HasColumnType("float8").IsRequired();
      builder.Property(e => e.Width).HasColumnName("width").HasColumnType("float8").IsRequired();
      builder.Property(e => e.Height).HasColumnName("height").HasColumnType("float8");

      // The unique index on LoadId backs the one-to-one link from LoadEntityType, so inserting a
      // second dimensions row for the same load fails.
      builder.HasIndex(e => e.LoadId).IsUnique();
    }
  }
}
