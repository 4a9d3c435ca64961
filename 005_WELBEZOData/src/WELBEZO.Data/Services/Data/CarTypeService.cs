/*
 * Audit-service wiring for car types: all behavior comes from AuditService, given the FrameContext
 * repository for CarTypeEntity and a CarTypeDto validator.
 */
using Common.EntityFramework.Services.Interfaces;
using Common.Frame.Contexts;
using Common.Service.Service;
using Common.Service.Services.Interfaces;
using WELBEZO.Data.Dtos.Data;
using WELBEZO.Data.Entities.Data;
using WELBEZO.Data.Services.Data.Interfaces;
using FluentValidation;

namespace WELBEZO.Data.Services.Data;

public class CarTypeService : AuditService<FrameContext, CarTypeEntity, CarTypeDto>, ICarTypeService
{
    public CarTypeService(IRepository<FrameContext, CarTypeEntity> repository, IValidator<CarTypeDto> validator)
        : base(repository, validator) { }
}
