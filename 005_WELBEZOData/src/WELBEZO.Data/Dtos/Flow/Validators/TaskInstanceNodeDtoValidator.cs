using Common.Service.Dtos.Validators;

namespace WELBEZO.Data.Dtos.Flow.Validators;

/// <summary>
/// TaskInstanceNodeDtoValidator
/// </summary>
public class TaskInstanceNodeDtoValidator : AuditDtoValidator<TaskInstanceNodeDto>
{
    /// <summary>
    /// constructor
    /// </summary>
    public TaskInstanceNodeDtoValidator()
    {
    }
}
