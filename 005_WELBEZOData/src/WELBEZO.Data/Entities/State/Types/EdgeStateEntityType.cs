/*
 * Maps edge states onto state_edge_state, placing each under a state row and giving it at most one
 * trajectory. Both links cascade, so removing a state removes its edge states and, through them,
 * their trajectories and those trajectories' control points.
 */
using Common.Service.Entities.Types;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace WELBEZO.Data.Entities.State.Types
{
  public class EdgeStateEntityType : AuditEntityType<EdgeStateEntity>
  {
    public override void Configure(EntityTypeBuilder<EdgeStateEntity> builder)
    {
      base.Configure(builder);

      builder.ToTable("state_edge_state");

      builder.Property(e => e.StateId).HasColumnName("state_id").HasColumnType("varchar(50)").IsRequired();
      builder.Property(e => e.EdgeId).HasColumnName("edge_id").HasColumnType("varchar(50)").IsRequired();
      builder.Property(e => e.SequenceId).HasColumnName("sequence_id").HasColumnType("int4").IsRequired();
      builder.Property(e => e.EdgeDescription).HasColumnName("edge_description").HasColumnType("text");
      builder.Property(e => e.Released).HasColumnName("released").HasColumnType("bool").IsRequired();

      builder.HasOne(e => e.State)
        .WithMany(e => e.EdgeStates)
        .HasForeignKey(e => e.StateId)
        .OnDelete(DeleteBehavior.Cascade);

      // The foreign key sits on TrajectoryEntity.EdgeStateId and targets this entity's primary key
      // rather than EdgeId.
      builder.HasOne(e => e.Trajectory)
        .WithOne(e => e.EdgeState)
        .HasForeignKey<TrajectoryEntity>(e => e.EdgeStateId)
        .OnDelete(DeleteBehavior.Cascade);

      // Each column gets its own non-unique index, so duplicate EdgeId or SequenceId values are
      // allowed, even within one state.
      builder.HasIndex(p => p.StateId);
      builder.HasIndex(p => p.EdgeId);
      builder.HasIndex(p => p.SequenceId);
    }
  }
}
