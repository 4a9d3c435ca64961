using Common.Service.Dtos.Validators;

namespace WELBEZO.Data.Dtos.Order.Validators;

/// <summary>
/// EdgeDtoValidator
/// </summary>
public class EdgeDtoValidator : AuditDtoValidator<EdgeDto>
{
    /// <summary>
    /// 构造函数
    /// </summary>
    public EdgeDtoValidator()
    {
    }
}
