/*
 * Requires a non-null Id of at most 50 characters, matching the varchar(50) id column.
 */
using FluentValidation;

namespace Common.Service.Dtos.Validators;

public class BaseDtoValidator<T> : AbstractValidator<T>
    where T : BaseDto
{
    #region Constructor

    public BaseDtoValidator()
    {
        RuleFor(x => x.Id).NotNull().MaximumLength(50);
    }

    #endregion
}
