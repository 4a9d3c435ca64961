/*
 * Maps MapExtendEntity to base_map_extend as key/value rows that belong to a map. Deleting a map
 * cascades to its rows, and the map_id index serves lookups by map.
 */
using Common.Service.Entities.Types;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore;

namespace WELBEZO.Data.Entities.Base.Types
{
    /// <summary>
    /// IEntityTypeConfiguration 地图扩展配置类 / EF configuration of MapExtendEntity
    /// </summary>
    public class MapExtendEntityType : AuditEntityType<MapExtendEntity>
    {
        /// <summary>
        /// 配置表名、列名和关系 / configure table, columns and relations
        /// </summary>
        public override void Configure(EntityTypeBuilder<MapExtendEntity> builder)
        {
            // The shared AuditEntityType mapping is applied first, so any call below on the same
            // property takes precedence.
            base.Configure(builder);
            builder.ToTable("base_map_extend");
            builder.Property(e => e.MapId).HasColumnName("map_id").HasColumnType("varchar(50)");
            builder.Property(e => e.Key).HasColumnName("key").HasColumnType("varchar(50)").IsRequired();
            builder.Property(e => e.Value).HasColumnName("value").HasColumnType("text");
            // map_id is not marked required here. When a map is deleted, its extend rows are
            // deleted with it.
            builder.HasOne(e => e.Map).WithMany(e => e.MapExtends).HasForeignKey(e => e.MapId).OnDelete(DeleteBehavior.Cascade);
            builder.HasIndex(e => e.MapId);
        }
    }
}
