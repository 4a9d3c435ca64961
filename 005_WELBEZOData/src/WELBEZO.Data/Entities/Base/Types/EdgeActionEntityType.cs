/*
 * Maps actions attached to an edge into base_edge_action, each with a required action type and
 * blocking type, and makes them the EdgeActions collection of their edge.
 */
using Common.Service.Entities.Types;
using WELBEZO.Data.Entities.Base;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace WELBEZO.Data.Entities.Base.Types
{
    /// <summary> 线路行为实体类型映射 </summary>
    public class EdgeActionEntityType : AuditEntityType<EdgeActionEntity>
    {
        /// <summary> 配置实体 </summary>
        /// <param name="builder">实体构建器</param>
        public override void Configure(EntityTypeBuilder<EdgeActionEntity> builder)
        {
            base.Configure(builder);
            builder.ToTable("base_edge_action");
            // No IsRequired here, so whether edge_id accepts null follows the nullability of the
            // EdgeId property.
            builder.Property(e => e.EdgeId).HasColumnName("edge_id").HasColumnType("varchar(50)");
            builder.Property(e => e.ActionType).HasColumnName("action_type").HasColumnType("varchar(50)").IsRequired(true);
            builder.Property(e => e.ActionDescription).HasColumnName("action_description").HasColumnType("text");
            builder.Property(e => e.BlockingType).HasColumnName("blocking_type").HasColumnType("varchar(50)").IsRequired(true);

            // Deleting an edge cascades to its actions, and through EdgeActionParameterEntityType
            // on to their parameters.
            builder.HasOne(e => e.Edge)
                .WithMany(e => e.EdgeActions)
                .HasForeignKey(e => e.EdgeId)
                .OnDelete(DeleteBehavior.Cascade);

            builder.HasIndex(e => e.EdgeId);
        }
    }
}
