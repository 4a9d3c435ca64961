/*
 * Validates task-instance action parameters: ActionId and Key must each be non-empty and no longer
 * than 50 characters, while Value has no rule.
 */
using Common.Service.Dtos.Validators;
using FluentValidation;

namespace WELBEZO.Data.Dtos.Flow.Validators;

/// <summary>
/// TaskInstanceParameterDtoValidator
/// </summary>
public class TaskInstanceParameterDtoValidator : AuditDtoValidator<TaskInstanceParameterDto>
{
    /// <summary>
    /// constructor
    /// </summary>
    public TaskInstanceParameterDtoValidator()
    {
        // NotEmpty rejects null, empty and whitespace-only strings; a 51-character value fails on
        // length instead.
        RuleFor(e => e.ActionId)
            .NotEmpty()
            .MaximumLength(50);

        RuleFor(e => e.Key)
            .NotEmpty()
            .MaximumLength(50);
    }
}
