/*
 * Validates DiaryDto with only the inherited AuditDtoValidator rules; the constructor adds none.
 */
using FluentValidation;

namespace WELBEZO.Data.Dtos.Record.Validators;

public class DiaryDtoValidator : Common.Service.Dtos.Validators.AuditDtoValidator<DiaryDto>
{
    public DiaryDtoValidator()
    {
    }
}
