/*
 * Maps the link rows between cars and charges to table data_car_charge. Both foreign keys are
 * required varchar(50) columns, each has its own index, and deleting either the car or the charge
 * cascades to these rows.
 */
using Common.Service.Entities.Types;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore;

namespace WELBEZO.Data.Entities.Data.Types
{
    /// <summary>
    /// IEntityTypeConfiguration 车辆充电配置类 / EF configuration of CarChargeEntity
    /// </summary>
    public class CarChargeEntityType : AuditEntityType<CarChargeEntity>
    {
        /// <summary>
        /// 配置表名、列名和关系 / configure table, columns and relations
        /// </summary>
        public override void Configure(EntityTypeBuilder<CarChargeEntity> builder)
        {
            // Runs the inherited audit configuration first; the table name, link columns and
            // relations specific to this entity follow.
            base.Configure(builder);
            builder.ToTable("data_car_charge");
            builder.Property(e => e.CarId).HasColumnName("car_id").HasColumnType("varchar(50)").IsRequired();
            builder.Property(e => e.ChargeId).HasColumnName("charge_id").HasColumnType("varchar(50)").IsRequired();
            // With Cascade, deleting a car deletes its charge links. The next line gives the
            // charge side the same rule.
            builder.HasOne(e => e.Car).WithMany(e => e.CarCharges).HasForeignKey(e => e.CarId).OnDelete(DeleteBehavior.Cascade);
            builder.HasOne(e => e.Charge).WithMany(e => e.CarCharges).HasForeignKey(e => e.ChargeId).OnDelete(DeleteBehavior.Cascade);
            builder.HasIndex(e => e.CarId);
            builder.HasIndex(e => e.ChargeId);
        }
    }
}
