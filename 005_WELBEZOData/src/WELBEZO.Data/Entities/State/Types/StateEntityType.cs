/*
 * Maps vehicle states to state_state and makes each state the centre of a cascade tree. A state
 * belongs to one car and optionally to one order, and it owns at most one position, velocity,
 * battery and safety row. Deleting a car or an order therefore removes its states. Each removed
 * state takes its four one-to-one rows with it, plus the node states configured elsewhere in this
 * document and their node positions.
 */
using WELBEZO.Data.Entities.Data;
using WELBEZO.Data.Entities.Order;
using Common.Service.Entities.Types;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace WELBEZO.Data.Entities.State.Types;

// Entity Framework 实体配置类

public class StateEntityType : AuditEntityType<StateEntity>
{
    public override void Configure(EntityTypeBuilder<StateEntity> builder)
    {
        base.Configure(builder);
        builder.ToTable("state_state");
        builder.Property(e => e.CarId).HasColumnName("car_id").HasColumnType("varchar(50)").IsRequired();
        builder.Property(e => e.Manufacturer).HasColumnName("manufacturer").HasColumnType("varchar(50)").IsRequired();
        builder.Property(e => e.SerialNumber).HasColumnName("serial_number").HasColumnType("varchar(50)").IsRequired();
        // OrderId has no IsRequired call, so a state can exist with no order. The order cascade
        // then only removes states whose OrderId matches the deleted order.
        builder.Property(e => e.OrderId).HasColumnName("order_id").HasColumnType("varchar(50)");
        builder.Property(e => e.OrderUpdateId).HasColumnName("order_update_id").HasColumnType("int4");
        builder.Property(e => e.ZoneSetId).HasColumnName("zone_set_id").HasColumnType("varchar(50)");
        builder.Property(e => e.LastNodeId).HasColumnName("last_node_id").HasColumnType("varchar(50)");
        builder.Property(e => e.LastNodeSequenceId).HasColumnName("last_node_sequence_id").HasColumnType("int4");
        builder.Property(e => e.Driving).HasColumnName("driving").HasColumnType("bool");
        builder.Property(e => e.Paused).HasColumnName("paused").HasColumnType("bool");
        builder.Property(e => e.NewBaseRequest).HasColumnName("new_base_request").HasColumnType("bool");
        // float8 keeps double precision for the distance. It is written to its own column rather
        // than derived from the position rows.
        builder.Property(e => e.DistanceSinceLastNode).HasColumnName("distance_since_last_node").HasColumnType("float8");
        builder.Property(e => e.OperatingMode).HasColumnName("operating_mode").HasColumnType("varchar(50)");
        // 一对多 关系绑定，删除车辆时级联删除相关状态信息
        builder.HasOne(e => e.Car).WithMany(e => e.States).HasForeignKey(e => e.CarId).OnDelete(DeleteBehavior.Cascade);
        // 一对多 关系绑定，删除订单时级联删除相关状态信息
        builder.HasOne(e => e.Order).WithMany(e => e.States).HasForeignKey(e => e.OrderId).OnDelete(DeleteBehavior.Cascade);
        // 一对一 关系绑定，删除状态时级联删除相关位置信息
        builder.HasOne(e => e.AgvPosition).WithOne(e => e.State).HasForeignKey<AgvPositionEntity>(e => e.StateId).OnDelete(DeleteBehavior.Cascade);
        // 一对一 关系绑定，删除状态时级联删除相关速度信息
        builder.HasOne(e => e.Velocity).WithOne(e => e.State).HasForeignKey<VelocityEntity>(e => e.StateId).OnDelete(DeleteBehavior.Cascade);
        // 一对一 关系绑定，删除状态时级联删除相关电量信息
        builder.HasOne(e => e.BatteryState).WithOne(e => e.State).HasForeignKey<BatteryStateEntity>(e => e.StateId).OnDelete(DeleteBehavior.Cascade);
        // 一对一 关系绑定，删除状态时级联删除相关安全状态
        builder.HasOne(e => e.SafetyState).WithOne(e => e.State).HasForeignKey<SafetyStateEntity>(e => e.StateId).OnDelete(DeleteBehavior.Cascade);
        
        // Both CarId and OrderId are indexed, so the cascades from car and order deletion do not
        // scan the whole table.
        builder.HasIndex(e => e.CarId);
        builder.HasIndex(e => e.OrderId);
        builder.HasIndex(e => e.OrderUpdateId);
        builder.HasIndex(e => e.ZoneSetId);
        builder.HasIndex(e => e.LastNodeId);
        builder.HasIndex(e => e.LastNodeSequenceId);
    }
}
