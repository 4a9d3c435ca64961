/*
 * Maps action parameters to order_action_parameter as key/value rows, each tied to one action by
 * action_id. Deleting the action deletes all of its parameters.
 */
namespace WELBEZO.Data.Entities.Order.Types;

/// <summary>
/// ActionParameterEntityType
/// </summary>
public class ActionParameterEntityType : AuditEntityType<ActionParameterEntity>
{
    /// <summary>
    /// Keys are stored as varchar(50) and values as unbounded text. No index here makes a key
    /// unique within one action, so the same key can be saved twice for one action.
    /// </summary>
    public override void Configure(EntityTypeBuilder<ActionParameterEntity> builder)
    {
        // Base configuration is applied before the table and columns below.
        base.Configure(builder);

        // Table
        builder.ToTable("order_action_parameter");

        // ActionId
        builder.Property(e => e.ActionId)
            .HasColumnName("action_id")
            .HasColumnType("varchar(50)")
            .IsRequired();

        // Key
        builder.Property(e => e.Key)
            .HasColumnName("key")
            .HasColumnType("varchar(50)")
            .IsRequired();

        // Value
        builder.Property(e => e.Value)
            .HasColumnName("value")
            .HasColumnType("text");

        // Action
        builder.HasOne(e => e.Action)
            .WithMany(e => e.ActionParameters)
            .HasForeignKey(e => e.ActionId)
            .OnDelete(DeleteBehavior.Cascade);

        // Additional indexes
        builder.HasIndex(e => e.ActionId);
    }
}
