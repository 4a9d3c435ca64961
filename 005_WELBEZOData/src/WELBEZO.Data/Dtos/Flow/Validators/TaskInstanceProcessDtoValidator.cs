using Common.Service.Dtos.Validators;

namespace WELBEZO.Data.Dtos.Flow.Validators;

/// <summary>
/// TaskInstanceProcessDtoValidator
/// </summary>
public class TaskInstanceProcessDtoValidator : AuditDtoValidator<TaskInstanceProcessDto>
{
    /// <summary>
    /// constructor
    /// </summary>
    public TaskInstanceProcessDtoValidator()
    {
    }
}
