/*
 * Maps the edge entity onto the order_edge table through the EF Core fluent API, applying the
 * shared audit mapping from the base class before adding this type's own settings. Each property
 * gets a snake_case column and a PostgreSQL column type: varchar(50) for codes and identifiers,
 * float8 for measurements, int4 for the sequence and bool for flags. Identifying fields and the
 * two node references are required, while motion limits and descriptions stay nullable. The edge
 * owns one trajectory and points to a start node and an end node, and deleting either node or the
 * edge cascades to dependent rows. Actions are mapped from the action side.
 */
namespace WELBEZO.Data.Entities.Order.Types;

/// <summary>
/// EdgeEntityType
/// </summary>
public class EdgeEntityType : AuditEntityType<EdgeEntity>
{
    /// <summary>
    /// EF Core calls this while it builds the model, so it only records metadata and never touches
    /// the database.
    /// </summary>
    public override void Configure(EntityTypeBuilder<EdgeEntity> builder)
    {
        // The base runs first so that the shared audit mapping exists before the table name and
        // columns below are added. A setting made here for a property the base also configures
        // wins, because it is applied later.
        base.Configure(builder);

        // Table
        builder.ToTable("order_edge");

        // Kind
        builder.Property(e => e.Kind)
            .HasColumnName("kind")
            .HasColumnType("varchar(50)")
            .IsRequired();

        // Type
        builder.Property(e => e.Type)
            .HasColumnName("type")
            .HasColumnType("varchar(50)")
            .IsRequired();

        // Code
        builder.Property(e => e.Code)
            .HasColumnName("code")
            .HasColumnType("varchar(50)")
            .IsRequired();

        // Name
        builder.Property(e => e.Name)
            .HasColumnName("name")
            .HasColumnType("varchar(50)");

        // IsOneway
        builder.Property(e => e.IsOneway)
            .HasColumnName("is_oneway")
            .HasColumnType("bool")
            .IsRequired();

        // EdgeId
        builder.Property(e => e.EdgeId)
            .HasColumnName("edge_id")
            .HasColumnType("varchar(50)")
            .IsRequired();

        // SequenceId
        builder.Property(e => e.SequenceId)
            .HasColumnName("sequence_id")
            .HasColumnType("int4")
            .IsRequired();

        // EdgeDescription
        builder.Property(e => e.EdgeDescription)
            .HasColumnName("edge_description")
            .HasColumnType("text");

        // Released
        builder.Property(e => e.Released)
            .HasColumnName("released")
            .HasColumnType("bool")
            .IsRequired();

        // StartNodeId
        builder.Property(e => e.StartNodeId)
            .HasColumnName("start_node_id")
            .HasColumnType("varchar(50)")
            .IsRequired();

        // EndNodeId
        builder.Property(e => e.EndNodeId)
            .HasColumnName("end_node_id")
            .HasColumnType("varchar(50)")
            .IsRequired();

        // MaxSpeed
        builder.Property(e => e.MaxSpeed)
            .HasColumnName("max_speed")
            .HasColumnType("float8");

        // MaxHeight
        builder.Property(e => e.MaxHeight)
            .HasColumnName("max_height")
            .HasColumnType("float8");

        // MinHeight
        builder.Property(e => e.MinHeight)
            .HasColumnName("min_height")
            .HasColumnType("float8");

        // Orientation
        builder.Property(e => e.Orientation)
            .HasColumnName("orientation")
            .HasColumnType("float8");

        // OrientationType
        builder.Property(e => e.OrientationType)
            .HasColumnName("orientation_type")
            .HasColumnType("varchar(50)");

        // Direction
        builder.Property(e => e.Direction)
            .HasColumnName("direction")
            .HasColumnType("varchar(50)");

        // RotationAllowed
        builder.Property(e => e.RotationAllowed)
            .HasColumnName("rotation_allowed")
            .HasColumnType("bool");

        // MaxRotationSpeed
        builder.Property(e => e.MaxRotationSpeed)
            .HasColumnName("max_rotation_speed")
            .HasColumnType("float8");

        // Length
        builder.Property(e => e.Length)
            .HasColumnName("length")
            .HasColumnType("float8");

        // Trajectory
        builder.HasOne(e => e.Trajectory)
            .WithOne(e => e.Edge)
            .HasForeignKey<TrajectoryEntity>(e => e.EdgeId)
            .OnDelete(DeleteBehavior.Cascade);

        // StartNode
        builder.HasOne(e => e.StartNode)
            .WithMany(e => e.StartNodes)
            .HasForeignKey(e => e.StartNodeId)
            .OnDelete(DeleteBehavior.Cascade);

        // EndNode
        builder.HasOne(e => e.EndNode)
            .WithMany(e => e.EndNodes)
            .HasForeignKey(e => e.EndNodeId)
            .OnDelete(DeleteBehavior.Cascade);

        // Actions - handled by ActionEntity

        // Additional indexes
        builder.HasIndex(p => p.Code);
        // None of these indexes calls IsUnique, so several rows may share an EdgeId or a
        // SequenceId and the database will not reject them.
        builder.HasIndex(p => p.EdgeId);
        builder.HasIndex(p => p.SequenceId);
        // The start and end node indexes speed up finding the edges attached to a node, which a
        // cascading delete of that node also has to do.
        builder.HasIndex(p => p.StartNodeId);
        builder.HasIndex(p => p.EndNodeId);
    }
}
