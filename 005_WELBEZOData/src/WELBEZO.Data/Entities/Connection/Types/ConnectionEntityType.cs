/*
 * Maps ConnectionEntity to the connection_connection table: the shared audit mapping runs first,
 * then four required 50-character text columns and a link to the owning car.
 */
using Common.Service.Entities.Types;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace WELBEZO.Data.Entities.Connection.Types;

/// ＜summary＞
/// 连接 实体类型配置
/// ＜/summary＞
public class ConnectionEntityType : AuditEntityType<ConnectionEntity>
{
    /// ＜summary＞
    /// 配置
    /// ＜/summary＞
    public override void Configure(EntityTypeBuilder<ConnectionEntity> builder)
    {
        // Runs the shared audit mapping before the entity-specific settings below.
        base.Configure(builder);

        builder.ToTable("connection_connection");

        builder.Property(e => e.CarId)
            .HasColumnName("car_id")
            .HasColumnType("varchar(50)")
            .IsRequired();

        builder.Property(e => e.Manufacturer)
            .HasColumnName("manufacturer")
            .HasColumnType("varchar(50)")
            .IsRequired();

        builder.Property(e => e.SerialNumber)
            .HasColumnName("serial_number")
            .HasColumnType("varchar(50)")
            .IsRequired();

        builder.Property(e => e.ConnectionState)
            .HasColumnName("connection_state")
            .HasColumnType("varchar(50)")
            .IsRequired();

        // Each car can have many connection rows, and deleting a car deletes its connection rows
        // with it.
        builder.HasOne(e => e.Car)
            .WithMany(e => e.Connections)
            .HasForeignKey(e => e.CarId)
            .OnDelete(DeleteBehavior.Cascade);

        // Indexes car_id so the rows for one car can be found without scanning the table.
        builder.HasIndex(e => e.CarId);
    }
}
