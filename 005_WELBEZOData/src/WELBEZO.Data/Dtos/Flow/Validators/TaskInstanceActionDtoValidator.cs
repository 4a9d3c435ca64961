using Common.Service.Dtos.Validators;

namespace WELBEZO.Data.Dtos.Flow.Validators;

/// <summary>
/// TaskInstanceActionDtoValidator
/// </summary>
public class TaskInstanceActionDtoValidator : AuditDtoValidator<TaskInstanceActionDto>
{
    /// <summary>
    /// constructor
    /// </summary>
    public TaskInstanceActionDtoValidator()
    {
    }
}
