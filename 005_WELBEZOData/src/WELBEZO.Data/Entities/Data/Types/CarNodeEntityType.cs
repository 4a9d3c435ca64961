/*
 * Maps the car-node cache table data_car_node, where each row ties one car to one node and stores
 * both codes next to their ids, plus a type and a float8 progress value. Each row depends on both
 * sides, so deleting either the car or the node deletes the row through cascade.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Common.Service.Entities.Types;

namespace WELBEZO.Data.Entities.Data.Types;

/// <summary>
/// 小车节点缓存表实体类型配置类
/// </summary>
public class CarNodeEntityType : AuditEntityType<CarNodeEntity>
{
    /// <summary>
    /// 配置实体
    /// </summary>
    /// <param name="builder"></param>
    public override void Configure(EntityTypeBuilder<CarNodeEntity> builder)
    {
        base.Configure(builder);

        builder.ToTable("data_car_node");

        // All four identifying columns are required, so a row cannot be saved without both ids and
        // both codes.
        builder.Property(e => e.CarId).HasColumnName("car_id").HasColumnType("varchar(50)").IsRequired();
        builder.Property(e => e.NodeId).HasColumnName("node_id").HasColumnType("varchar(50)").IsRequired();
        builder.Property(e => e.CarCode).HasColumnName("car_code").HasColumnType("varchar(50)").IsRequired();
        builder.Property(e => e.NodeCode).HasColumnName("node_code").HasColumnType("varchar(50)").IsRequired();
        builder.Property(e => e.Type).HasColumnName("type").HasColumnType("varchar(50)");
        builder.Property(e => e.Process).HasColumnName("process").HasColumnType("float8");

        builder.HasOne(e => e.Car)
               .WithMany(e => e.CarNodes)
               .HasForeignKey(e => e.CarId)
               .OnDelete(DeleteBehavior.Cascade);
        builder.HasOne(e => e.Node)
               .WithMany(e => e.CarNodes)
               .HasForeignKey(e => e.NodeId)
               .OnDelete(DeleteBehavior.Cascade);

        // Separate indexes on car_id and node_id serve lookups and cascade deletes coming from
        // either side.
        builder.HasIndex(e => e.CarId);
        builder.HasIndex(e => e.NodeId);
    }
}
