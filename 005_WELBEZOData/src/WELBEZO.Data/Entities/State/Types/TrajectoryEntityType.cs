/*
 * Maps trajectory rows to state_trajectory, keyed by the edge state and the edge they belong to.
 * The knot vector is stored as a jsonb document, so it can hold a variable-length list in one
 * column.
 */
using Common.Service.Entities.Types;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace WELBEZO.Data.Entities.State.Types;

// Entity Framework 实体配置类

public class TrajectoryEntityType : AuditEntityType<TrajectoryEntity>
{
    public override void Configure(EntityTypeBuilder<TrajectoryEntity> builder)
    {
        base.Configure(builder);
        builder.ToTable("state_trajectory");
        builder.Property(e => e.EdgeStateId).HasColumnName("edge_state_id").HasColumnType("varchar(50)").IsRequired();
        builder.Property(e => e.EdgeId).HasColumnName("edge_id").HasColumnType("varchar(50)").IsRequired();
        builder.Property(e => e.Degree).HasColumnName("degree").HasColumnType("float8");
        builder.Property(e => e.KnotVector).HasColumnName("knot_vector").HasColumnType("jsonb");
        // Two separate indexes let trajectories be looked up by edge state or by edge on its own.
        builder.HasIndex(e => e.EdgeStateId);
        builder.HasIndex(e => e.EdgeId);
    }
}
