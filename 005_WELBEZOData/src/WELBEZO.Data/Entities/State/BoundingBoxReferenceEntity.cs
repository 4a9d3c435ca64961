namespace WELBEZO.Data.Entities.State;

/// <summary>
/// 包围盒参考点坐标（state.boundingBoxReference）—— 参考坐标系：机器人坐标系，单位 m/rad
/// </summary>
public class BoundingBoxReferenceEntity : AuditEntity
{
    /// <summary>
    /// 载荷ID（外键 LoadEntity）
    /// </summary>
    public required string LoadId { get; set; }

    /// <summary>包围盒参考点 X = 0（派生）</summary>
    public double X { get; set; }

    /// <summary>包围盒参考点 Y = 0（派生）</summary>
    public double Y { get; set; }

    /// <summary>包围盒底面高度 Z = 高度/2（派生）</summary>
    public double Z { get; set; }

    /// <summary>包围盒参考点朝向角 / rad</summary>
    public double Theta { get; set; }

    #region 导航属性

    /// <summary>所属载荷（父载荷）</summary>
    public virtual LoadEntity Load { get; set; } = null!;

    #endregion
}
