using Common.Service.Dtos.Validators;

namespace WELBEZO.Data.Dtos.Order.Validators;

/// <summary>
/// TrajectoryDtoValidator
/// </summary>
public class TrajectoryDtoValidator : AuditDtoValidator<TrajectoryDto>
{
    /// <summary>
    /// 构造函数
    /// </summary>
    public TrajectoryDtoValidator()
    {
    }
}
