using Common.Service.Dtos.Validators;

namespace WELBEZO.Data.Dtos.Order.Validators;

/// <summary>
/// ActionDtoValidator
/// </summary>
public class ActionDtoValidator : AuditDtoValidator<ActionDto>
{
    /// <summary>
    /// 构造函数
    /// </summary>
    public ActionDtoValidator()
    {
    }
}
