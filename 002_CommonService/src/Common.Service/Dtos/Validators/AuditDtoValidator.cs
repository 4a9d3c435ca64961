/*
 * FluentValidation rules for audit DTOs. The base constructor adds the Id rule first, then this
 * one adds NotNull checks on the enable flag, delete flag and both timestamps.
 */
using FluentValidation;

namespace Common.Service.Dtos.Validators;

public class AuditDtoValidator<T> : BaseDtoValidator<T>
    where T : AuditDto
{
    #region Constructor

    public AuditDtoValidator()
    {
        RuleFor(x => x.IsEnable).NotNull();
        RuleFor(x => x.IsDelete).NotNull();

        RuleFor(x => x.CreateAt).NotNull();
        RuleFor(x => x.UpdateAt).NotNull();
    }

    #endregion
}
