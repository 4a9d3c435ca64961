using Common.Service.Dtos.Validators;

namespace WELBEZO.Data.Dtos.Order.Validators;

/// <summary>
/// ActionParameterDtoValidator
/// </summary>
public class ActionParameterDtoValidator : AuditDtoValidator<ActionParameterDto>
{
    /// <summary>
    /// 构造函数
    /// </summary>
    public ActionParameterDtoValidator()
    {
    }
}
