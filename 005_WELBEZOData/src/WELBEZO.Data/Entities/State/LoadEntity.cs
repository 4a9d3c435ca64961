namespace WELBEZO.Data.Entities.State;

/// <summary>
/// 载荷信息（state.loads）
/// </summary>
public class LoadEntity : AuditEntity
{
    /// <summary>
    /// 状态ID（外键 StateEntity）
    /// </summary>
    public required string StateId { get; set; }

    /// <summary>载荷唯一 ID</summary>
    public required string LoadId { get; set; }

    /// <summary>载荷类型</summary>
    public string? LoadType { get; set; }

    /// <summary>
    /// 载荷位置：AGV 可能没有某些 lift；空字符串表明此载荷不在机器人上，而是固定在站点上；
    /// LoadPosition ∈ {"front"|"rear"|"left"|"right"}；
    /// 空值表示载荷未被装载
    /// </summary>
    public string? LoadPosition { get; set; }

    /// <summary>载荷重量 / kg（派生：1000 kg）</summary>
    public double Weight { get; set; }

    #region 导航属性

    /// <summary>底盘状态（父状态）</summary>
    public virtual StateEntity State { get; set; } = null!;

    /// <summary>载荷参考点坐标（载荷包围盒参考点，order.boundingBoxReference）</summary>
    public virtual BoundingBoxReferenceEntity? BoundingBoxReference { get; set; }

    /// <summary>载荷尺寸（载荷包围盒尺寸，order.loadDimensions）</summary>
    public virtual LoadDimensionsEntity? LoadDimensions { get; set; }

    #endregion
}
