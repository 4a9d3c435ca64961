/*
 * Maps the join rows between task instances and edges to table flow_task_instance_edge. Both keys
 * are required and indexed, and deleting either the task instance or the edge removes the join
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
    /// IEntityTypeConfiguration 任务即时-边配置类 / EF configuration of TaskInstanceEdgeEntity
    /// </summary>
    public class TaskInstanceEdgeEntityType : AuditEntityType<TaskInstanceEdgeEntity>
    {
        /// <summary>
        /// 配置表名、列名和关系 / configure table, columns and relations
        /// </summary>
        public override void Configure(EntityTypeBuilder<TaskInstanceEdgeEntity> builder)
        {
            base.Configure(builder);
            builder.ToTable("flow_task_instance_edge");
            builder.Property(e => e.TaskInstanceId).HasColumnName("task_instance_id").HasColumnType("varchar(50)").IsRequired();
            builder.Property(e => e.EdgeId).HasColumnName("edge_id").HasColumnType("varchar(50)").IsRequired();
            builder.HasOne(e => e.TaskInstance).WithMany(e => e.TaskInstanceEdges).HasForeignKey(e => e.TaskInstanceId).OnDelete(DeleteBehavior.Cascade);
            // The edge side cascades as well, so deleting an edge drops it from every task
            // instance that listed it. By contrast, TaskInstanceProcess rows that point at that
            // edge only have EdgeId set to null.
            builder.HasOne(e => e.Edge).WithMany(e => e.TaskInstanceEdges).HasForeignKey(e => e.EdgeId).OnDelete(DeleteBehavior.Cascade);
            builder.HasIndex(e => e.TaskInstanceId);
            builder.HasIndex(e => e.EdgeId);
        }
    }
}
