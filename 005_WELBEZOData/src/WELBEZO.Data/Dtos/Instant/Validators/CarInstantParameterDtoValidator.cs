/*
 * Validates parameters of a car's immediate actions with the same ActionId and Key rules as the
 * task parameter validators, and leaves Value unchecked.
 */
using Common.Service.Dtos.Validators;
using FluentValidation;

namespace WELBEZO.Data.Dtos.Instant.Validators;

/// <summary>
/// 车辆即时参数的数据传输对象验证器。
/// 该验证器使用FluentValidation库，确保传入的DTO符合预定义的验证规则，
/// 继承自AuditDtoValidator，以支持对象审计跟踪功能。
/// 主要用于验证车辆即时参数中的关键字段，如动作ID和参数键值等。
/// </summary>
public class CarInstantParameterDtoValidator : AuditDtoValidator<CarInstantParameterDto>
{
    /// <summary>
    /// Both rules are evaluated independently, so one DTO can report failures for ActionId and Key
    /// together.
    /// </summary>
    public CarInstantParameterDtoValidator()
    {
        // 动作ID：非空、限制长度
        RuleFor(e => e.ActionId)
            .NotEmpty()
            .MaximumLength(50);

        // 键：非空、限制长度
        RuleFor(e => e.Key)
            .NotEmpty()
            .MaximumLength(50);
    }
}
