/*
 * Validates AlarmDto with only the inherited AuditDtoValidator rules; the constructor adds none.
 */
using FluentValidation;

namespace WELBEZO.Data.Dtos.Record.Validators;

public class AlarmDtoValidator : Common.Service.Dtos.Validators.AuditDtoValidator<AlarmDto>
{
    public AlarmDtoValidator()
    {
    }
}
