/*
 * Maps the template-side actions to table flow_task_template_action. Rows have the same action
 * type, description and blocking type columns as task instance actions, but no state or timing
 * columns. Each row belongs to a TaskTemplateProcess through a required key.
 */
using Common.Service.Entities.Types;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore;
using WELBEZO.Data.Entities.Base;
using WELBEZO.Data.Entities.Data;

namespace WELBEZO.Data.Entities.Flow.Types
{
    /// <summary>
    /// IEntityTypeConfiguration 任务模板-动作配置类 / EF configuration of TaskTemplateActionEntity
    /// </summary>
    public class TaskTemplateActionEntityType : AuditEntityType<TaskTemplateActionEntity>
    {
        /// <summary>
        /// 配置表名、列名和关系 / configure table, columns and relations
        /// </summary>
        public override void Configure(EntityTypeBuilder<TaskTemplateActionEntity> builder)
        {
            base.Configure(builder);
            builder.ToTable("flow_task_template_action");
            builder.Property(e => e.TaskTemplateProcessId).HasColumnName("task_template_process_id").HasColumnType("varchar(50)").IsRequired();
            builder.Property(e => e.ActionType).HasColumnName("action_type").HasColumnType("varchar(50)").IsRequired();
            builder.Property(e => e.ActionDescription).HasColumnName("action_description").HasColumnType("text");
            // BlockingType is required here just as on the instance action, so a template action
            // cannot be saved without it.
            builder.Property(e => e.BlockingType).HasColumnName("blocking_type").HasColumnType("varchar(50)").IsRequired();
            // Deleting a template process removes its template actions. No relation configured
            // here connects them to task instance actions.
            builder.HasOne(e => e.TaskTemplateProcess).WithMany(e => e.TaskTemplateActions).HasForeignKey(e => e.TaskTemplateProcessId).OnDelete(DeleteBehavior.Cascade);
            builder.HasIndex(e => e.TaskTemplateProcessId);
        }
    }
}
