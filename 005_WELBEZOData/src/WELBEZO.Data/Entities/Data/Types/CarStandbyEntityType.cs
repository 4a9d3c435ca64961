/*
 * Maps the car-to-standby link rows to data_car_standby, where each row joins one car to one
 * standby entity through two required 50-character keys.
 */
using Common.Service.Entities.Types;
using WELBEZO.Data.Entities.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace WELBEZO.Data.Entities.Data.Types;

/// ＜summary＞
/// 车辆-待命点 实体类型配置
/// ＜/summary＞
public class CarStandbyEntityType : AuditEntityType<CarStandbyEntity>
{
    /// ＜summary＞
    /// 配置
    /// ＜/summary＞
    public override void Configure(EntityTypeBuilder<CarStandbyEntity> builder)
    {
        base.Configure(builder);

        builder.ToTable("data_car_standby");

        builder.Property(e => e.CarId)
            .HasColumnName("car_id")
            .HasColumnType("varchar(50)")
            .IsRequired();

        builder.Property(e => e.StandbyId)
            .HasColumnName("standby_id")
            .HasColumnType("varchar(50)")
            .IsRequired();

        // Deleting either the car or the standby removes the link rows that point to it, so no row
        // is left referring to a missing end.
        builder.HasOne(e => e.Car)
            .WithMany(e => e.CarStandbys)
            .HasForeignKey(e => e.CarId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasOne(e => e.Standby)
            .WithMany(e => e.CarStandbys)
            .HasForeignKey(e => e.StandbyId)
            .OnDelete(DeleteBehavior.Cascade);

        // One index per key lets links be looked up from the car side or from the standby side.
        builder.HasIndex(e => e.CarId);
        builder.HasIndex(e => e.StandbyId);
    }
}
