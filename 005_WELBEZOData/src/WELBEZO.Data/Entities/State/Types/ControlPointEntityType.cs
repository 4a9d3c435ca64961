/*
 * Maps control points onto state_control_point and ties each point to one trajectory, so a
 * trajectory owns many points that are removed along with it.
 */
using Common.Service.Entities.Types;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace WELBEZO.Data.Entities.State.Types
{
  public class ControlPointEntityType : AuditEntityType<ControlPointEntity>
  {
    public override void Configure(EntityTypeBuilder<ControlPointEntity> builder)
    {
      base.Configure(builder);

      builder.ToTable("state_control_point");

      builder.Property(e => e.TrajectoryId).HasColumnName("trajectory_id").HasColumnType("varchar(50)").IsRequired();
      builder.Property(e => e.X).HasColumnName("x").HasColumnType("float8").IsRequired();
      builder.Property(e => e.Y).HasColumnName("y").HasColumnType("float8").IsRequired();
      // Weight has no IsRequired call, so whether the column accepts null follows the property's
      // CLR type.
      builder.Property(e => e.Weight).HasColumnName("weight").HasColumnType("float8");

      // No principal key is named, so TrajectoryId refers to the trajectory's primary key, and
      // deleting a trajectory deletes its points.
      builder.HasOne(e => e.Trajectory)
        .WithMany(e => e.ControlPoints)
        .HasForeignKey(e => e.TrajectoryId)
        .OnDelete(DeleteBehavior.Cascade);

      builder.HasIndex(e => e.TrajectoryId);
    }
  }
}
