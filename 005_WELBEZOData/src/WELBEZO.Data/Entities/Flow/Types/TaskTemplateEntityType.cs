/*
 * Maps TaskTemplateEntity to the flow_task_template table. Most column names come from the
 * property name lowered, for example nameof(TaskTemplateEntity.Priority).ToLower() gives
 * "priority", while the two-word flags and the car type key use explicit snake-case names. A
 * template may link to a car type, and deleting that car type sets CarTypeId to null instead of
 * deleting the template. A unique index on Code blocks two templates with the same code.
 */
using Common.Service.Entities.Types;
using WELBEZO.Data.Entities.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace WELBEZO.Data.Entities.Flow.Types
{
    /// <summary>
    /// IEntityTypeConfiguration 任务模板配置类
    /// </summary>
    public class TaskTemplateEntityType : AuditEntityType<TaskTemplateEntity>
    {
        public override void Configure(EntityTypeBuilder<TaskTemplateEntity> builder)
        {
            base.Configure(builder);
            // 配置表名、属性类型和长度和列名
            builder.ToTable("flow_task_template");
            // CarTypeId has no IsRequired call, and the relationship uses SetNull on delete, so
            // templates survive removal of their car type. The column name is taken exactly as
            // written, including the capital I.
            builder.Property(e => e.CarTypeId)
                .HasColumnName("car_type_Id")
                .HasColumnType("varchar(50)");


            // Code is required and backed by the unique index below, so saving a second template
            // with an existing code fails in the database.
            builder.Property(e => e.Code)
                .HasColumnName(nameof(TaskTemplateEntity.Code).ToLower())
                .HasColumnType("varchar(50)")
                .IsRequired();

            builder.Property(e => e.Name)
                .HasColumnName(nameof(TaskTemplateEntity.Name).ToLower())
                .HasColumnType("varchar(50)");

            builder.Property(e => e.Type)
                .HasColumnName(nameof(TaskTemplateEntity.Type).ToLower())
                .HasColumnType("varchar(50)");

            // Priority is stored as a float8, and Timeout further down as an int4.
            builder.Property(e => e.Priority)
                .HasColumnName(nameof(TaskTemplateEntity.Priority).ToLower())
                .HasColumnType("float8");

            builder.Property(e => e.IsBreak)
                .HasColumnName("is_break")
                .HasColumnType("bool");

            builder.Property(e => e.IsPreempt)
                .HasColumnName("is_preempt")
                .HasColumnType("bool");

            builder.Property(e => e.IsLoop)
                .HasColumnName("is_loop")
                .HasColumnType("bool");

            builder.Property(e => e.Timeout)
                .HasColumnName(nameof(TaskTemplateEntity.Timeout).ToLower())
                .HasColumnType("int4");

            // 一对多 任务模板-车类型-
            builder.HasOne(e => e.CarType)
                .WithMany(c => c.TaskTemplates)
                .HasForeignKey(e => e.CarTypeId)
                .OnDelete(DeleteBehavior.SetNull);

            // 不允许重复
            builder.HasIndex(e => e.Code).IsUnique();
        }
    }
}
