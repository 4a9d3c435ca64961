/*
 * Maps ZoneExtendEntity to base_zone_extend as key/value rows owned by a zone. Deleting the zone
 * cascades to its rows, and zone_id is indexed.
 */
using Common.Service.Entities.Types;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore;

namespace WELBEZO.Data.Entities.Base.Types
{
    /// <summary>
    /// IEntityTypeConfiguration 区域扩展配置类 / EF configuration of ZoneExtendEntity
    /// </summary>
    public class ZoneExtendEntityType : AuditEntityType<ZoneExtendEntity>
    {
        /// <summary>
        /// 配置表名、列名和关系 / configure table, columns and relations
        /// </summary>
        public override void Configure(EntityTypeBuilder<ZoneExtendEntity> builder)
        {
            base.Configure(builder);
            builder.ToTable("base_zone_extend");
            builder.Property(e => e.ZoneId).HasColumnName("zone_id").HasColumnType("varchar(50)");
            builder.Property(e => e.Key).HasColumnName("key").HasColumnType("varchar(50)").IsRequired();
            builder.Property(e => e.Value).HasColumnName("value").HasColumnType("text");
            // zone_id is not marked required here. The Zone navigation pairs with the zone's
            // ZoneExtends collection.
            builder.HasOne(e => e.Zone).WithMany(e => e.ZoneExtends).HasForeignKey(e => e.ZoneId).OnDelete(DeleteBehavior.Cascade);
            builder.HasIndex(e => e.ZoneId);
        }
    }
}
