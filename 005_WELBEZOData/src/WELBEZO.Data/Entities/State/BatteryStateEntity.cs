namespace WELBEZO.Data.Entities.State;

/// <summary>
/// 电池状态（state.batteryState）—— AGV 电池详细状态
/// </summary>
public class BatteryStateEntity : AuditEntity
{
    /// <summary>
    /// 状态ID（外键 StateEntity）
    /// </summary>
    public required string StateId { get; set; }

    /// <summary>电量 / %</summary>
    public double BatteryCharge { get; set; }

    /// <summary>电压 / V</summary>
    public double BatteryVoltage { get; set; }

    /// <summary>电池健康度 / %</summary>
    public short BatteryHealth { get; set; }

    /// <summary>车辆是否正在充电</summary>
    public bool Charging { get; set; }

    /// <summary>根据当前能耗评估的续航距离 / m</summary>
    public int Reach { get; set; }

    #region 导航属性

    /// <summary>底盘状态（父状态）</summary>
    public virtual StateEntity State { get; set; } = null!;

    #endregion
}
