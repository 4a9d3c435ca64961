using Common.Service.Dtos.Validators;
using FluentValidation;

namespace WELBEZO.Data.Dtos.Data.Validators;

/// <summary>
/// CarDtoValidator 车辆 数据传输对象验证器 / validator of CarDto
/// </summary>
public class CarDtoValidator : AuditDtoValidator<CarDto>
{
    /// <summary>
    /// 构造函数：必填字段不为空且不超过列宽 / constructor: required fields are not empty and fit their column
    /// </summary>
    public CarDtoValidator()
    {
        RuleFor(e => e.CarTypeId)
            .NotEmpty()
            .MaximumLength(50);

        RuleFor(e => e.Code)
            .NotEmpty()
            .MaximumLength(50);

        // IpAddress is checked for presence and length only; its format, and Port including zero,
        // are not validated here.
        RuleFor(e => e.IpAddress)
            .NotEmpty()
            .MaximumLength(50);
    }
}
