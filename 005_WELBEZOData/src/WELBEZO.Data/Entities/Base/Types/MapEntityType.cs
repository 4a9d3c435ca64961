/*
 * Maps map records to base_map: a unique code, optional name and version, a lock flag, and a
 * stored file name with its full content as text. This method sets no relationships.
 */
using Common.Service.Entities.Types;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace WELBEZO.Data.Entities.Base.Types
{
    /// <summary> 地图实体类型映射 </summary>
    public class MapEntityType : AuditEntityType<MapEntity>
    {
        /// <summary> 配置实体 </summary>
        /// <param name="builder">实体构建器</param>
        public override void Configure(EntityTypeBuilder<MapEntity> builder)
        {
            base.Configure(builder);
            builder.ToTable("base_map");
            builder.Property(e => e.Code).HasColumnName("code").HasColumnType("varchar(50)").IsRequired(true);
            builder.Property(e => e.Name).HasColumnName("name").HasColumnType("varchar(50)");
            // HasDefaultValue makes false the database default, used when an insert leaves is_lock
            // out.
            builder.Property(e => e.IsLock).HasColumnName("is_lock").HasColumnType("bool").HasDefaultValue(false);
            builder.Property(e => e.Version).HasColumnName("version").HasColumnType("varchar(50)");
            builder.Property(e => e.FileName).HasColumnName("file_name").HasColumnType("varchar(200)");
            // text has no length limit, so whole file contents fit in one row.
            builder.Property(e => e.FileContent).HasColumnName("file_content").HasColumnType("text");
            builder.Property(e => e.Rule).HasColumnName("rule").HasColumnType("text");

            builder.HasIndex(e => e.Code).IsUnique();
        }
    }
}
