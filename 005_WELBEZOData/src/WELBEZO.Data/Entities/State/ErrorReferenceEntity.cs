namespace WELBEZO.Data.Entities.State;

/// <summary>
/// 错误参考对象（errorReference）—— 错误的详细参考
/// </summary>
public class ErrorReferenceEntity : AuditEntity
{
    /// <summary>
    /// 错误ID（外键 ErrorEntity）
    /// </summary>
    public required string ErrorId { get; set; }

    /// <summary>引用类型键（如 order / orderUpdate / finalDestination / node / edge / intermediate / destination 等）</summary>
    public required string ReferenceKey { get; set; }

    /// <summary>对应参考对象的值</summary>
    public string? ReferenceValue { get; set; }

    #region 导航属性

    /// <summary>所属错误（父错误）</summary>
    public virtual ErrorEntity Error { get; set; } = null!;

    #endregion
}
