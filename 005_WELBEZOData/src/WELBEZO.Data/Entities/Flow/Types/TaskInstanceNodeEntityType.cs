/*
 * Maps the join rows between task instances and nodes to table flow_task_instance_node. Both keys
 * are required and indexed, and deleting either the task instance or the node removes the join
 * row.
 */
using Common.Service.Entities.Types;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore;
using WELBEZO.Data.Entities.Base;
using WELBEZO.Data.Entities.Data;

namespace WELBEZO.Data.Entities.Flow.Types
{
    /// <summary>
    /// IEntityTypeConfiguration 任务即时-节点配置类 / EF configuration of TaskInstanceNodeEntity
    /// </summary>
    public class TaskInstanceNodeEntityType : AuditEntityType<TaskInstanceNodeEntity>
    {
        /// <summary>
        /// 配置表名、列名和关系 / configure table, columns and relations
        /// </summary>
        public override void Configure(EntityTypeBuilder<TaskInstanceNodeEntity> builder)
        {
            base.Configure(builder);
            builder.ToTable("flow_task_instance_node");
            builder.Property(e => e.TaskInstanceId).HasColumnName("task_instance_id").HasColumnType("varchar(50)").IsRequired();
            builder.Property(e => e.NodeId).HasColumnName("node_id").HasColumnType("varchar(50)").IsRequired();
            builder.HasOne(e => e.TaskInstance).WithMany(e => e.TaskInstanceNodes).HasForeignKey(e => e.TaskInstanceId).OnDelete(DeleteBehavior.Cascade);
            // Deleting a node removes these link rows outright. A TaskInstanceProcess that points
            // at the same node only has its NodeId cleared.
            builder.HasOne(e => e.Node).WithMany(e => e.TaskInstanceNodes).HasForeignKey(e => e.NodeId).OnDelete(DeleteBehavior.Cascade);
            builder.HasIndex(e => e.TaskInstanceId);
            builder.HasIndex(e => e.NodeId);
        }
    }
}
