/*
 * Maps informational messages of a state onto state_info in the same way as errors: each row
 * belongs to one state, is indexed by StateId and is deleted with that state.
 */
using Common.Service.Entities.Types;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace WELBEZO.Data.Entities.State.Types
{
  public class InfoEntityType : AuditEntityType<InfoEntity>
  {
    public override void Configure(EntityTypeBuilder<InfoEntity> builder)
    {
      base.Configure(builder);

      builder.ToTable("state_info");

      builder.Property(e => e.StateId).HasColumnName("state_id").HasColumnType("varchar(50)").IsRequired();
      builder.Property(e => e.InfoType).HasColumnName("info_type").HasColumnType("varchar(50)").IsRequired();
      builder.Property(e => e.InfoDescription).HasColumnName("info_description").HasColumnType("text");
      builder.Property(e => e.InfoLevel).HasColumnName("info_level").HasColumnType("varchar(50)").IsRequired();

      // On the state side the collection is named Information, and InfoReferenceEntityType hangs
      // references under these rows that cascade from them.
      builder.HasOne(e => e.State)
        .WithMany(e => e.Information)
        .HasForeignKey(e => e.StateId)
        .OnDelete(DeleteBehavior.Cascade);

      builder.HasIndex(p => p.StateId);
    }
  }
}
