/*
 * Maps TaskTemplateProcessEntity to flow_task_template_process, where each row is one execution
 * step of a task template. Each step must belong to a template, and deleting the template cascades
 * to its steps. A step may also point to a map node and a map edge; deleting either of those sets
 * NodeId or EdgeId to null and keeps the step. Each of the three foreign keys has its own index.
 */
using Common.Service.Entities.Types;
using WELBEZO.Data.Entities.Base;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace WELBEZO.Data.Entities.Flow.Types
{
    /// <summary>
    /// IEntityTypeConfiguration 调度任务模板执行过程配置类
    /// </summary>
    public class TaskTemplateProcessEntityType : AuditEntityType<TaskTemplateProcessEntity>
    {
        public override void Configure(EntityTypeBuilder<TaskTemplateProcessEntity> builder)
        {
            base.Configure(builder);

            // 配置表名、属性类型和长度和列名
            builder.ToTable("flow_task_template_process");

            // TaskTemplateId is the only required link, and its cascade relationship means
            // removing a template removes every process step that refers to it.
            builder.Property(e => e.TaskTemplateId)
                .HasColumnName("task_template_id")
                .HasColumnType("varchar(50)")
                .IsRequired();

            // NodeId and EdgeId are not marked required, which lets the SetNull delete behaviour
            // clear them when the referenced node or edge is deleted.
            builder.Property(e => e.NodeId)
                .HasColumnName("node_id")
                .HasColumnType("varchar(50)");

            builder.Property(e => e.EdgeId)
                .HasColumnName("edge_id")
                .HasColumnType("varchar(50)");

            // Code is required here but has no unique index, unlike the Code column of
            // flow_task_template.
            builder.Property(e => e.Code)
                .HasColumnName(nameof(TaskTemplateProcessEntity.Code).ToLower())
                .HasColumnType("varchar(50)")
                .IsRequired();

            builder.Property(e => e.Name)
                .HasColumnName(nameof(TaskTemplateProcessEntity.Name).ToLower())
                .HasColumnType("varchar(50)");

            builder.Property(e => e.Type)
                .HasColumnName(nameof(TaskTemplateProcessEntity.Type).ToLower())
                .HasColumnType("varchar(50)");


            // 一对 多  任务模板-调度任务模板执行过程
            builder.HasOne(e => e.TaskTemplate)
                .WithMany(c => c.TaskTemplateProcesses)
                .HasForeignKey(e => e.TaskTemplateId)
                .OnDelete(DeleteBehavior.Cascade);


            // 一对 多  地图节点-调度任务模板执行过程
            builder.HasOne(e => e.Node)
                .WithMany(c => c.TaskTemplateProcesses)
                .HasForeignKey(e => e.NodeId)
                .OnDelete(DeleteBehavior.SetNull);

            // 一对 多  地图边-调度任务模板执行过程
            builder.HasOne(e => e.Edge)
                .WithMany(c => c.TaskTemplateProcesses)
                .HasForeignKey(e => e.EdgeId)
                .OnDelete(DeleteBehavior.SetNull);


            // 索引
            builder.HasIndex(e => e.TaskTemplateId);
            // The node and edge indexes help find the steps that use a given node or edge, for
            // example when deleting one triggers SetNull on its steps.
            builder.HasIndex(e => e.NodeId);
            builder.HasIndex(e => e.EdgeId);
        }
    }

}
