/*
 * Maps ZoneEntity to base_zone. A zone row holds a required kind, type and code, plus a name, a
 * lock flag, a maximum car count and rule text. Zone codes must be unique.
 */
using Common.Service.Entities.Types;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace WELBEZO.Data.Entities.Base.Types
{
    /// <summary>
    /// IEntityTypeConfiguration 区域配置类 / EF configuration of ZoneEntity
    /// </summary>
    public class ZoneEntityType : AuditEntityType<ZoneEntity>
    {
        /// <summary>
        /// 配置表名、列名和关系 / configure table, columns and relations
        /// </summary>
        public override void Configure(EntityTypeBuilder<ZoneEntity> builder)
        {
            base.Configure(builder);
            builder.ToTable("base_zone");
            builder.Property(e => e.Kind).HasColumnName("kind").HasColumnType("varchar(50)").IsRequired();
            builder.Property(e => e.Type).HasColumnName("type").HasColumnType("varchar(50)").IsRequired();
            builder.Property(e => e.Code).HasColumnName("code").HasColumnType("varchar(50)").IsRequired();
            builder.Property(e => e.Name).HasColumnName("name").HasColumnType("varchar(50)");
            // Unlike on nodes, is_lock and max_car are not marked required here.
            builder.Property(e => e.IsLock).HasColumnName("is_lock").HasColumnType("bool");
            builder.Property(e => e.MaxCar).HasColumnName("max_car").HasColumnType("int4");
            builder.Property(e => e.Rule).HasColumnName("rule").HasColumnType("text");
            // Inserting a second zone with an existing code fails at the database.
            builder.HasIndex(e => e.Code).IsUnique();
        }
    }
}
