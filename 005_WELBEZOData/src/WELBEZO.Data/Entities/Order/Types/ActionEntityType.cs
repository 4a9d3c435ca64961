/*
 * Maps the action entity to the order_action table, with PostgreSQL column types, links to an
 * optional node and an optional edge, and its indexes. An action hangs off a node or an edge
 * through the nullable node_id and edge_id columns. Deleting either parent deletes the action, and
 * that in turn deletes its parameters through the cascade set up on the parameter side.
 */
namespace WELBEZO.Data.Entities.Order.Types;

/// <summary>
/// ActionEntityType
/// </summary>
public class ActionEntityType : AuditEntityType<ActionEntity>
{
    public override void Configure(EntityTypeBuilder<ActionEntity> builder)
    {
        // Runs the shared base configuration first, so a setting made below for the same member is
        // applied later and takes precedence.
        base.Configure(builder);

        // Table
        builder.ToTable("order_action");

        // NodeId
        builder.Property(e => e.NodeId)
            .HasColumnName("node_id")
            .HasColumnType("varchar(50)");

        // EdgeId
        builder.Property(e => e.EdgeId)
            .HasColumnName("edge_id")
            .HasColumnType("varchar(50)");

        // ActionType
        builder.Property(e => e.ActionType)
            .HasColumnName("action_type")
            .HasColumnType("varchar(50)")
            .IsRequired();

        // ActionId
        builder.Property(e => e.ActionId)
            .HasColumnName("action_id")
            .HasColumnType("varchar(50)")
            .IsRequired();

        // ActionDescription
        builder.Property(e => e.ActionDescription)
            .HasColumnName("action_description")
            .HasColumnType("text");

        // BlockingType
        builder.Property(e => e.BlockingType)
            .HasColumnName("blocking_type")
            .HasColumnType("varchar(50)")
            .IsRequired();

        // Node
        builder.HasOne(e => e.Node)
            .WithMany(e => e.Actions)
            .HasForeignKey(e => e.NodeId)
            .OnDelete(DeleteBehavior.Cascade);

        // Edge
        builder.HasOne(e => e.Edge)
            .WithMany(e => e.Actions)
            .HasForeignKey(e => e.EdgeId)
            .OnDelete(DeleteBehavior.Cascade);

        // ActionParameters - handled by ActionParameterEntity

        // Additional indexes
        builder.HasIndex(e => e.NodeId);
        // Node and edge ids are indexed separately because an action usually has only one of them
        // set.
        builder.HasIndex(e => e.EdgeId);
        // ActionId is unique across the whole table, not per node, edge or order. Saving a second
        // action with an ActionId that already exists fails in the database.
        builder.HasIndex(e => e.ActionId)
               .IsUnique();
    }
}
