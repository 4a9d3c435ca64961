/*
 * Maps task instances to table flow_task_instance, where only Code and State are required. The
 * template, append, car and car type references are nullable keys whose deletes set the key to
 * null, so a task instance row stays when any of those rows is deleted. Priority, the break,
 * preempt and loop flags, interrupt data and timestamps are plain columns, and Recovery is free
 * text. Nodes and Edges are stored as jsonb inside the row, next to the separate link rows of
 * TaskInstanceNodeEntityType and TaskInstanceEdgeEntityType, which cascade from the task instance.
 */
using Common.Service.Entities.Types;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore;
using WELBEZO.Data.Entities.Base;
using WELBEZO.Data.Entities.Data;

namespace WELBEZO.Data.Entities.Flow.Types
{
    /// <summary>
    /// IEntityTypeConfiguration 任务即时配置类 / EF configuration of TaskInstanceEntity
    /// </summary>
    public class TaskInstanceEntityType : AuditEntityType<TaskInstanceEntity>
    {
        /// <summary>
        /// 配置表名、列名和关系 / configure table, columns and relations
        /// </summary>
        public override void Configure(EntityTypeBuilder<TaskInstanceEntity> builder)
        {
            base.Configure(builder);
            builder.ToTable("flow_task_instance");
            builder.Property(e => e.TaskTemplateId).HasColumnName("task_template_id").HasColumnType("varchar(50)");
            builder.Property(e => e.AppendId).HasColumnName("append_id").HasColumnType("varchar(50)");
            builder.Property(e => e.CarId).HasColumnName("car_id").HasColumnType("varchar(50)");
            builder.Property(e => e.CarTypeId).HasColumnName("car_type_id").HasColumnType("varchar(50)");
            builder.Property(e => e.TaskTemplateCode).HasColumnName("task_template_code").HasColumnType("varchar(50)");
            builder.Property(e => e.Code).HasColumnName("code").HasColumnType("varchar(50)").IsRequired();
            builder.Property(e => e.Name).HasColumnName("name").HasColumnType("varchar(50)");
            builder.Property(e => e.Type).HasColumnName("type").HasColumnType("varchar(50)");
            // Priority is float8, so values such as 1.5 sit between whole priorities.
            builder.Property(e => e.Priority).HasColumnName("priority").HasColumnType("float8");
            builder.Property(e => e.IsBreak).HasColumnName("is_break").HasColumnType("bool");
            builder.Property(e => e.IsPreempt).HasColumnName("is_preempt").HasColumnType("bool");
            builder.Property(e => e.IsLoop).HasColumnName("is_loop").HasColumnType("bool");
            builder.Property(e => e.InterruptMode).HasColumnName("interrupt_mode").HasColumnType("varchar(50)");
            builder.Property(e => e.InterruptTime).HasColumnName("interrupt_time").HasColumnType("timestamp");
            builder.Property(e => e.State).HasColumnName("state").HasColumnType("varchar(50)").IsRequired();
            builder.Property(e => e.StartTime).HasColumnName("start_time").HasColumnType("timestamp");
            builder.Property(e => e.EndTime).HasColumnName("end_time").HasColumnType("timestamp");
            builder.Property(e => e.TaskDate).HasColumnName("task_date").HasColumnType("timestamp");
            builder.Property(e => e.Recovery).HasColumnName("recovery").HasColumnType("text");
            // The jsonb columns keep Nodes and Edges as JSON documents in the task row. Changing
            // these properties does not touch the TaskInstanceNode or TaskInstanceEdge link rows.
            builder.Property(e => e.Nodes).HasColumnName("nodes").HasColumnType("jsonb");
            builder.Property(e => e.Edges).HasColumnName("edges").HasColumnType("jsonb");
            // SetNull can only write null into a nullable column, which is why these four keys are
            // not marked IsRequired. Making one of them required would clash with this delete
            // behaviour.
            builder.HasOne(e => e.TaskTemplate).WithMany(e => e.TaskInstances).HasForeignKey(e => e.TaskTemplateId).OnDelete(DeleteBehavior.SetNull);
            // WithMany() takes no collection here, so Append has no navigation back to the task
            // instances that reference it.
            builder.HasOne(e => e.Append).WithMany().HasForeignKey(e => e.AppendId).OnDelete(DeleteBehavior.SetNull);
            builder.HasOne(e => e.Car).WithMany(e => e.TaskInstances).HasForeignKey(e => e.CarId).OnDelete(DeleteBehavior.SetNull);
            builder.HasOne(e => e.CarType).WithMany(e => e.TaskInstances).HasForeignKey(e => e.CarTypeId).OnDelete(DeleteBehavior.SetNull);
            // The Code index is not unique, so two task instances may share a code.
            builder.HasIndex(e => e.Code);
            // Indexes on State and CarId serve lookups of task instances by state or by car.
            builder.HasIndex(e => e.State);
            builder.HasIndex(e => e.CarId);
        }
    }
}
