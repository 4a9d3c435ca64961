using Common.Service.Dtos.Validators;

namespace WELBEZO.Data.Dtos.Order.Validators;

/// <summary>
/// ControlPointDtoValidator
/// </summary>
public class ControlPointDtoValidator : AuditDtoValidator<ControlPointDto>
{
    /// <summary>
    /// 构造函数
    /// </summary>
    public ControlPointDtoValidator()
    {
    }
}
