/*
 * Maps the car entity to the data_car table, giving each property a snake_case column and a
 * PostgreSQL column type. It then links each car to one car type and to five node and five edge
 * references, and indexes every foreign key. A car type cannot be deleted while cars still use it.
 * When a referenced node or edge is deleted, the car's link is cleared instead, so the car row
 * outlives the graph elements it points at. Code is the car's unique business key.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Common.Service.Entities.Types;

namespace WELBEZO.Data.Entities.Data.Types;

/// <summary>
/// 小车实体类型配置类
/// </summary>
public class CarEntityType : AuditEntityType<CarEntity>
{
    /// <summary>
    /// 配置实体
    /// </summary>
    /// <param name="builder"></param>
    public override void Configure(EntityTypeBuilder<CarEntity> builder)
    {
        // Runs the shared audit configuration before the table-specific mapping below, so the
        // lines that follow add to or override what the base sets up.
        base.Configure(builder);

        builder.ToTable("data_car");

        // Required, which fits the Restrict relationship below, since a null-setting delete could
        // not clear a column that must hold a value.
        builder.Property(e => e.CarTypeId).HasColumnName("car_type_id").HasColumnType("varchar(50)").IsRequired();
        builder.Property(e => e.PrevNodeId).HasColumnName("prev_node_id").HasColumnType("varchar(50)");
        builder.Property(e => e.CurrNodeId).HasColumnName("curr_node_id").HasColumnType("varchar(50)");
        builder.Property(e => e.NextNodeId).HasColumnName("next_node_id").HasColumnType("varchar(50)");
        builder.Property(e => e.StartNodeId).HasColumnName("start_node_id").HasColumnType("varchar(50)");
        builder.Property(e => e.EndNodeId).HasColumnName("end_node_id").HasColumnType("varchar(50)");
        builder.Property(e => e.PrevEdgeId).HasColumnName("prev_edge_id").HasColumnType("varchar(50)");
        builder.Property(e => e.CurrEdgeId).HasColumnName("curr_edge_id").HasColumnType("varchar(50)");
        builder.Property(e => e.NextEdgeId).HasColumnName("next_edge_id").HasColumnType("varchar(50)");
        builder.Property(e => e.StartEdgeId).HasColumnName("start_edge_id").HasColumnType("varchar(50)");
        builder.Property(e => e.EndEdgeId).HasColumnName("end_edge_id").HasColumnType("varchar(50)");
        // Code, IP address and port are the required identifying and connection fields, and Code
        // is also made unique at the end of this method.
        builder.Property(e => e.Code).HasColumnName("code").HasColumnType("varchar(50)").IsRequired();
        builder.Property(e => e.Name).HasColumnName("name").HasColumnType("varchar(50)");
        builder.Property(e => e.IpAddress).HasColumnName("ip_address").HasColumnType("varchar(50)").IsRequired();
        builder.Property(e => e.Port).HasColumnName("port").HasColumnType("int4").IsRequired();
        builder.Property(e => e.Type).HasColumnName("type").HasColumnType("varchar(50)");
        builder.Property(e => e.Manufacturer).HasColumnName("manufacturer").HasColumnType("varchar(50)");
        builder.Property(e => e.SerialNumber).HasColumnName("serial_number").HasColumnType("varchar(50)");
        // Sizes, battery levels, pose and speed are stored as float8 (double precision), and no
        // range constraint on them is set at the database level.
        builder.Property(e => e.Length).HasColumnName("length").HasColumnType("float8");
        builder.Property(e => e.Width).HasColumnName("width").HasColumnType("float8");
        builder.Property(e => e.Height).HasColumnName("height").HasColumnType("float8");
        builder.Property(e => e.ControlType).HasColumnName("control_type").HasColumnType("varchar(50)");
        builder.Property(e => e.AvoidType).HasColumnName("avoid_type").HasColumnType("varchar(50)");
        builder.Property(e => e.PrevState).HasColumnName("prev_state").HasColumnType("varchar(50)");
        builder.Property(e => e.CurrState).HasColumnName("curr_state").HasColumnType("varchar(50)");
        builder.Property(e => e.NextState).HasColumnName("next_state").HasColumnType("varchar(50)");
        builder.Property(e => e.Battery).HasColumnName("battery").HasColumnType("float8");
        builder.Property(e => e.MinBattery).HasColumnName("min_battery").HasColumnType("float8");
        builder.Property(e => e.MaxBattery).HasColumnName("max_battery").HasColumnType("float8");
        builder.Property(e => e.X).HasColumnName("x").HasColumnType("float8");
        builder.Property(e => e.Y).HasColumnName("y").HasColumnType("float8");
        builder.Property(e => e.Theta).HasColumnName("theta").HasColumnType("float8");
        builder.Property(e => e.Speed).HasColumnName("speed").HasColumnType("float8");
        builder.Property(e => e.IsLock).HasColumnName("is_lock").HasColumnType("bool");
        builder.Property(e => e.IsOnline).HasColumnName("is_online").HasColumnType("bool");
        builder.Property(e => e.IsNormal).HasColumnName("is_normal").HasColumnType("bool");
        // Order, state and rule go to unbounded text columns rather than varchar(50), so they can
        // hold values longer than 50 characters.
        builder.Property(e => e.CarOrder).HasColumnName("car_order").HasColumnType("text");
        builder.Property(e => e.CarState).HasColumnName("car_state").HasColumnType("text");
        builder.Property(e => e.Rule).HasColumnName("rule").HasColumnType("text");

        // With Restrict, the database refuses to delete a car type that still has cars, so those
        // cars must be reassigned or removed first.
        builder.HasOne(e => e.CarType)
               .WithMany(e => e.Cars)
               .HasForeignKey(e => e.CarTypeId)
               .OnDelete(DeleteBehavior.Restrict);
        // Each SetNull link acts per column. For example, deleting node N clears prev_node_id on
        // every car whose previous node was N, and it clears curr_node_id, next_node_id and the
        // others only where they also held N.
        builder.HasOne(e => e.PrevNode)
               .WithMany(e => e.CarPrevNodes)
               .HasForeignKey(e => e.PrevNodeId)
               .OnDelete(DeleteBehavior.SetNull);
        builder.HasOne(e => e.CurrNode)
               .WithMany(e => e.CarCurrNodes)
               .HasForeignKey(e => e.CurrNodeId)
               .OnDelete(DeleteBehavior.SetNull);
        builder.HasOne(e => e.NextNode)
               .WithMany(e => e.CarNextNodes)
               .HasForeignKey(e => e.NextNodeId)
               .OnDelete(DeleteBehavior.SetNull);
        builder.HasOne(e => e.StartNode)
               .WithMany(e => e.CarStartNodes)
               .HasForeignKey(e => e.StartNodeId)
               .OnDelete(DeleteBehavior.SetNull);
        builder.HasOne(e => e.EndNode)
               .WithMany(e => e.CarEndNodes)
               .HasForeignKey(e => e.EndNodeId)
               .OnDelete(DeleteBehavior.SetNull);
        // The edge links follow the same SetNull pattern as the node links, each mapped against
        // its own inverse collection on the edge entity.
        builder.HasOne(e => e.PrevEdge)
               .WithMany(e => e.CarPrevEdges)
               .HasForeignKey(e => e.PrevEdgeId)
               .OnDelete(DeleteBehavior.SetNull);
        builder.HasOne(e => e.CurrEdge)
               .WithMany(e => e.CarCurrEdges)
               .HasForeignKey(e => e.CurrEdgeId)
               .OnDelete(DeleteBehavior.SetNull);
        builder.HasOne(e => e.NextEdge)
               .WithMany(e => e.CarNextEdges)
               .HasForeignKey(e => e.NextEdgeId)
               .OnDelete(DeleteBehavior.SetNull);
        builder.HasOne(e => e.StartEdge)
               .WithMany(e => e.CarStartEdges)
               .HasForeignKey(e => e.StartEdgeId)
               .OnDelete(DeleteBehavior.SetNull);
        builder.HasOne(e => e.EndEdge)
               .WithMany(e => e.CarEndEdges)
               .HasForeignKey(e => e.EndEdgeId)
               .OnDelete(DeleteBehavior.SetNull);

        // One index per foreign key column supports lookups by type, node or edge, and supports
        // the database checks that run when a referenced row is deleted.
        builder.HasIndex(e => e.CarTypeId);
        builder.HasIndex(e => e.PrevNodeId);
        builder.HasIndex(e => e.CurrNodeId);
        builder.HasIndex(e => e.NextNodeId);
        builder.HasIndex(e => e.StartNodeId);
        builder.HasIndex(e => e.EndNodeId);
        builder.HasIndex(e => e.PrevEdgeId);
        builder.HasIndex(e => e.CurrEdgeId);
        builder.HasIndex(e => e.NextEdgeId);
        builder.HasIndex(e => e.StartEdgeId);
        builder.HasIndex(e => e.EndEdgeId);
        // Because this index is unique, inserting or updating a second car with an existing code
        // fails at SaveChanges with an update exception.
        builder.HasIndex(e => e.Code).IsUnique();
    }
}
