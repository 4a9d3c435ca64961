/*
 * Maps NodeActionEntity to base_node_action: each row is an action attached to a node, with
 * required action_type and blocking_type strings and a free-text description. A node delete
 * cascades to its actions, and node_id is indexed for lookups by node.
 */
using Common.Service.Entities.Types;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore;

namespace WELBEZO.Data.Entities.Base.Types
{
    /// <summary>
    /// IEntityTypeConfiguration 节点动作配置类 / EF configuration of NodeActionEntity
    /// </summary>
    public class NodeActionEntityType : AuditEntityType<NodeActionEntity>
    {
        /// <summary>
        /// 配置表名、列名和关系 / configure table, columns and relations
        /// </summary>
        public override void Configure(EntityTypeBuilder<NodeActionEntity> builder)
        {
            base.Configure(builder);
            builder.ToTable("base_node_action");
            builder.Property(e => e.NodeId).HasColumnName("node_id").HasColumnType("varchar(50)");
            builder.Property(e => e.ActionType).HasColumnName("action_type").HasColumnType("varchar(50)").IsRequired();
            builder.Property(e => e.ActionDescription).HasColumnName("action_description").HasColumnType("text");
            builder.Property(e => e.BlockingType).HasColumnName("blocking_type").HasColumnType("varchar(50)").IsRequired();
            // Together with the cascade in NodeActionParameterEntityType, deleting a node removes
            // its actions and then their parameters.
            builder.HasOne(e => e.Node).WithMany(e => e.NodeActions).HasForeignKey(e => e.NodeId).OnDelete(DeleteBehavior.Cascade);
            builder.HasIndex(e => e.NodeId);
        }
    }
}
