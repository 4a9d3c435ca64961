/*
 * Maps safety states to state_safety_state, each tied to one parent state through StateId.
 */
using Common.Service.Entities.Types;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace WELBEZO.Data.Entities.State.Types;

// Entity Framework 实体配置类

public class SafetyStateEntityType : AuditEntityType<SafetyStateEntity>
{
    public override void Configure(EntityTypeBuilder<SafetyStateEntity> builder)
    {
        base.Configure(builder);
        builder.ToTable("state_safety_state");
        builder.Property(e => e.StateId).HasColumnName("state_id").HasColumnType("varchar(50)").IsRequired();
        builder.Property(e => e.EStop).HasColumnName("e_stop").HasColumnType("varchar(50)").IsRequired();
        builder.Property(e => e.FieldViolation).HasColumnName("field_violation").HasColumnType("bool");
        // This unique index allows at most one safety row per state. A second insert with the same
        // StateId fails at the database.
        builder.HasIndex(e => e.StateId).IsUnique();
    }
}
