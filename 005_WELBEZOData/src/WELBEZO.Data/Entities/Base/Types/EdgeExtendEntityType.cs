/*
 * Holds free-form key/value extensions of an edge in base_edge_extend, collected in the edge's
 * EdgeExtends list.
 */
using Common.Service.Entities.Types;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace WELBEZO.Data.Entities.Base.Types
{
    /// <summary> 线路拓展实体类型映射 </summary>
    public class EdgeExtendEntityType : AuditEntityType<EdgeExtendEntity>
    {
        /// <summary> 配置实体 </summary>
        /// <param name="builder">实体构建器</param>
        public override void Configure(EntityTypeBuilder<EdgeExtendEntity> builder)
        {
            base.Configure(builder);
            builder.ToTable("base_edge_extend");
            builder.Property(e => e.EdgeId).HasColumnName("edge_id").HasColumnType("varchar(50)");
            // Key is required, but no unique index covers edge and key, so one edge can hold the
            // same key more than once.
            builder.Property(e => e.Key).HasColumnName("key").HasColumnType("varchar(50)").IsRequired(true);
            builder.Property(e => e.Value).HasColumnName("value").HasColumnType("text");

            // An edge's extensions are deleted with it.
            builder.HasOne(e => e.Edge)
                .WithMany(e => e.EdgeExtends)
                .HasForeignKey(e => e.EdgeId)
                .OnDelete(DeleteBehavior.Cascade);

            // Not unique: used for loading one edge's extensions.
            builder.HasIndex(e => e.EdgeId);
        }
    }
}
