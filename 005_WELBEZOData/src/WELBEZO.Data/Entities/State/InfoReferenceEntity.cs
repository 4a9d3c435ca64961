namespace WELBEZO.Data.Entities.State;

/// <summary>
/// Info 参考对象（infoReference）—— Info 的详细参考
/// </summary>
public class InfoReferenceEntity : AuditEntity
{
    /// <summary>
    /// 信息ID（外键 InfoEntity）
    /// </summary>
    public required string InfoId { get; set; }

    /// <summary>引用类型键（当知道是哪个物体触发了该 info 时使用）</summary>
    public required string ReferenceKey { get; set; }

    /// <summary>对应参考对象的值</summary>
    public string? ReferenceValue { get; set; }

    #region 导航属性

    /// <summary>所属 Info（父信息）</summary>
    public virtual InfoEntity Info { get; set; } = null!;

    #endregion
}
