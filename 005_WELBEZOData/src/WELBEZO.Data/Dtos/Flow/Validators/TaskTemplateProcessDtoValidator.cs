/*
 * Guards the six built-in template steps against deletion by Id in the same way as
 * TaskTemplateDtoValidator. The checks live only in the "Delete" rule set and are skipped by
 * default validation.
 */
using Common.Service.Dtos.Validators;
using FluentValidation;

namespace WELBEZO.Data.Dtos.Flow.Validators;

/// <summary>
/// TaskTemplateProcessDtoValidator
/// </summary>
public class TaskTemplateProcessDtoValidator : AuditDtoValidator<TaskTemplateProcessDto>
{
    /// <summary>
    /// constructor
    /// </summary>
    public TaskTemplateProcessDtoValidator()
    {
        //  StandbyNode、ChargeNode、AvoidNode、SingleTargetNode、DoubleStartNode、DoubleEndNode
        RuleSet("Delete", () =>
        {
            // Each Id is checked by a separate rule, so at most one of them fails for a given
            // value. Matching is exact and case-sensitive, so "StandbyNode " with a trailing space
            // is allowed.
            RuleFor(x => x.Id).NotEqual("StandbyNode").WithMessage("内置任务模板子任务 [ StandbyNode ] 无法删除");
            RuleFor(x => x.Id).NotEqual("ChargeNode").WithMessage("内置任务模板子任务 [ ChargeNode ] 无法删除");
            RuleFor(x => x.Id).NotEqual("AvoidNode").WithMessage("内置任务模板子任务 [ AvoidNode ] 无法删除");
            RuleFor(x => x.Id).NotEqual("SingleTargetNode").WithMessage("内置任务模板子任务 [ SingleTargetNode ] 无法删除");
            RuleFor(x => x.Id).NotEqual("DoubleStartNode").WithMessage("内置任务模板子任务 [ DoubleStartNode ] 无法删除");
            RuleFor(x => x.Id).NotEqual("DoubleEndNode").WithMessage("内置任务模板子任务 [ DoubleEndNode ] 无法删除");
        });
    }
}
