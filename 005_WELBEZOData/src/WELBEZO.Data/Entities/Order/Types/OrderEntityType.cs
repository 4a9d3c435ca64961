/*
 * Maps orders to table order_order. Each order belongs to one car and carries a required int4
 * OrderUpdateId and ZoneSetId. Its node and edge collections are linked by an order_id key, and
 * deleting an order deletes them, just as deleting its car deletes the order.
 */
using Common.Service.Entities.Types;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore;

namespace WELBEZO.Data.Entities.Order.Types
{
    /// <summary>
    /// IEntityTypeConfiguration 订单配置类 / EF configuration of OrderEntity
    /// </summary>
    public class OrderEntityType : AuditEntityType<OrderEntity>
    {
        /// <summary>
        /// 配置表名、列名和关系 / configure table, columns and relations
        /// </summary>
        public override void Configure(EntityTypeBuilder<OrderEntity> builder)
        {
            base.Configure(builder);
            builder.ToTable("order_order");
            builder.Property(e => e.CarId).HasColumnName("car_id").HasColumnType("varchar(50)").IsRequired();
            // OrderUpdateId is an int4 number, unlike the varchar(50) columns used for ids.
            builder.Property(e => e.OrderUpdateId).HasColumnName("order_update_id").HasColumnType("int4").IsRequired();
            builder.Property(e => e.ZoneSetId).HasColumnName("zone_set_id").HasColumnType("varchar(50)").IsRequired();
            builder.HasOne(e => e.Car).WithMany(e => e.Orders).HasForeignKey(e => e.CarId).OnDelete(DeleteBehavior.Cascade);
            // The dependents have no navigation back to the order, and the key is named by the
            // string order_id. EF Core uses a property of that name on the node and edge types, or
            // creates a shadow property if there is none.
            builder.HasMany(e => e.Nodes).WithOne().HasForeignKey("order_id").OnDelete(DeleteBehavior.Cascade);
            builder.HasMany(e => e.Edges).WithOne().HasForeignKey("order_id").OnDelete(DeleteBehavior.Cascade);
            builder.HasIndex(e => e.CarId);
        }
    }
}
