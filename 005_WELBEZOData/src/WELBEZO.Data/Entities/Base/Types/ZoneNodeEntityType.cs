/*
 * Maps ZoneNodeEntity to base_zone_node, an explicit link table that puts nodes into zones through
 * required zone_id and node_id columns. Deleting either a zone or a node removes its links.
 */
using Common.Service.Entities.Types;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore;

namespace WELBEZO.Data.Entities.Base.Types
{
    /// <summary>
    /// IEntityTypeConfiguration 区域节点配置类 / EF configuration of ZoneNodeEntity
    /// </summary>
    public class ZoneNodeEntityType : AuditEntityType<ZoneNodeEntity>
    {
        /// <summary>
        /// 配置表名、列名和关系 / configure table, columns and relations
        /// </summary>
        public override void Configure(EntityTypeBuilder<ZoneNodeEntity> builder)
        {
            base.Configure(builder);
            builder.ToTable("base_zone_node");
            builder.Property(e => e.ZoneId).HasColumnName("zone_id").HasColumnType("varchar(50)").IsRequired();
            builder.Property(e => e.NodeId).HasColumnName("node_id").HasColumnType("varchar(50)").IsRequired();
            // Both foreign keys cascade, so link rows never outlive either side.
            builder.HasOne(e => e.Zone).WithMany(e => e.ZoneNodes).HasForeignKey(e => e.ZoneId).OnDelete(DeleteBehavior.Cascade);
            builder.HasOne(e => e.Node).WithMany(e => e.ZoneNodes).HasForeignKey(e => e.NodeId).OnDelete(DeleteBehavior.Cascade);
            // Each column has its own non-unique index, and no unique constraint on the zone and
            // node pair is configured here.
            builder.HasIndex(e => e.ZoneId);
            builder.HasIndex(e => e.NodeId);
        }
    }
}
