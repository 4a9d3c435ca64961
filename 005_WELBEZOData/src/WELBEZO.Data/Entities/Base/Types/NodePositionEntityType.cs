/*
 * Maps NodePositionEntity to base_node_position. Each row holds required x, y and map_id values,
 * plus an optional theta, allowed deviations and a map description, with all numbers stored as
 * float8. The link to NodeEntity is configured from the node side, so this class sets only columns
 * and a unique node_id index. No relation for map_id is configured here.
 */
using Common.Service.Entities.Types;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace WELBEZO.Data.Entities.Base.Types
{
    /// <summary>
    /// IEntityTypeConfiguration 节点位置配置类 / EF configuration of NodePositionEntity
    /// </summary>
    public class NodePositionEntityType : AuditEntityType<NodePositionEntity>
    {
        /// <summary>
        /// 配置表名、列名和关系 / configure table, columns and relations
        /// </summary>
        public override void Configure(EntityTypeBuilder<NodePositionEntity> builder)
        {
            base.Configure(builder);
            builder.ToTable("base_node_position");
            builder.Property(e => e.NodeId).HasColumnName("node_id").HasColumnType("varchar(50)").IsRequired();
            builder.Property(e => e.X).HasColumnName("x").HasColumnType("float8").IsRequired();
            builder.Property(e => e.Y).HasColumnName("y").HasColumnType("float8").IsRequired();
            // Theta and both allowed deviations are not marked required.
            builder.Property(e => e.Theta).HasColumnName("theta").HasColumnType("float8");
            builder.Property(e => e.AllowedDeviationXY).HasColumnName("allowed_deviation_xy").HasColumnType("float8");
            builder.Property(e => e.AllowedDeviationTheta).HasColumnName("allowed_deviation_theta").HasColumnType("float8");
            builder.Property(e => e.MapId).HasColumnName("map_id").HasColumnType("varchar(50)").IsRequired();
            builder.Property(e => e.MapDescription).HasColumnName("map_description").HasColumnType("text");
            // The unique node_id is what enforces one position per node.
            builder.HasIndex(e => e.NodeId).IsUnique();
        }
    }
}
