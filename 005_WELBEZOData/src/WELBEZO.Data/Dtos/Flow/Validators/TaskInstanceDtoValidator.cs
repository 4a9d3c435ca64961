using Common.Service.Dtos.Validators;

namespace WELBEZO.Data.Dtos.Flow.Validators;

/// <summary>
/// TaskInstanceDtoValidator
/// </summary>
public class TaskInstanceDtoValidator : AuditDtoValidator<TaskInstanceDto>
{
    /// <summary>
    /// constructor
    /// </summary>
    public TaskInstanceDtoValidator()
    {
    }
}
