/*
 * Stores key/value references for an info row in state_info_reference, linked by InfoId to that
 * info's primary key and removed when the info is deleted.
 */
using Common.Service.Entities.Types;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace WELBEZO.Data.Entities.State.Types
{
  public class InfoReferenceEntityType : AuditEntityType<InfoReferenceEntity>
  {
    public override void Configure(EntityTypeBuilder<InfoReferenceEntity> builder)
    {
      base.Configure(builder);

      builder.ToTable("state_info_reference");

      builder.Property(e => e.InfoId).HasColumnName("info_id").HasColumnType("varchar(50)").IsRequired();
      // ReferenceKey is required and limited to 50 characters, ReferenceValue is optional text,
      // and this mapping does not stop one info from repeating a key.
      builder.Property(e => e.ReferenceKey).HasColumnName("reference_key").HasColumnType("varchar(50)").IsRequired();
      builder.Property(e => e.ReferenceValue).HasColumnName("reference_value").HasColumnType("text");

      builder.HasOne(e => e.Info)
        .WithMany(e => e.InfoReferences)
        .HasForeignKey(e => e.InfoId)
        .OnDelete(DeleteBehavior.Cascade);

      builder.HasIndex(p => p.InfoId);
    }
  }
}
