/*
 * Maps car types to data_car_type with a required code and an optional name, both up to 50
 * characters.
 */
using Common.Service.Entities.Types;
using WELBEZO.Data.Entities.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace WELBEZO.Data.Entities.Data.Types;

/// ＜summary＞
/// 设备-车辆类型 实体类型配置
/// ＜/summary＞
public class CarTypeEntityType : AuditEntityType<CarTypeEntity>
{
    /// ＜summary＞
    /// 配置
    /// ＜/summary＞
    public override void Configure(EntityTypeBuilder<CarTypeEntity> builder)
    {
        base.Configure(builder);

        builder.ToTable("data_car_type");

        builder.Property(e => e.Code)
            .HasColumnName("code")
            .HasColumnType("varchar(50)")
            .IsRequired();

        builder.Property(e => e.Name)
            .HasColumnName("name")
            .HasColumnType("varchar(50)");

        // The unique index makes the database reject a second car type whose code is already in
        // use.
        builder.HasIndex(e => e.Code).IsUnique();
    }
}
