using Common.Service.Dtos.Validators;
using FluentValidation;

namespace WELBEZO.Data.Dtos.Data.Validators;

/// <summary>
/// CarTypeDtoValidator 车型 数据传输对象验证器 / validator of CarTypeDto
/// </summary>
public class CarTypeDtoValidator : AuditDtoValidator<CarTypeDto>
{
    /// <summary>
    /// 构造函数：必填字段不为空且不超过列宽 / constructor: required fields are not empty and fit their column
    /// </summary>
    public CarTypeDtoValidator()
    {
        // Code needs at least one non-whitespace character and at most 50 characters; Name is not
        // checked.
        RuleFor(e => e.Code)
            .NotEmpty()
            .MaximumLength(50);
    }
}
