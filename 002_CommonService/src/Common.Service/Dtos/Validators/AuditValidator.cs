/*
 * Closes the audit validator over AuditDto itself and adds no rules.
 */
namespace Common.Service.Dtos.Validators;

public class AuditValidator : AuditDtoValidator<AuditDto>
{
    #region Constructor

    public AuditValidator() { }

    #endregion
}
