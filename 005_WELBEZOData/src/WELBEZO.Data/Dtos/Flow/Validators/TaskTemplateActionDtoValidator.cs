using Common.Service.Dtos.Validators;

namespace WELBEZO.Data.Dtos.Flow.Validators;

/// <summary>
/// TaskTemplateActionDtoValidator
/// </summary>
public class TaskTemplateActionDtoValidator : AuditDtoValidator<TaskTemplateActionDto>
{
    /// <summary>
    /// constructor
    /// </summary>
    public TaskTemplateActionDtoValidator()
    {
    }
}
