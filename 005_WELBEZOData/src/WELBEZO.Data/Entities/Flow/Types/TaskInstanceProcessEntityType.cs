/*
 * Maps the processes (sub-tasks) of a task instance to table flow_task_instance_process. A process
 * must belong to one task instance and is deleted with it. Its node and edge are optional:
 * deleting either clears NodeId or EdgeId and leaves the process row in place. Code and State are
 * required, and the other columns are optional.
 */
using Common.Service.Entities.Types;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore;
using WELBEZO.Data.Entities.Base;
using WELBEZO.Data.Entities.Data;

namespace WELBEZO.Data.Entities.Flow.Types
{
    /// <summary>
    /// IEntityTypeConfiguration 任务即时-子任务配置类 / EF configuration of TaskInstanceProcessEntity
    /// </summary>
    public class TaskInstanceProcessEntityType : AuditEntityType<TaskInstanceProcessEntity>
    {
        /// <summary>
        /// 配置表名、列名和关系 / configure table, columns and relations
        /// </summary>
        public override void Configure(EntityTypeBuilder<TaskInstanceProcessEntity> builder)
        {
            base.Configure(builder);
            builder.ToTable("flow_task_instance_process");
            builder.Property(e => e.TaskInstanceId).HasColumnName("task_instance_id").HasColumnType("varchar(50)").IsRequired();
            builder.Property(e => e.NodeId).HasColumnName("node_id").HasColumnType("varchar(50)");
            builder.Property(e => e.EdgeId).HasColumnName("edge_id").HasColumnType("varchar(50)");
            builder.Property(e => e.Code).HasColumnName("code").HasColumnType("varchar(50)").IsRequired();
            builder.Property(e => e.Name).HasColumnName("name").HasColumnType("varchar(50)");
            builder.Property(e => e.Type).HasColumnName("type").HasColumnType("varchar(50)");
            builder.Property(e => e.State).HasColumnName("state").HasColumnType("varchar(50)").IsRequired();
            builder.Property(e => e.StartTime).HasColumnName("start_time").HasColumnType("timestamp");
            builder.Property(e => e.EndTime).HasColumnName("end_time").HasColumnType("timestamp");
            // This starts a cascade chain: task instance, then process, then action, then
            // parameter. Deleting one task instance therefore removes its whole process tree,
            // while the task instance's own deletion is never triggered from below.
            builder.HasOne(e => e.TaskInstance).WithMany(e => e.TaskInstanceProcesses).HasForeignKey(e => e.TaskInstanceId).OnDelete(DeleteBehavior.Cascade);
            // SetNull works here only because NodeId and EdgeId are nullable. Adding IsRequired to
            // either column would conflict with this delete behaviour.
            builder.HasOne(e => e.Node).WithMany(e => e.TaskInstanceProcesses).HasForeignKey(e => e.NodeId).OnDelete(DeleteBehavior.SetNull);
            builder.HasOne(e => e.Edge).WithMany(e => e.TaskInstanceProcesses).HasForeignKey(e => e.EdgeId).OnDelete(DeleteBehavior.SetNull);
            builder.HasIndex(e => e.TaskInstanceId);
        }
    }
}
