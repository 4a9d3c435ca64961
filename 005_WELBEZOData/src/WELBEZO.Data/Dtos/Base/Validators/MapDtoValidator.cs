using Common.Service.Dtos.Validators;
using FluentValidation;

namespace WELBEZO.Data.Dtos.Base.Validators;

/// <summary>
/// MapDtoValidator 地图 数据传输对象验证器 / validator of MapDto
/// </summary>
public class MapDtoValidator : AuditDtoValidator<MapDto>
{
    /// <summary>
    /// 构造函数：必填字段不为空且不超过列宽 / constructor: required fields are not empty and fit their column
    /// </summary>
    public MapDtoValidator()
    {
        // Only Code is checked; Name, Version, FileContent and Rule pass at any length, null
        // included.
        RuleFor(e => e.Code)
            .NotEmpty()
            .MaximumLength(50);
    }
}
