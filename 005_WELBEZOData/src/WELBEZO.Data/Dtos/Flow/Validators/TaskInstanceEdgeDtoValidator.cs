using Common.Service.Dtos.Validators;

namespace WELBEZO.Data.Dtos.Flow.Validators;

/// <summary>
/// TaskInstanceEdgeDtoValidator
/// </summary>
public class TaskInstanceEdgeDtoValidator : AuditDtoValidator<TaskInstanceEdgeDto>
{
    /// <summary>
    /// constructor
    /// </summary>
    public TaskInstanceEdgeDtoValidator()
    {
    }
}
