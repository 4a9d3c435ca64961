/*
 * Maps trajectory control points to order_control_point, storing x, y and weight as float8. Each
 * point belongs to one trajectory through trajectory_id. Deleting the trajectory, which is itself
 * deleted with its edge, removes its points.
 */
namespace WELBEZO.Data.Entities.Order.Types;

/// <summary>
/// ControlPointEntityType
/// </summary>
public class ControlPointEntityType : AuditEntityType<ControlPointEntity>
{
    /// <summary>
    /// X, Y and Weight are non-nullable doubles, so their columns are non-null even where
    /// IsRequired is not called. A point saved without a weight stores 0.
    /// </summary>
    public override void Configure(EntityTypeBuilder<ControlPointEntity> builder)
    {
        // Base configuration runs first, so the mappings below apply on top of it.
        base.Configure(builder);

        // Table
        builder.ToTable("order_control_point");

        // TrajectoryId
        builder.Property(e => e.TrajectoryId)
            .HasColumnName("trajectory_id")
            .HasColumnType("varchar(50)")
            .IsRequired();

        // X
        builder.Property(e => e.X)
            .HasColumnName("x")
            .HasColumnType("float8")
            .IsRequired();

        // Y
        builder.Property(e => e.Y)
            .HasColumnName("y")
            .HasColumnType("float8")
            .IsRequired();

        // Weight
        builder.Property(e => e.Weight)
            .HasColumnName("weight")
            .HasColumnType("float8");

        // Trajectory
        builder.HasOne(e => e.Trajectory)
            .WithMany(e => e.ControlPoints)
            .HasForeignKey(e => e.TrajectoryId)
            .OnDelete(DeleteBehavior.Cascade);

        // Additional indexes
        builder.HasIndex(e => e.TrajectoryId);
    }
}
