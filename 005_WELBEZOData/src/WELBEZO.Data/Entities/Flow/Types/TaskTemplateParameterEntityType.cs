/*
 * Maps TaskTemplateParameterEntity to flow_task_template_parameter, where each row is one
 * key/value pair attached to a task template action. ActionId is the required foreign key, and
 * deleting the action cascades to its parameters. ActionId is indexed so that all parameters of
 * one action can be fetched quickly.
 */
using Common.Service.Entities.Types;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace WELBEZO.Data.Entities.Flow.Types
{
    /// <summary>
    /// IEntityTypeConfiguration 任务模板动作参数配置类
    /// </summary>
    public class TaskTemplateParameterEntityType : AuditEntityType<TaskTemplateParameterEntity>
    {
        public override void Configure(EntityTypeBuilder<TaskTemplateParameterEntity> builder)
        {
            base.Configure(builder);

            // 配置表名、属性类型和长度和列名
            builder.ToTable("flow_task_template_parameter");

            // ActionId is the foreign key used in HasForeignKey below, and its column is named
            // "action_id" explicitly.
            builder.Property(e => e.ActionId)
                .HasColumnName("action_id")
                .HasColumnType("varchar(50)")
                .IsRequired();

            builder.Property(e => e.Key)
                .HasColumnName(nameof(TaskTemplateParameterEntity.Key).ToLower())
                .HasColumnType("varchar(50)")
                .IsRequired();

            // Value maps to an unbounded text column, unlike Key, which is limited to varchar(50).
            builder.Property(e => e.Value)
                .HasColumnName(nameof(TaskTemplateParameterEntity.Value).ToLower())
                .HasColumnType("text");

            // 一对 多  任务动作-任务模板动作参数
            builder.HasOne(e => e.TaskTemplateAction)
                .WithMany(c => c.TaskTemplateParameters)
                .HasForeignKey(e => e.ActionId)
                .OnDelete(DeleteBehavior.Cascade);

            // 索引
            builder.HasIndex(e => e.ActionId);
        }
    }
}
