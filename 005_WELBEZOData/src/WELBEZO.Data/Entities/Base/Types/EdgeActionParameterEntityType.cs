/*
 * Stores key/value parameters of an edge action in base_edge_action_parameter; action_id links
 * each row to the action whose EdgeActionParameters collection it fills.
 */
using Common.Service.Entities.Types;
using WELBEZO.Data.Entities.Base;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace WELBEZO.Data.Entities.Base.Types
{
    /// <summary> 线路行为参数实体类型映射 </summary>
    public class EdgeActionParameterEntityType : AuditEntityType<EdgeActionParameterEntity>
    {
        /// <summary> 配置实体 </summary>
        /// <param name="builder">实体构建器</param>
        public override void Configure(EntityTypeBuilder<EdgeActionParameterEntity> builder)
        {
            base.Configure(builder);
            builder.ToTable("base_edge_action_parameter");
            builder.Property(e => e.ActionId).HasColumnName("action_id").HasColumnType("varchar(50)").IsRequired(true);
            // Key is required and capped at 50 characters; value is unbounded text.
            builder.Property(e => e.Key).HasColumnName("key").HasColumnType("varchar(50)").IsRequired(true);
            builder.Property(e => e.Value).HasColumnName("value").HasColumnType("text");

            // An action's parameters are deleted with it, which also happens when the action's
            // edge is deleted.
            builder.HasOne(e => e.EdgeAction)
                .WithMany(e => e.EdgeActionParameters)
                .HasForeignKey(e => e.ActionId)
                .OnDelete(DeleteBehavior.Cascade);

            // Not unique: an action can have many parameters.
            builder.HasIndex(e => e.ActionId);
        }
    }
}
