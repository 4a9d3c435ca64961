/*
 * Maps NodeActionParameterEntity to base_node_action_parameter as key/value rows owned by a node
 * action, linked through a required action_id.
 */
using Common.Service.Entities.Types;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore;

namespace WELBEZO.Data.Entities.Base.Types
{
    /// <summary>
    /// IEntityTypeConfiguration 节点动作参数配置类 / EF configuration of NodeActionParameterEntity
    /// </summary>
    public class NodeActionParameterEntityType : AuditEntityType<NodeActionParameterEntity>
    {
        /// <summary>
        /// 配置表名、列名和关系 / configure table, columns and relations
        /// </summary>
        public override void Configure(EntityTypeBuilder<NodeActionParameterEntity> builder)
        {
            base.Configure(builder);
            builder.ToTable("base_node_action_parameter");
            builder.Property(e => e.ActionId).HasColumnName("action_id").HasColumnType("varchar(50)").IsRequired();
            builder.Property(e => e.Key).HasColumnName("key").HasColumnType("varchar(50)").IsRequired();
            builder.Property(e => e.Value).HasColumnName("value").HasColumnType("text");
            // The foreign key property is ActionId and the navigation is NodeAction. Because
            // action_id is required, every parameter must belong to an action, and deleting the
            // action deletes its parameters.
            builder.HasOne(e => e.NodeAction).WithMany(e => e.NodeActionParameters).HasForeignKey(e => e.ActionId).OnDelete(DeleteBehavior.Cascade);
            builder.HasIndex(e => e.ActionId);
        }
    }
}
