namespace WELBEZO.Data.Entities.State;

/// <summary>
/// 错误状态信息（errorState）—— 机器人可能存在的错误列表
/// </summary>
public class ErrorEntity : AuditEntity
{
    /// <summary>
    /// 状态ID（外键 StateEntity）
    /// </summary>
    public required string StateId { get; set; }

    /// <summary>错误类型</summary>
    public required string ErrorType { get; set; }

    /// <summary>错误描述</summary>
    public string? ErrorDescription { get; set; }

    /// <summary>错误级别</summary>
    public required string ErrorLevel { get; set; }

    #region 导航属性

    /// <summary>底盘状态（父状态）</summary>
    public virtual StateEntity State { get; set; } = null!;

    /// <summary>错误参考列表</summary>
    public virtual ICollection<ErrorReferenceEntity> ErrorReferences { get; set; }
        = new List<ErrorReferenceEntity>();

    #endregion
}
