namespace WELBEZO.Data.Entities.State;

/// <summary>
/// 载荷尺寸（order.loadDimensions）—— 载荷包围盒尺寸，单位 m，派生：1.2 / 0.5 / 0.4
/// </summary>
public class LoadDimensionsEntity : AuditEntity
{
    /// <summary>
    /// 载荷ID（外键 LoadEntity）
    /// </summary>
    public required string LoadId { get; set; }

    /// <summary>包围盒长 / m（派生：1.2）</summary>
    public double Length { get; set; }

    /// <summary>包围盒宽 / m（派生：0.5）</summary>
    public double Width { get; set; }

    /// <summary>包围盒高 / m（派生：0.4）</summary>
    public double Height { get; set; }

    #region 导航属性

    /// <summary>所属载荷（父载荷）</summary>
    public virtual LoadEntity Load { get; set; } = null!;

    #endregion
}
