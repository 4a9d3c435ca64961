/*
 * Maps CarAvoidEntity to data_car_avoid, where each row pairs a car (car_id) with an avoid entry
 * (avoid_id). Both columns are required and indexed, and deleting either side removes the row.
 */
using Common.Service.Entities.Types;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore;

namespace WELBEZO.Data.Entities.Data.Types
{
    /// <summary>
    /// IEntityTypeConfiguration 车辆避让配置类 / EF configuration of CarAvoidEntity
    /// </summary>
    public class CarAvoidEntityType : AuditEntityType<CarAvoidEntity>
    {
        /// <summary>
        /// 配置表名、列名和关系 / configure table, columns and relations
        /// </summary>
        public override void Configure(EntityTypeBuilder<CarAvoidEntity> builder)
        {
            base.Configure(builder);
            builder.ToTable("data_car_avoid");
            builder.Property(e => e.CarId).HasColumnName("car_id").HasColumnType("varchar(50)").IsRequired();
            builder.Property(e => e.AvoidId).HasColumnName("avoid_id").HasColumnType("varchar(50)").IsRequired();
            // The Car navigation pairs with the car's CarAvoids collection, and deleting the car
            // deletes its rows.
            builder.HasOne(e => e.Car).WithMany(e => e.CarAvoids).HasForeignKey(e => e.CarId).OnDelete(DeleteBehavior.Cascade);
            // The Avoid navigation's principal also exposes a CarAvoids collection. Deleting the
            // avoid entry deletes the rows that reference it.
            builder.HasOne(e => e.Avoid).WithMany(e => e.CarAvoids).HasForeignKey(e => e.AvoidId).OnDelete(DeleteBehavior.Cascade);
            builder.HasIndex(e => e.CarId);
            builder.HasIndex(e => e.AvoidId);
        }
    }
}
