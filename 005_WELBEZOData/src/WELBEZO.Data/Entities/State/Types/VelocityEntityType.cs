/*
 * Maps velocity readings (vx, vy, omega) to state_velocity as float8 columns, attached one-to-one
 * to a parent state.
 */
using Common.Service.Entities.Types;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace WELBEZO.Data.Entities.State.Types;

// Entity Framework 实体配置类

public class VelocityEntityType : AuditEntityType<VelocityEntity>
{
    public override void Configure(EntityTypeBuilder<VelocityEntity> builder)
    {
        base.Configure(builder);
        builder.ToTable("state_velocity");
        builder.Property(e => e.StateId).HasColumnName("state_id").HasColumnType("varchar(50)").IsRequired();
        builder.Property(e => e.Vx).HasColumnName("vx").HasColumnType("float8");
        builder.Property(e => e.Vy).HasColumnName("vy").HasColumnType("float8");
        builder.Property(e => e.Omega).HasColumnName("omega").HasColumnType("float8");
        // This unique index allows only one velocity row per state, which matches the one-to-one
        // link declared in the state mapping.
        builder.HasIndex(e => e.StateId).IsUnique();
    }
}
