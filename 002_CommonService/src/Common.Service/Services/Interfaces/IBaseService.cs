/*
 * Generic data-service contract over one entity type, which callers use in Dto terms: filters,
 * selectors and inputs are all written against Dto, while the constraints bind storage to
 * BaseEntity and BaseContext. It exposes a repository, an AutoMapper mapper and a FluentValidation
 * validator. Every query and write method except the two Set overloads comes as a sync/async pair.
 */
using System.Linq.Expressions;
using AutoMapper;
using Common.EntityFramework.Services.Interfaces;
using Common.Service.Contexts;
using Common.Service.Dtos;
using Common.Service.Entities;
using Common.Service.Pager;
using Common.Service.Pager.Models;
using FluentValidation;

namespace Common.Service.Services.Interfaces;

public interface IBaseService<Context, Entity, Dto>
    where Context : BaseContext
    where Entity : BaseEntity
    where Dto : BaseDto
{
    #region Prop

    /// <summary>
    /// Repository bound to the same Context and Entity pair as the service.
    /// </summary>
    public IRepository<Context, Entity> Repository { get; }

    public IMapper Mapper { get; }
    public IValidator<Dto> Validator { get; }

    #endregion

    #region Method Expression

    public IQueryable<Dto> Set();
    /// <summary>
    /// Opens a query over another DTO/entity pair, constrained only to the base types, which need
    /// not be the service's own Dto and Entity.
    /// </summary>
    public IQueryable<TDto> Set<TDto, TEntity>()
        where TDto : BaseDto
        where TEntity : BaseEntity;

    #endregion

    #region Method Querry

    /// <summary>
    /// Returns the page wrapped in IPage, which carries totals and a page count; GetPage returns
    /// only the items as a list.
    /// </summary>
    public IPage<Dto> ToPage(Page pager);
    public Task<IPage<Dto>> ToPageAsync(Page pager);

    public List<Dto> GetPage(Page page);
    public Task<List<Dto>> GetPageAsync(Page page);

    public List<Dto> ToList(Expression<Func<Dto, bool>> whereExpressionDto);
    public Task<List<Dto>> ToListAsync(Expression<Func<Dto, bool>> whereExpressionDto);

    #endregion

    #region Method Execute

    public Dto? FirstOrDefault(Expression<Func<Dto, bool>> whereExpressionDto);
    public Task<Dto?> FirstOrDefaultAsync(Expression<Func<Dto, bool>> whereExpressionDto);

    /// <summary>
    /// Looks up by a string key, which matches the string Id of BaseDto and BaseEntity; the
    /// nullable return allows for no match.
    /// </summary>
    public Dto? FirstOrDefault(string keyValue);
    public Task<Dto?> FirstOrDefaultAsync(string keyValue);

    public bool Any(Expression<Func<Dto, bool>> whereExpressionDto);
    public Task<bool> AnyAsync(Expression<Func<Dto, bool>> whereExpressionDto);

    public int Add(Dto dto);
    public Task<int> AddAsync(Dto dto);

    public int Add(List<Dto> dtos);
    public Task<int> AddAsync(List<Dto> dtos);

    public int Update(Dto dto);
    public Task<int> UpdateAsync(Dto dto);

    public int Update(List<Dto> dtos);
    public Task<int> UpdateAsync(List<Dto> dtos);

    /// <summary>
    /// Each extra argument is a member selector such as x =&gt; x.Id rather than a boolean filter,
    /// and params allows passing none.
    /// </summary>
    public int Update(Dto dto, params Expression<Func<Dto, object>>[] whereExpressionDtos);
    public Task<int> UpdateAsync(Dto dto, params Expression<Func<Dto, object>>[] whereExpressionDtos);

    public int Update(
        List<Dto> dtos,
        params Expression<Func<Dto, object>>[] whereExpressionDtos
    );
    public Task<int> UpdateAsync(
        List<Dto> dtos,
        params Expression<Func<Dto, object>>[] whereExpressionDtos
    );

    public int Update(
        Expression<Func<Dto, bool>> whereExpressionDto,
        params Expression<Func<Dto, object>>[] whereExpressionDtos
    );
    public Task<int> UpdateAsync(
        Expression<Func<Dto, bool>> whereExpressionDto,
        params Expression<Func<Dto, object>>[] whereExpressionDtos
    );

    /// <summary>
    /// Each tuple pairs a member selector with an object value, so one call can carry several
    /// selector/value pairs.
    /// </summary>
    public int Update(
        List<Dto> dtos,
        params (Expression<Func<Dto, object>>, object)[] propertyExpressionDtos
    );
    public Task<int> UpdateAsync(
        List<Dto> dtos,
        params (Expression<Func<Dto, object>>, object)[] propertyExpressionDtos
    );

    /// <summary>
    /// Uses the same selector/value pairs, with the targets given by a Dto predicate instead of a
    /// DTO list.
    /// </summary>
    public int Update(
        Expression<Func<Dto, bool>> whereExpressionDto,
        params (Expression<Func<Dto, object>>, object)[] propertyExpressionDtos
    );
    public Task<int> UpdateAsync(
        Expression<Func<Dto, bool>> whereExpressionDto,
        params (Expression<Func<Dto, object>>, object)[] propertyExpressionDtos
    );

    public int UpdateWithout(Dto dto, params Expression<Func<Dto, object>>[] whereExpressionDtos);
    public Task<int> UpdateWithoutAsync(
        Dto dto,
        params Expression<Func<Dto, object>>[] whereExpressionDtos
    );

    /// <summary>
    /// The Delete overloads pick their targets by key, key list, DTO, DTO list or predicate.
    /// </summary>
    public int Delete(string keyValue);
    public Task<int> DeleteAsync(string keyValue);

    public int Delete(List<string> keyValues);
    public Task<int> DeleteAsync(List<string> keyValues);

    public int Delete(Dto dto);
    public Task<int> DeleteAsync(Dto dto);

    public int Delete(List<Dto> dtos);
    public Task<int> DeleteAsync(List<Dto> dtos);

    public int Delete(Expression<Func<Dto, bool>> whereExpressionDto);
    public Task<int> DeleteAsync(Expression<Func<Dto, bool>> whereExpressionDto);

    public int ExecuteDelete(Expression<Func<Dto, bool>> whereExpressionDto);
    public Task<int> ExecuteDeleteAsync(Expression<Func<Dto, bool>> whereExpressionDto);

    #endregion
}
