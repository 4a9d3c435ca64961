/*
 * Maps car extension entries to data_car_extend as key and value pairs attached to a car, where
 * Key is required and Value is unbounded text. Deleting a car also deletes its extension rows
 * through the cascade relationship.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Common.Service.Entities.Types;

namespace WELBEZO.Data.Entities.Data.Types;

/// <summary>
/// 小车扩展表实体类型配置类
/// </summary>
public class CarExtendEntityType : AuditEntityType<CarExtendEntity>
{
    /// <summary>
    /// 配置实体
    /// </summary>
    /// <param name="builder"></param>
    public override void Configure(EntityTypeBuilder<CarExtendEntity> builder)
    {
        base.Configure(builder);

        builder.ToTable("data_car_extend");

        builder.Property(e => e.CarId).HasColumnName("car_id").HasColumnType("varchar(50)");
        builder.Property(e => e.Key).HasColumnName("key").HasColumnType("varchar(50)").IsRequired();
        builder.Property(e => e.Value).HasColumnName("value").HasColumnType("text");

        builder.HasOne(e => e.Car)
               .WithMany(e => e.CarExtends)
               .HasForeignKey(e => e.CarId)
               .OnDelete(DeleteBehavior.Cascade);

        // Indexes car_id so that fetching or cascade-deleting one car's entries does not need to
        // scan the whole table.
        builder.HasIndex(e => e.CarId);
    }
}
