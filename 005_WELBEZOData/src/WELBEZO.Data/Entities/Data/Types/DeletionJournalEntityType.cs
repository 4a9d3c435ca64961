/*
 * Maps deletion journal rows to table data_deletion_journal. Each row names a deleted item by an
 * entity type of up to 50 characters and a key of up to 100.
 */
using Common.Service.Entities.Types;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace WELBEZO.Data.Entities.Data.Types
{
    /// <summary>
    /// IEntityTypeConfiguration 删除记录配置类 / EF configuration of DeletionJournalEntity
    /// </summary>
    public class DeletionJournalEntityType : AuditEntityType<DeletionJournalEntity>
    {
        /// <summary>
        /// 配置表名、列名和关系 / configure table, columns and relations
        /// </summary>
        public override void Configure(EntityTypeBuilder<DeletionJournalEntity> builder)
        {
            base.Configure(builder);
            builder.ToTable("data_deletion_journal");
            builder.Property(e => e.EntityType).HasColumnName("entity_type").HasColumnType("varchar(50)").IsRequired();
            builder.Property(e => e.Key).HasColumnName("key").HasColumnType("varchar(100)").IsRequired();
            // Because this composite index is unique, the database rejects a second row with the
            // same EntityType and Key pair. The journal therefore holds each deleted item at most
            // once.
            builder.HasIndex(e => new { e.EntityType, e.Key }).IsUnique();
        }
    }
}
