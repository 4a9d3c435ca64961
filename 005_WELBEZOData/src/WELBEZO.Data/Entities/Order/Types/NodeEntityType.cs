/*
 * Maps the order node entity onto the order_node table with EF Core's fluent API. It sets a column
 * name and PostgreSQL column type for each scalar property, a one-to-one link to the node's
 * position, and two lookup indexes.
 */
namespace WELBEZO.Data.Entities.Order.Types;

/// <summary>
/// NodeEntityType
/// </summary>
public class NodeEntityType : AuditEntityType<NodeEntity>
{
    /// <summary>
    /// EF Core calls this while building the model. Kind, type, code, node id, sequence id and the
    /// released flag are marked required. Name and description are left to the property's own
    /// nullability. Deleting a node also deletes its NodePositionEntity, whose NodeId column is the
    /// foreign key of the one-to-one link.
    /// </summary>
    public override void Configure(EntityTypeBuilder<NodeEntity> builder)
    {
        // Runs the inherited audit mapping first, so the table and property settings below are
        // layered on top of it.
        base.Configure(builder);

        // Table
        builder.ToTable("order_node");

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

        // NodeId
        builder.Property(e => e.NodeId)
            .HasColumnName("node_id")
            .HasColumnType("varchar(50)")
            .IsRequired();

        // SequenceId
        builder.Property(e => e.SequenceId)
            .HasColumnName("sequence_id")
            .HasColumnType("int4")
            .IsRequired();

        // NodeDescription
        builder.Property(e => e.NodeDescription)
            .HasColumnName("node_description")
            .HasColumnType("text");

        // Released
        builder.Property(e => e.Released)
            .HasColumnName("released")
            .HasColumnType("bool")
            .IsRequired();

        // NodePosition
        builder.HasOne(e => e.NodePosition)
            .WithOne(e => e.Node)
            .HasForeignKey<NodePositionEntity>(e => e.NodeId)
            .OnDelete(DeleteBehavior.Cascade);

        // Additional indexes
        builder.HasIndex(p => p.Code);
        // Neither index, on Code above or on NodeId here, calls IsUnique, so many rows may share a
        // value. The settings test relies on this when it saves two orders whose nodes both use
        // code N1 and node id N1.
        builder.HasIndex(p => p.NodeId);
    }
}
