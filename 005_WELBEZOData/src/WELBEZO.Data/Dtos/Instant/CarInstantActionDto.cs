using Common.Service.Dtos;

namespace WELBEZO.Data.Dtos.Instant;

/// <summary>
/// 车辆即时-动作
/// </summary>
public class CarInstantActionDto : AuditDto
{
    /// <summary>
    /// 车辆编码
    /// </summary>
    public required string CarId { get; set; }

    /// <summary>
    /// 动作类型
    /// </summary>
    public required string ActionType { get; set; }

    /// <summary>
    /// 动作描述
    /// </summary>
    public string? ActionDescription { get; set; }

    /// <summary>
    /// 阻塞类型【NONE, HARD】
    /// </summary>
    public required string BlockingType { get; set; }

    /// <summary>
    /// 状态【INITIALIZED, RUNNING, PAUSED, FINISHED】
    /// </summary>
    public required string State { get; set; }

    /// <summary>
    ///  开始时间
    /// </summary>
    public DateTime? StartTime { get; set; }

    /// <summary>
    /// 结束时间
    /// </summary>
    public DateTime? EndTime { get; set; }

    #region 关联属性

    /// <summary>
    /// 车辆编码
    /// </summary>
    public string? CarCode { get; set; }

    /// <summary>
    /// 动作即时-参数
    /// </summary>
    public List<CarInstantParameterDto> CarInstantParameters { get; set; } = null!;

    #endregion
}
