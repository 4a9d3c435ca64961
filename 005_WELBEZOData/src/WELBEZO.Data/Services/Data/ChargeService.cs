/*
 * Reads and updates charge records and manages the links between a charge and its cars. Reads
 * share an untracked query that brings along each charge's CarCharges with their Car, and its Node
 * with the OccupyCar. Entities are ordered by CreateAt then Id and can be mapped to Charge models.
 * Model updates are mapped to entities and passed to Repository.Update. Car links live in
 * CarChargeEntity rows. They are paged or listed by following CarCharges from one charge, and
 * added or removed through CarService's shared link helpers.
 */
using Common.EntityFramework.Extensions;
using Common.EntityFramework.Services.Interfaces;
using Common.Frame.Contexts;
using Common.Mapping;
using Common.Service.Pager;
using Common.Service.Pager.Models;
using Common.Service.Service;
using Common.Service.Services.Interfaces;
using WELBEZO.Data.Dtos.Data;
using WELBEZO.Data.Entities.Data;
using WELBEZO.Data.Models.Data;
using WELBEZO.Data.Services.Data.Interfaces;
using FluentValidation;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;

namespace WELBEZO.Data.Services.Data;

public class ChargeService : AuditService<FrameContext, ChargeEntity, ChargeDto>, IChargeService
{
    public ChargeService(IRepository<FrameContext, ChargeEntity> repository, IValidator<ChargeDto> validator)
        : base(repository, validator) { }

    #region Charge

    public List<ChargeEntity> GetEntities(Expression<Func<ChargeEntity, bool>> whereExpression)
    {
        var query = CreateChargeQuery(whereExpression);
        return
        [
            .. query
                .OrderBy(x => x.CreateAt)
                .ThenBy(x => x.Id)
        ];
    }

    public ChargeEntity? GetEntity(Expression<Func<ChargeEntity, bool>> whereExpression)
    {
        return CreateChargeQuery(whereExpression).FirstOrDefault();
    }

    private IQueryable<ChargeEntity> CreateChargeQuery(Expression<Func<ChargeEntity, bool>> whereExpression)
    {
        // Untracked, so edits to returned entities need UpdateEntity or UpdateEntities to be
        // saved.
        return Repository.Set()
            .AsNoTracking()
            .Where(whereExpression)
            .Include(e => e.CarCharges).ThenInclude(e => e.Car)
            .Include(e => e.Node).ThenInclude(e => e!.OccupyCar);
    }

    public List<Charge> GetModels(Expression<Func<Charge, bool>> whereExpression)
    {
        List<ChargeEntity> entities = GetEntities(whereExpression.Map<Expression<Func<ChargeEntity, bool>>>());
        return entities.Map<List<Charge>>(options =>
        {
            options.OverwriteNulls();
        });
    }

    public Charge? GetModel(Expression<Func<Charge, bool>> whereExpression)
    {
        ChargeEntity? entity = GetEntity(whereExpression.Map<Expression<Func<ChargeEntity, bool>>>());
        return entity.Map<Charge>(options =>
        {
            options.OverwriteNulls();
        });
    }

    public int UpdateEntities(List<ChargeEntity> entities)
    {
        return Repository.Update(entities);
    }

    public int UpdateEntity(ChargeEntity entity)
    {
        return Repository.Update(entity);
    }

    /// <summary>
    /// Maps each model to a ChargeEntity before handing the list to the repository's Update.
    /// </summary>
    public int UpdateModels(List<Charge> models)
    {
        return UpdateEntities(models.Map<List<ChargeEntity>>());
    }

    public int UpdateModel(Charge model)
    {
        return UpdateEntity(model.Map<ChargeEntity>());
    }


    #endregion
    public async Task<IPage<ChargeDto>> SelectGetPageAsync(Page page)
    {
        // Only charges with IsEnable set are listed.
        return await Set().Where(e => e.IsEnable).ToPageAsync(page);
    }

    #region ChargeCar
    public async Task<IPage<CarDto>> CarGetPageAsync(string keyValue, Page page)
    {
        // Walks from the charge matching keyValue through its CarCharges to the cars and projects
        // them to CarDto inside the query; an unknown keyValue matches no cars.
        var cars = Repository.Set()
            .AsNoTracking()
            .Where(e => e.Id == keyValue)
            .SelectMany(e => e.CarCharges)
            .Select(e => e.Car)
            .ProjectTo<CarDto>();
        return await cars.ToPageAsync(page);
    }

    public Task<int> CarAddAsync(string keyValue, List<string> carIds)
    {
        var distinctCarIds = carIds;
        // The link filter restricts existing links to this charge, and CarId is the key compared
        // against carIds. New links are built as this charge paired with each car id.
        return CarService.AddLinksAsync(
            Repository.GetRepository<CarChargeEntity>(),
            distinctCarIds,
            distinctCarIds,
            e => e.ChargeId == keyValue,
            e => e.CarId,
            id => new CarChargeEntity
            {
                ChargeId = keyValue,
                CarId = id,
            });
    }

    public Task<int> CarDeleteAsync(string keyValue, List<string> carIds)
    {
        var distinctCarIds = carIds;
        // The filter factory receives the ids to remove and matches this charge's links whose
        // CarId is among them.
        return CarService.DeleteLinksAsync(
            Repository.GetRepository<CarChargeEntity>(),
            distinctCarIds,
            distinctCarIds,
            ids => e => e.ChargeId == keyValue && ids.Contains(e.CarId));
    }

    public List<CarDto> GetCars(ChargeDto chargeDto)
    {
        // Same navigation as CarGetPageAsync but unpaged, keyed by chargeDto.Id.
        var carDtos = Repository.Set()
            .AsNoTracking()
            .Where(e => e.Id == chargeDto.Id)
            .SelectMany(e => e.CarCharges)
            .Select(e => e.Car)
            .ProjectTo<CarDto>()
            .ToList();
        return carDtos;
    }
    #endregion
}
