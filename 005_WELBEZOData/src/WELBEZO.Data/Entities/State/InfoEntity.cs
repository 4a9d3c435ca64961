namespace WELBEZO.Data.Entities.State;

/// <summary>
/// Info 级别的事件信息（info）
/// </summary>
public class InfoEntity : AuditEntity
{
    /// <summary>
    /// 状态ID（外键 StateEntity）
    /// </summary>
    public required string StateId { get; set; }

    /// <summary>信息类型</summary>
    public required string InfoType { get; set; }

    /// <summary>信息描述</summary>
    public string? InfoDescription { get; set; }

    /// <summary>信息级别</summary>
    public required string InfoLevel { get; set; }

    #region 导航属性

    /// <summary>底盘状态（父状态）</summary>
    public virtual StateEntity State { get; set; } = null!;

    /// <summary>信息参考列表</summary>
    public virtual ICollection<InfoReferenceEntity> InfoReferences { get; set; }
        = new List<InfoReferenceEntity>();

    #endregion
}
