/*
 * Maps traffic records between two cars to data_car_traffic. Each row names a source car and a
 * target car, both in the same car table, so two separate relationships are set up, each with its
 * own navigation collection on the car. A row holds a required count and two required flags, with
 * optional start and end times.
 */
using Common.Service.Entities.Types;
using WELBEZO.Data.Entities.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace WELBEZO.Data.Entities.Data.Types;

/// ＜summary＞
/// 车辆-车辆交通流量 实体类型配置
/// ＜/summary＞
public class CarTrafficType : AuditEntityType<CarTrafficEntity>
{
    /// ＜summary＞
    /// 配置
    /// ＜/summary＞
    public override void Configure(EntityTypeBuilder<CarTrafficEntity> builder)
    {
        base.Configure(builder);

        builder.ToTable("data_car_traffic");

        builder.Property(e => e.FromCarId)
            .HasColumnName("from_car_id")
            .HasColumnType("varchar(50)")
            .IsRequired();

        builder.Property(e => e.ToCarId)
            .HasColumnName("to_car_id")
            .HasColumnType("varchar(50)")
            .IsRequired();

        builder.Property(e => e.Count)
            .HasColumnName("count")
            .HasColumnType("int4")
            .IsRequired();

        builder.Property(e => e.IsMutual)
            .HasColumnName("is_mutual")
            .HasColumnType("bool")
            .IsRequired();

        builder.Property(e => e.IsFinish)
            .HasColumnName("is_finish")
            .HasColumnType("bool")
            .IsRequired();

        // No IsRequired here, so whether the column accepts null follows the property's own type.
        builder.Property(e => e.StartTime)
            .HasColumnName("start_time")
            .HasColumnType("timestamp");

        builder.Property(e => e.EndTime)
            .HasColumnName("end_time")
            .HasColumnType("timestamp");

        // Deleting a car removes every traffic row in which it appears, whether as source or as
        // target.
        builder.HasOne(e => e.FromCar)
            .WithMany(e => e.TrafficFromCars)
            .HasForeignKey(e => e.FromCarId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasOne(e => e.ToCar)
            .WithMany(e => e.TrafficToCars)
            .HasForeignKey(e => e.ToCarId)
            .OnDelete(DeleteBehavior.Cascade);
    }
}
