/*
 * Maps the key/value parameters of task instance actions to table flow_task_instance_parameter.
 * ActionId and Key are required, Value is optional text, and the rows are deleted together with
 * their action.
 */
using Common.Service.Entities.Types;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore;
using WELBEZO.Data.Entities.Base;
using WELBEZO.Data.Entities.Data;

namespace WELBEZO.Data.Entities.Flow.Types
{
    /// <summary>
    /// IEntityTypeConfiguration 任务即时-参数配置类 / EF configuration of TaskInstanceParameterEntity
    /// </summary>
    public class TaskInstanceParameterEntityType : AuditEntityType<TaskInstanceParameterEntity>
    {
        /// <summary>
        /// 配置表名、列名和关系 / configure table, columns and relations
        /// </summary>
        public override void Configure(EntityTypeBuilder<TaskInstanceParameterEntity> builder)
        {
            base.Configure(builder);
            builder.ToTable("flow_task_instance_parameter");
            builder.Property(e => e.ActionId).HasColumnName("action_id").HasColumnType("varchar(50)").IsRequired();
            // There is no unique index on ActionId and Key together, so one action may hold the
            // same key more than once.
            builder.Property(e => e.Key).HasColumnName("key").HasColumnType("varchar(50)").IsRequired();
            builder.Property(e => e.Value).HasColumnName("value").HasColumnType("text");
            // The foreign key property is ActionId rather than TaskInstanceActionId, so it is
            // named explicitly instead of being found by convention.
            builder.HasOne(e => e.TaskInstanceAction).WithMany(e => e.TaskInstanceParameters).HasForeignKey(e => e.ActionId).OnDelete(DeleteBehavior.Cascade);
            builder.HasIndex(e => e.ActionId);
        }
    }
}
