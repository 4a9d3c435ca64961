/*
 * Maps NodeExtendEntity to base_node_extend as key/value rows owned by a node. Deleting the node
 * cascades to its rows, and node_id is indexed for lookups by node.
 */
using Common.Service.Entities.Types;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore;

namespace WELBEZO.Data.Entities.Base.Types
{
    /// <summary>
    /// IEntityTypeConfiguration 节点扩展配置类 / EF configuration of NodeExtendEntity
    /// </summary>
    public class NodeExtendEntityType : AuditEntityType<NodeExtendEntity>
    {
        /// <summary>
        /// 配置表名、列名和关系 / configure table, columns and relations
        /// </summary>
        public override void Configure(EntityTypeBuilder<NodeExtendEntity> builder)
        {
            base.Configure(builder);
            builder.ToTable("base_node_extend");
            builder.Property(e => e.NodeId).HasColumnName("node_id").HasColumnType("varchar(50)");
            builder.Property(e => e.Key).HasColumnName("key").HasColumnType("varchar(50)").IsRequired();
            builder.Property(e => e.Value).HasColumnName("value").HasColumnType("text");
            // node_id is not marked required here. The Node navigation pairs with the node's
            // NodeExtends collection.
            builder.HasOne(e => e.Node).WithMany(e => e.NodeExtends).HasForeignKey(e => e.NodeId).OnDelete(DeleteBehavior.Cascade);
            builder.HasIndex(e => e.NodeId);
        }
    }
}
