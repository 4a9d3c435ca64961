/*
 * Defines a loosely typed message record with only optional text fields and maps it to
 * record_message. The base audit mapping is applied before the table-specific columns.
 */
using Common.Service.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System;

namespace WELBEZO.Data.Entities.Record
{
    public class MessageEntity : AuditEntity
    {
        public string? Type { get; set; }
        
        public string? Text { get; set; }

        public string? Data { get; set; }
    }
}

namespace WELBEZO.Data.Entities.Record.Types
{
    // Entity Framework 实体配置类
    // 数据库表，实体类，实体类配置类写在一起
    // 便于在修改的时候集中修改 [以后采用这种写法！]

    public class MessageEntityType : Common.Service.Entities.Types.AuditEntityType<MessageEntity>
    {
        public override void Configure(EntityTypeBuilder<MessageEntity> builder)
        {
            base.Configure(builder);
            builder.ToTable("record_message");
            builder.Property(e => e.Type).HasColumnName("type").HasColumnType("varchar(50)");
            builder.Property(e => e.Text).HasColumnName("text").HasColumnType("varchar(1000)");
            builder.Property(e => e.Data).HasColumnName("data").HasColumnType("text");
            // Speeds up lookups by message type. The index is not unique, so many rows may share
            // the same Type, including many null ones.
            builder.HasIndex(e => e.Type);
        }
    }
}
