/*
 * Maps BatteryStateEntity onto state_battery_state after the shared audit mapping. Charge and
 * voltage use float8, charging uses bool, and StateId has a unique index.
 */
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace WELBEZO.Data.Entities.State.Types;

/// <summary>
/// 电池状态（state.batteryState）数据库类型配置;
/// </summary>
public class BatteryStateEntityType : AuditEntityType<BatteryStateEntity>
{
    public override void Configure(EntityTypeBuilder<BatteryStateEntity> builder)
    {
        base.Configure(builder);

        builder.ToTable("state_battery_state");

        builder.Property(e => e.StateId).HasColumnName("state_id").HasColumnType("varchar(50)").IsRequired();
        builder.Property(e => e.BatteryCharge).HasColumnName("battery_charge").HasColumnType("float8").IsRequired();
        builder.Property(e => e.BatteryVoltage).HasColumnName("battery_voltage").HasColumnType("float8");
        // BatteryHealth is a short stored as int2, and Reach below is an int stored as int4, so
        // each column matches its C# range.
        builder.Property(e => e.BatteryHealth).HasColumnName("battery_health").HasColumnType("int2");
        builder.Property(e => e.Charging).HasColumnName("charging").HasColumnType("bool").IsRequired();
        builder.Property(e => e.Reach).HasColumnName("reach").HasColumnType("int4");

        // The unique index allows one battery row per state, which matches the single BatteryState
        // navigation on StateEntity.
        builder.HasIndex(e => e.StateId).IsUnique();
    }
}
