/*
 * Validates MessageDto with only the inherited AuditDtoValidator rules; the constructor adds none.
 */
using FluentValidation;

namespace WELBEZO.Data.Dtos.Record.Validators;

public class MessageDtoValidator : Common.Service.Dtos.Validators.AuditDtoValidator<MessageDto>
{
    public MessageDtoValidator()
    {
    }
}
