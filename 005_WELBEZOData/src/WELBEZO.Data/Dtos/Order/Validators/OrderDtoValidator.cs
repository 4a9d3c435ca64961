using Common.Service.Dtos.Validators;

namespace WELBEZO.Data.Dtos.Order.Validators;

/// <summary>
/// OrderDtoValidator
/// </summary>
public class OrderDtoValidator : AuditDtoValidator<OrderDto>
{
    /// <summary>
    /// 构造函数
    /// </summary>
    public OrderDtoValidator()
    {
    }
}
