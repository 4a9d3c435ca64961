/*
 * Maps errors reported in a state onto state_error. Each error belongs to one state row and is
 * deleted with it, and its rows in state_error_reference cascade from it in turn.
 */
using Common.Service.Entities.Types;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace WELBEZO.Data.Entities.State.Types
{
  public class ErrorEntityType : AuditEntityType<ErrorEntity>
  {
    public override void Configure(EntityTypeBuilder<ErrorEntity> builder)
    {
      base.Configure(builder);

      builder.ToTable("state_error");

      builder.Property(e => e.StateId).HasColumnName("state_id").HasColumnType("varchar(50)").IsRequired();
      builder.Property(e => e.ErrorType).HasColumnName("error_type").HasColumnType("varchar(50)").IsRequired();
      builder.Property(e => e.ErrorDescription).HasColumnName("error_description").HasColumnType("text");
      // ErrorType and ErrorLevel are required strings capped at 50 characters, and PostgreSQL
      // rejects a longer value on insert rather than truncating it.
      builder.Property(e => e.ErrorLevel).HasColumnName("error_level").HasColumnType("varchar(50)").IsRequired();

      builder.HasOne(e => e.State)
        .WithMany(e => e.Errors)
        .HasForeignKey(e => e.StateId)
        .OnDelete(DeleteBehavior.Cascade);

      builder.HasIndex(p => p.StateId);
    }
  }
}
