/*
 * Maps edges to base_edge, each running from a start node to an end node, with lock, one-way and
 * occupancy flags, speed, height and rotation limits, and a free-text rule. It also sets the
 * edge's links: the car occupying it, its single trajectory, and its two nodes. Deleting a node
 * removes the edges that start or end there, and deleting an edge removes its trajectory, whose
 * control points follow by their own cascade.
 */
using Common.Service.Entities.Types;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace WELBEZO.Data.Entities.Base.Types
{
    /// <summary> 线路实体类型映射 </summary>
    public class EdgeEntityType : AuditEntityType<EdgeEntity>
    {
        /// <summary> 配置实体 </summary>
        /// <param name="builder">实体构建器</param>
        public override void Configure(EntityTypeBuilder<EdgeEntity> builder)
        {
            base.Configure(builder);
            builder.ToTable("base_edge");
            builder.Property(e => e.Kind).HasColumnName("kind").HasColumnType("varchar(50)").IsRequired(true);
            builder.Property(e => e.Type).HasColumnName("type").HasColumnType("varchar(50)").IsRequired(true);
            builder.Property(e => e.Code).HasColumnName("code").HasColumnType("varchar(50)").IsRequired(true);
            builder.Property(e => e.Name).HasColumnName("name").HasColumnType("varchar(50)");
            builder.Property(e => e.IsLock).HasColumnName("is_lock").HasColumnType("bool").IsRequired(true);
            builder.Property(e => e.IsOneway).HasColumnName("is_oneway").HasColumnType("bool").IsRequired(true);
            builder.Property(e => e.IsOccupy).HasColumnName("is_occupy").HasColumnType("bool").IsRequired(true);
            builder.Property(e => e.OccupyCarId).HasColumnName("occupy_car_id").HasColumnType("varchar(50)");
            // PostgreSQL timestamp has no time zone, so these times are stored as given, without
            // an offset.
            builder.Property(e => e.CarEnterTime).HasColumnName("car_enter_time").HasColumnType("timestamp");
            builder.Property(e => e.CarLeaveTime).HasColumnName("car_leave_time").HasColumnType("timestamp");
            builder.Property(e => e.Width).HasColumnName("width").HasColumnType("float8");
            // EdgeId is a required column separate from the entity's key and, by the unique index
            // below, must differ on every edge.
            builder.Property(e => e.EdgeId).HasColumnName("edge_id").HasColumnType("varchar(50)").IsRequired(true);
            builder.Property(e => e.SequenceId).HasColumnName("sequence_id").HasColumnType("int4").IsRequired(true);
            builder.Property(e => e.EdgeDescription).HasColumnName("edge_description").HasColumnType("text");
            builder.Property(e => e.Released).HasColumnName("released").HasColumnType("bool").IsRequired(true);
            builder.Property(e => e.StartNodeId).HasColumnName("start_node_id").HasColumnType("varchar(50)").IsRequired(true);
            builder.Property(e => e.EndNodeId).HasColumnName("end_node_id").HasColumnType("varchar(50)").IsRequired(true);
            builder.Property(e => e.MaxSpeed).HasColumnName("max_speed").HasColumnType("float8");
            builder.Property(e => e.MaxHeight).HasColumnName("max_height").HasColumnType("float8");
            builder.Property(e => e.MinHeight).HasColumnName("min_height").HasColumnType("float8");
            builder.Property(e => e.Orientation).HasColumnName("orientation").HasColumnType("float8");
            builder.Property(e => e.OrientationType).HasColumnName("orientation_type").HasColumnType("varchar(50)");
            builder.Property(e => e.Direction).HasColumnName("direction").HasColumnType("varchar(50)");
            builder.Property(e => e.RotationAllowed).HasColumnName("rotation_allowed").HasColumnType("bool");
            builder.Property(e => e.MaxRotationSpeed).HasColumnName("max_rotation_speed").HasColumnType("float8");
            builder.Property(e => e.Length).HasColumnName("length").HasColumnType("float8");
            builder.Property(e => e.Rule).HasColumnName("rule").HasColumnType("text");

            // SetNull: deleting the occupying car clears occupy_car_id and keeps the edge.
            builder.HasOne(e => e.OccupyCar).WithMany(e => e.EdgeOccupyCars).HasForeignKey(e => e.OccupyCarId).OnDelete(DeleteBehavior.SetNull);
            // One-to-one: TrajectoryEntity holds the foreign key, so an edge has at most one
            // trajectory, and it is deleted with the edge.
            builder.HasOne(e => e.Trajectory).WithOne(e => e.Edge).HasForeignKey<TrajectoryEntity>(e => e.EdgeId).OnDelete(DeleteBehavior.Cascade);
            // Both node links cascade, so deleting a node removes every edge that starts or ends
            // at it, along with those edges' actions, extensions and trajectory.
            builder.HasOne(e => e.StartNode).WithMany(e => e.EdgeStartNodes).HasForeignKey(e => e.StartNodeId).OnDelete(DeleteBehavior.Cascade);
            builder.HasOne(e => e.EndNode).WithMany(e => e.EdgeEndNodes).HasForeignKey(e => e.EndNodeId).OnDelete(DeleteBehavior.Cascade);

            // Code and EdgeId must each be unique across all edges; a duplicate fails on save with
            // a database error.
            builder.HasIndex(e => e.Code).IsUnique();
            builder.HasIndex(e => e.EdgeId).IsUnique();
            // SequenceId, StartNodeId and EndNodeId get plain indexes, so duplicates are allowed
            // and lookups by node are fast.
            builder.HasIndex(e => e.SequenceId);
            builder.HasIndex(e => e.StartNodeId);
            builder.HasIndex(e => e.EndNodeId);
        }
    }
}
