/*
 * Closes the base validator over BaseDto itself and adds no rules.
 */
namespace Common.Service.Dtos.Validators;

public class BaseValidator : BaseDtoValidator<BaseDto>
{
    #region Constructor

    public BaseValidator() { }

    #endregion
}
