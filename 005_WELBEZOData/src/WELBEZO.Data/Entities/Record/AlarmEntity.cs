/*
 * Defines the alarm record and maps it to the record_alarm table using PostgreSQL column types.
 * Entity Framework runs Configure while building the model, so each property lambda below must
 * match a property on the class above. Level and Type must be set twice over: by the C# required
 * modifier when the object is created, and by NOT NULL columns in the database.
 */
using Common.Service.Entities;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace WELBEZO.Data.Entities.Record
{
    public class AlarmEntity : AuditEntity
    { 
        public required string Level { get; set; }

        public required string Type { get; set; }

        public string? Code { get; set; }

        public string? State { get; set; }
        
        public string? Message { get; set; }

        public string? Data { get; set; }

        public DateTime? StartTime { get; set; }

        public DateTime? EndTime { get; set; }

        /// <summary>
        /// A new alarm starts at one occurrence unless the caller sets another value, and the count
        /// column is NOT NULL.
        /// </summary>
        public int Count { get; set; } = 1;
    }
}

namespace WELBEZO.Data.Entities.Record.Types
{
    // Entity Framework 实体配置类
    // 数据库表，实体类，实体类配置类写在一起
    // 便于在修改的时候集中修改 [以后采用这种写法！]

    public class AlarmEntityType : Common.Service.Entities.Types.AuditEntityType<AlarmEntity>
    {
        public override void Configure(EntityTypeBuilder<AlarmEntity> builder)
        {
            base.Configure(builder);
            builder.ToTable("record_alarm");
            builder.Property(e => e.Level).HasColumnName("level").HasColumnType("varchar(50)").IsRequired();
            builder.Property(e => e.Type).HasColumnName("type").HasColumnType("varchar(50)").IsRequired();
            builder.Property(e => e.Code).HasColumnName("code").HasColumnType("varchar(50)");
            builder.Property(e => e.State).HasColumnName("state").HasColumnType("varchar(50)");
            builder.Property(e => e.Message).HasColumnName("message").HasColumnType("varchar(1000)");
            builder.Property(e => e.Data).HasColumnName("data").HasColumnType("text");
            builder.Property(e => e.Count).HasColumnName("count").HasColumnType("int4").IsRequired();
            builder.Property(e => e.StartTime).HasColumnName("start_time").HasColumnType("timestamp");
            builder.Property(e => e.EndTime).HasColumnName("end_time").HasColumnType("timestamp");
            builder.HasIndex(e => e.Level);
            // This composite index helps queries that filter on Level first, then Type, Code and
            // State in that order. A filter on Type alone cannot use it as a leading-column
            // lookup.
            builder.HasIndex(e => new { e.Level, e.Type, e.Code, e.State});
        }
    }
}
