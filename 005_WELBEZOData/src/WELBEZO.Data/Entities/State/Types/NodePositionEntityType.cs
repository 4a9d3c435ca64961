/*
 * Maps node positions onto state_node_position: a pose made of x, y and an optional theta, the
 * allowed deviations, and the map the pose refers to.
 */
using Common.Service.Entities.Types;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace WELBEZO.Data.Entities.State.Types
{
  public class NodePositionEntityType : AuditEntityType<NodePositionEntity>
  {
    public override void Configure(EntityTypeBuilder<NodePositionEntity> builder)
    {
      base.Configure(builder);

      builder.ToTable("state_node_position");

      // Unlike the other state tables, no relationship or delete behavior is configured here, so
      // NodeStateId is a plain required column with its own index.
      builder.Property(e => e.NodeStateId).HasColumnName("node_state_id").HasColumnType("varchar(50)").IsRequired();
      builder.Property(e => e.NodeId).HasColumnName("node_id").HasColumnType("varchar(50)").IsRequired();
      builder.Property(e => e.X).HasColumnName("x").HasColumnType("float8").IsRequired();
      builder.Property(e => e.Y).HasColumnName("y").HasColumnType("float8").IsRequired();
      builder.Property(e => e.Theta).HasColumnName("theta").HasColumnType("float8");
      // The deviation columns have no IsRequired call, so their nullability follows the CLR
      // property types.
      builder.Property(e => e.AllowedDeviationXY).HasColumnName("allowed_deviation_xy").HasColumnType("float8");
      builder.Property(e => e.AllowedDeviationTheta).HasColumnName("allowed_deviation_theta").HasColumnType("float8");
      // MapId is required and capped at 50 characters, while MapDescription is unbounded free
      // text.
      builder.Property(e => e.MapId).HasColumnName("map_id").HasColumnType("varchar(50)").IsRequired();
      builder.Property(e => e.MapDescription).HasColumnName("map_description").HasColumnType("text");

      builder.HasIndex(e => e.NodeStateId);
      builder.HasIndex(e => e.NodeId);
    }
  }
}
