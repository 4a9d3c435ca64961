using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.Instant;

/// <summary>
/// 车辆即时-参数
/// </summary>
public class CarInstantParameterDto : AuditDto
{
    /// <summary>
    /// 动作编码
    /// </summary>
    public required string ActionId { get; set; }

    /// <summary>
    /// 参数键
    /// </summary>
    public required string Key { get; set; }

    /// <summary>
    /// 参数值
    /// </summary>
    public string? Value { get; set; }
}
