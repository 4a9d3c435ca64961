using Common.Service.Dtos.Validators;

namespace WELBEZO.Data.Dtos.Instant.Validators;

/// <summary>
/// 车辆即时动作的数据传输对象验证器。
/// 该验证器使用FluentValidation库，确保传入的DTO符合预定义的验证规则，
/// 继承自AuditDtoValidator，以支持对象审计跟踪功能。
/// </summary>
public class CarInstantActionDtoValidator : AuditDtoValidator<CarInstantActionDto>
{
}
