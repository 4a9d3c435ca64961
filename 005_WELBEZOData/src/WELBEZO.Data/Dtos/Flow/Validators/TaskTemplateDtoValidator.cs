/*
 * Blocks deletion of the five built-in task templates by Id. The checks sit in the "Delete" rule
 * set, so they run only when validation asks for that rule set; ordinary validation adds no rules
 * here.
 */
using Common.Service.Dtos.Validators;
using FluentValidation;

namespace WELBEZO.Data.Dtos.Flow.Validators;

/// <summary>
/// TaskTemplateDtoValidator
/// </summary>
public class TaskTemplateDtoValidator : AuditDtoValidator<TaskTemplateDto>
{
    /// <summary>
    /// constructor
    /// </summary>
    public TaskTemplateDtoValidator()
    {
        //  Standby、Charge、Avoid、Single、Double
        RuleSet("Delete", () =>
        {
            // The comparison is exact and case-sensitive: an Id of "standby" passes, and so does a
            // null Id.
            RuleFor(x => x.Id).NotEqual("Standby").WithMessage("内置任务模板 [ Standby ] 无法删除");
            RuleFor(x => x.Id).NotEqual("Charge").WithMessage("内置任务模板 [ Charge ] 无法删除");
            RuleFor(x => x.Id).NotEqual("Avoid").WithMessage("内置任务模板 [ Avoid ] 无法删除");
            RuleFor(x => x.Id).NotEqual("Single").WithMessage("内置任务模板 [ Single ] 无法删除");
            RuleFor(x => x.Id).NotEqual("Double").WithMessage("内置任务模板 [ Double ] 无法删除");
        });
    }
}
