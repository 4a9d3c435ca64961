using Common.Service.Dtos.Validators;
using FluentValidation;

namespace WELBEZO.Data.Dtos.Connection.Validators;

/// <summary>
/// ConnectionDtoValidator 连接 数据传输对象验证器 / validator of ConnectionDto
/// </summary>
public class ConnectionDtoValidator : AuditDtoValidator<ConnectionDto>
{
    /// <summary>
    /// 构造函数：必填字段不为空且不超过列宽 / constructor: required fields are not empty and fit their column
    /// </summary>
    public ConnectionDtoValidator()
    {
        // A null left by deserialization despite the required keyword fails NotEmpty here.
        RuleFor(e => e.CarId)
            .NotEmpty()
            .MaximumLength(50);

        RuleFor(e => e.Manufacturer)
            .NotEmpty()
            .MaximumLength(50);

        RuleFor(e => e.SerialNumber)
            .NotEmpty()
            .MaximumLength(50);

        // ConnectionState is checked for presence and length only, not against a set of states.
        RuleFor(e => e.ConnectionState)
            .NotEmpty()
            .MaximumLength(50);
    }
}
