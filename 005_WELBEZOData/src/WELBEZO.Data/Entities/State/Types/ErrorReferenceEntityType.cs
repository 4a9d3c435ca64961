/*
 * Stores key/value references attached to an error in state_error_reference, one row per pair, and
 * removes them when the parent error is deleted.
 */
using Common.Service.Entities.Types;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace WELBEZO.Data.Entities.State.Types
{
  public class ErrorReferenceEntityType : AuditEntityType<ErrorReferenceEntity>
  {
    public override void Configure(EntityTypeBuilder<ErrorReferenceEntity> builder)
    {
      base.Configure(builder);

      builder.ToTable("state_error_reference");

      builder.Property(e => e.ErrorId).HasColumnName("error_id").HasColumnType("varchar(50)").IsRequired();
      // The key is required and capped at 50 characters, while the value is unbounded text that
      // may be null; this mapping adds no unique index, so one error can repeat a key.
      builder.Property(e => e.ReferenceKey).HasColumnName("reference_key").HasColumnType("varchar(50)").IsRequired();
      builder.Property(e => e.ReferenceValue).HasColumnName("reference_value").HasColumnType("text");

      builder.HasOne(e => e.Error)
        .WithMany(e => e.ErrorReferences)
        .HasForeignKey(e => e.ErrorId)
        .OnDelete(DeleteBehavior.Cascade);

      builder.HasIndex(p => p.ErrorId);
    }
  }
}
