namespace WELBEZO.Data.Entities.State;

/// <summary>
/// AGV 位置信息（state.agvPosition）—— 底盘当前地图位姿
/// </summary>
public class AgvPositionEntity : AuditEntity
{
    /// <summary>
    /// 状态ID（外键 StateEntity）
    /// </summary>
    public required string StateId { get; set; }

    /// <summary>该位置推导是否成功，表明位置是否可信</summary>
    public bool PositionInitialized { get; set; }

    /// <summary>位置匹配度评估值</summary>
    public double LocalizationScore { get; set; }

    /// <summary>位置置信度评估值</summary>
    public double DeviationRange { get; set; }

    /// <summary>位置的地图坐标系里的 x 坐标</summary>
    public double X { get; set; }

    /// <summary>位置的地图坐标系里的 y 坐标</summary>
    public double Y { get; set; }

    /// <summary>车辆朝向角（弧度）</summary>
    public double Theta { get; set; }

    /// <summary>所在地图 ID</summary>
    public required string MapId { get; set; }

    /// <summary>地图描述</summary>
    public string? MapDescription { get; set; }

    #region 导航属性

    /// <summary>底盘状态（父状态）</summary>
    public virtual StateEntity State { get; set; } = null!;

    #endregion
}
