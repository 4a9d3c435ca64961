namespace WELBEZO.Data.Entities.Order;

/// <summary>
/// 动作参数 entity
/// </summary>
/// <remarks>
/// 表示无人搬运车（AGV）在某个导航点或路径段上需要执行的动作参数。
/// </remarks>
public class ActionParameterEntity : AuditEntity
{
    /// <summary>
    /// 动作编号
    /// </summary>
    /// <remarks>
    /// 动作的唯一标识，该Id在该AGV的配置内是唯一的，其中车载部分和车外部分不共享Id。
    /// </remarks>
    public required string ActionId { get; set; }

    /// <summary>
    /// 参数键
    /// </summary>
    /// <remarks>
    /// 参数的键值
    /// </remarks>
    public required string Key { get; set; }

    /// <summary>
    /// 参数值
    /// </summary>
    /// <remarks>
    /// 参数的值
    /// </remarks>
    public string? Value { get; set; }

    // Relationships

    /// <summary>
    /// Action
    /// </summary>
    public virtual ActionEntity? Action { get; set; }
}
