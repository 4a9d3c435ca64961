/*
 * Applies the same rules as the task-instance parameter validator to template parameters: ActionId
 * and Key must be non-empty and at most 50 characters.
 */
using Common.Service.Dtos.Validators;
using FluentValidation;

namespace WELBEZO.Data.Dtos.Flow.Validators;

/// <summary>
/// TaskTemplateParameterDtoValidator
/// </summary>
public class TaskTemplateParameterDtoValidator : AuditDtoValidator<TaskTemplateParameterDto>
{
    /// <summary>
    /// constructor
    /// </summary>
    public TaskTemplateParameterDtoValidator()
    {
        RuleFor(e => e.ActionId)
            .NotEmpty()
            .MaximumLength(50);

        // Value has no rule, so null or empty values pass.
        RuleFor(e => e.Key)
            .NotEmpty()
            .MaximumLength(50);
    }
}
