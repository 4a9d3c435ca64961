/*
 * Maps the actions of a task instance's process to table flow_task_instance_action. Each row
 * belongs to one TaskInstanceProcess through a required key and is deleted with it. Action type,
 * blocking type and state are required strings; the description is unbounded text, and the start
 * and end times are optional.
 */
using Common.Service.Entities.Types;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore;
using WELBEZO.Data.Entities.Base;
using WELBEZO.Data.Entities.Data;

namespace WELBEZO.Data.Entities.Flow.Types
{
    /// <summary>
    /// IEntityTypeConfiguration 任务即时-动作配置类 / EF configuration of TaskInstanceActionEntity
    /// </summary>
    public class TaskInstanceActionEntityType : AuditEntityType<TaskInstanceActionEntity>
    {
        /// <summary>
        /// 配置表名、列名和关系 / configure table, columns and relations
        /// </summary>
        public override void Configure(EntityTypeBuilder<TaskInstanceActionEntity> builder)
        {
            base.Configure(builder);
            builder.ToTable("flow_task_instance_action");
            builder.Property(e => e.TaskInstanceProcessId).HasColumnName("task_instance_process_id").HasColumnType("varchar(50)").IsRequired();
            builder.Property(e => e.ActionType).HasColumnName("action_type").HasColumnType("varchar(50)").IsRequired();
            builder.Property(e => e.ActionDescription).HasColumnName("action_description").HasColumnType("text");
            builder.Property(e => e.BlockingType).HasColumnName("blocking_type").HasColumnType("varchar(50)").IsRequired();
            builder.Property(e => e.State).HasColumnName("state").HasColumnType("varchar(50)").IsRequired();
            // Plain timestamp columns store no time zone, so the values must be written and read
            // in one agreed zone.
            builder.Property(e => e.StartTime).HasColumnName("start_time").HasColumnType("timestamp");
            builder.Property(e => e.EndTime).HasColumnName("end_time").HasColumnType("timestamp");
            // Cascade here is one link of a chain. Deleting a process removes its actions, and
            // TaskInstanceParameterEntityType cascades further from each action to its parameters.
            builder.HasOne(e => e.TaskInstanceProcess).WithMany(e => e.TaskInstanceActions).HasForeignKey(e => e.TaskInstanceProcessId).OnDelete(DeleteBehavior.Cascade);
            builder.HasIndex(e => e.TaskInstanceProcessId);
        }
    }
}
