/*
 * Maps actions attached directly to a car, not to a task process, to table
 * instant_car_instant_action. The columns mirror a task instance action: required type, blocking
 * type and state, optional description and start and end times. Rows are deleted with their car,
 * and CarId and State are indexed.
 */
using Common.Service.Entities.Types;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore;
using WELBEZO.Data.Entities.Base;
using WELBEZO.Data.Entities.Data;

namespace WELBEZO.Data.Entities.Instant.Types
{
    /// <summary>
    /// IEntityTypeConfiguration 车辆即时-动作配置类 / EF configuration of CarInstantActionEntity
    /// </summary>
    public class CarInstantActionEntityType : AuditEntityType<CarInstantActionEntity>
    {
        /// <summary>
        /// 配置表名、列名和关系 / configure table, columns and relations
        /// </summary>
        public override void Configure(EntityTypeBuilder<CarInstantActionEntity> builder)
        {
            base.Configure(builder);
            builder.ToTable("instant_car_instant_action");
            builder.Property(e => e.CarId).HasColumnName("car_id").HasColumnType("varchar(50)").IsRequired();
            builder.Property(e => e.ActionType).HasColumnName("action_type").HasColumnType("varchar(50)").IsRequired();
            builder.Property(e => e.ActionDescription).HasColumnName("action_description").HasColumnType("text");
            builder.Property(e => e.BlockingType).HasColumnName("blocking_type").HasColumnType("varchar(50)").IsRequired();
            builder.Property(e => e.State).HasColumnName("state").HasColumnType("varchar(50)").IsRequired();
            builder.Property(e => e.StartTime).HasColumnName("start_time").HasColumnType("timestamp");
            builder.Property(e => e.EndTime).HasColumnName("end_time").HasColumnType("timestamp");
            // Cascade means deleting a car removes every instant action recorded for it.
            builder.HasOne(e => e.Car).WithMany(e => e.CarInstantActions).HasForeignKey(e => e.CarId).OnDelete(DeleteBehavior.Cascade);
            builder.HasIndex(e => e.CarId);
            // The State index serves queries that filter instant actions by state, the same
            // pattern used on flow_task_instance.
            builder.HasIndex(e => e.State);
        }
    }
}
