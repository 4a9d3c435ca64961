/*
 * Declares the factsheet service for FactsheetEntity and FactsheetDto; it adds no members of its
 * own, so all its behavior comes from the AuditService base over FrameContext.
 */
using Common.Frame.Contexts;
using WELBEZO.Data.Dtos.Factsheet;
using WELBEZO.Data.Entities.Factsheet;
using WELBEZO.Data.Services.Factsheet.Interfaces;
using Common.EntityFramework.Services.Interfaces;
using Common.Service.Service;
using FluentValidation;

namespace WELBEZO.Data.Services.Factsheet;

public class FactsheetService : AuditService<FrameContext, FactsheetEntity, FactsheetDto>, IFactsheetService
{
    public FactsheetService(IRepository<FrameContext, FactsheetEntity> repository, IValidator<FactsheetDto> validator) : base(repository, validator)
    {
    }
}
