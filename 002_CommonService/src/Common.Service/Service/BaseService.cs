/*
 * Provides generic create, read, update and delete operations for one entity type, exposed to
 * callers through a DTO type. Reads start from the repository's entity query, switch off change
 * tracking and project to the DTO with AutoMapper, so filters and paging run on the projected
 * query. Writes validate each DTO with a FluentValidation rule set named after the operation, then
 * map it to an entity and pass it to the repository, returning the repository's count. Overloads
 * that take a predicate first load the matching DTOs and then reuse the list overloads, except
 * ExecuteDelete, which maps the predicate and hands it to the repository directly. Every
 * synchronous method has an async twin that follows the same steps in the same order.
 */
using Common.Service.Dtos;
using Common.Service.Entities;
using Common.Service.Pager;
using Common.Service.Pager.Models;
using Common.Service.Services.Interfaces;
using FluentValidation;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Common.EntityFramework.Extensions;
using Common.EntityFramework.Services.Interfaces;
using Common.Service.Contexts;
using FluentValidation.Results;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Common.NETCore;
using Common.NETCore.Helpers;
using Common.NETCore.Utility;
using Microsoft.EntityFrameworkCore;

namespace Common.Service.Service;

/// <summary>
/// 基础服务接口实现类
/// </summary>
/// <param name="repository"></param>
/// <param name="mapper"></param>
/// <param name="validator"></param>
public class BaseService<Context, Entity, Dto> : IBaseService<Context, Entity, Dto>
  where Context : BaseContext
  where Entity : BaseEntity
  where Dto : BaseDto
{
    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="repository"></param>
    /// <param name="mapper"></param>
    /// <param name="validator"></param>
    public BaseService(IRepository<Context, Entity> repository, IMapper mapper, IValidator<Dto> validator)
    {
        // All three dependencies are stored once here and are read-only afterwards, so the same
        // repository, mapper and validator serve every call made on this instance.
        Repository = repository;
        // The mapper's ConfigurationProvider drives the ProjectTo reads, and its Map calls turn
        // DTOs into entities for every write.
        Mapper = mapper;
        Validator = validator;
    }

    /// <summary>
    /// 构造函数 (使用全局映射器) / constructor using the application's global mapper
    /// </summary>
    /// <param name="repository"></param>
    /// <param name="validator"></param>
    public BaseService(IRepository<Context, Entity> repository, IValidator<Dto> validator) : this(repository, Common.Mapping.Mapper.Instance, validator) { }

    /// <summary>
    /// 操作类
    /// </summary>
    public IRepository<Context, Entity> Repository { get; }

    /// <summary>
    /// AutoMapper对象映射接口
    /// </summary>
    private IMapper Mapper { get; }

    /// <summary>
    /// Explicit interface implementation: the mapper is reachable through IBaseService but stays
    /// private on the class itself.
    /// </summary>
    IMapper IBaseService<Context, Entity, Dto>.Mapper => Mapper;

    /// <summary>
    /// 实体验证器
    /// </summary>
    public IValidator<Dto> Validator { get; }

    /// <summary>
    /// 查询
    /// </summary>
    /// <returns></returns>
    public virtual IQueryable<Dto> Set()
    {
        // AsNoTracking means the projected DTOs are detached, so editing one changes nothing in
        // the database; changes only go back through the write methods below, which map to fresh
        // entities.
        var queryable = Repository.Set().AsNoTracking().ProjectTo<Dto>(Mapper.ConfigurationProvider);
        return queryable;
    }

    /// <summary>
    /// 查询
    /// </summary>
    /// <returns></returns>
    public virtual IQueryable<TDto> Set<TDto, TEntity>()
      where TDto : BaseDto
      where TEntity : BaseEntity
    {
        // Reads a different entity type from the same DbContext, using the same projection and
        // no-tracking rules as Set(), and maps it with the same mapper configuration.
        var queryable = Repository.DbContext.Set<TEntity>().AsNoTracking().ProjectTo<TDto>(Mapper.ConfigurationProvider);
        return queryable;
    }

    /// <summary>
    /// 查询 - 分页
    /// </summary>
    /// <param name="page"></param>
    /// <returns></returns>
    public virtual IPage<Dto> ToPage(Page page)
    {
        // Paging is applied to the still-unexecuted projected query, so only the page that is
        // asked for is read.
        var result = Set().ToPage(page);
        return result;
    }

    /// <summary>
    /// 异步 - 查询 - 分页
    /// </summary>
    /// <param name="page"></param>
    /// <returns></returns>
    public virtual Task<IPage<Dto>> ToPageAsync(Page page)
    {
        // Returns the extension's task as it is, so no async state machine is needed here.
        var result = Set().ToPageAsync(page);
        return result;
    }

    /// <summary>
    /// 查询绑定model的所有数据 - 分页
    /// </summary>
    /// <param name="page"></param>
    /// <returns></returns>
    public virtual List<Dto> GetPage(Page page)
    {
        // GetPage only shapes the query; ToList runs it and returns just that page's rows, with no
        // total count.
        var result = Set().GetPage(page).ToList();
        return result;
    }

    /// <summary>
    /// 异步 - 查询绑定model的所有数据 - 分页
    /// </summary>
    /// <param name="page"></param>
    /// <returns></returns>
    public virtual Task<List<Dto>> GetPageAsync(Page page)
    {
        // Same query as GetPage, but executed through EF Core's ToListAsync.
        var result = Set().GetPage(page).ToListAsync();
        return result;
    }

    /// <summary>
    /// 查询
    /// </summary>
    /// <param name="whereExpressionDto"></param>
    /// <returns></returns>
    public virtual List<Dto> ToList(Expression<Func<Dto, bool>> whereExpressionDto)
    {
        // The predicate is written against DTO members and applied after ProjectTo, so it is
        // translated through the projection; members with no mapped column cannot be filtered
        // here.
        var result = Set().Where(whereExpressionDto).ToList();
        return result;
    }

    /// <summary>
    /// 异步 - 查询
    /// </summary>
    /// <param name="whereExpressionDto"></param>
    /// <returns></returns>
    public virtual Task<List<Dto>> ToListAsync(Expression<Func<Dto, bool>> whereExpressionDto)
    {
        var result = Set().Where(whereExpressionDto).ToListAsync();
        return result;
    }

    /// <summary>
    /// 查询
    /// </summary>
    /// <param name="whereExpressionDto"></param>
    /// <returns></returns>
    public virtual Dto FirstOrDefault(Expression<Func<Dto, bool>> whereExpressionDto)
    {
        // Yields null when nothing matches; callers such as Delete(string) rely on that.
        var entity = Set().FirstOrDefault(whereExpressionDto);
        return entity;
    }

    /// <summary>
    /// 异步 - 查询
    /// </summary>
    /// <param name="whereExpressionDto"></param>
    /// <returns></returns>
    public virtual Task<Dto> FirstOrDefaultAsync(Expression<Func<Dto, bool>> whereExpressionDto)
    {
        var result = Set().FirstOrDefaultAsync(whereExpressionDto);
        return result;
    }

    /// <summary>
    /// 查询
    /// </summary>
    /// <param name="keyValue"></param>
    /// <returns></returns>
    public virtual Dto FirstOrDefault(string keyValue)
    {
        // Key lookup is a DTO predicate on Id, so it uses the same no-tracking projection as any
        // other filter.
        var entity = FirstOrDefault(e => e.Id == keyValue);
        return entity;
    }

    /// <summary>
    /// 异步 - 查询
    /// </summary>
    /// <param name="keyValue"></param>
    /// <returns></returns>
    public virtual Task<Dto> FirstOrDefaultAsync(string keyValue)
    {
        var result = FirstOrDefaultAsync(e => e.Id == keyValue);
        return result;
    }

    /// <summary>
    /// 是否存在
    /// </summary>
    /// <param name="whereExpressionDto"></param>
    /// <returns></returns>
    public virtual bool Any(Expression<Func<Dto, bool>> whereExpressionDto)
    {
        // Any runs as an existence query on the projection; no DTO is built.
        var exists = Set().Any(whereExpressionDto);
        return exists;
    }

    /// <summary>
    /// 异步 - 是否存在
    /// </summary>
    /// <param name="whereExpressionDto"></param>
    /// <returns></returns>
    public virtual Task<bool> AnyAsync(Expression<Func<Dto, bool>> whereExpressionDto)
    {
        var exists = Set().AnyAsync(whereExpressionDto);
        return exists;
    }

    /// <summary>
    /// 新增
    /// </summary>
    /// <param name="dto"></param>
    /// <returns></returns>
    public virtual int Add(Dto dto)
    {
        // Validation comes before mapping, so a DTO that breaks an "Add" rule throws and never
        // reaches the repository.
        ValidateDto(dto, "Add");
        var entity = Mapper.Map<Entity>(dto);
        var rows = Repository.Add(entity);
        return rows;
    }

    /// <summary>
    /// 异步 - 新增
    /// </summary>
    /// <param name="dto"></param>
    /// <returns></returns>
    public virtual async Task<int> AddAsync(Dto dto)
    {
        // ConfigureAwait(false) on each await lets the continuation run without the caller's
        // synchronization context.
        await ValidateDtoAsync(dto, "Add").ConfigureAwait(false);
        var entity = Mapper.Map<Entity>(dto);
        var rows = await Repository.AddAsync(entity).ConfigureAwait(false);
        return rows;
    }

    /// <summary>
    /// 新增
    /// </summary>
    /// <param name="dtos"></param>
    /// <returns></returns>
    public virtual int Add(List<Dto> dtos)
    {
        // An empty batch returns 0 at once; the validator, mapper and repository are never called.
        if (dtos.Count == 0) return 0;

        // The whole batch is checked before anything is mapped; if the third of five DTOs fails,
        // the exception stops the call and none of the five is written.
        ValidateDtos(dtos, "Add");
        // The list is mapped in one call, so entities keep the order of the input DTOs.
        var entities = Mapper.Map<List<Entity>>(dtos);
        var rows = Repository.Add(entities);
        return rows;
    }

    /// <summary>
    /// 异步 - 新增
    /// </summary>
    /// <param name="dtos"></param>
    /// <returns></returns>
    public virtual async Task<int> AddAsync(List<Dto> dtos)
    {
        // Same empty-batch shortcut as the synchronous overload.
        if (dtos.Count == 0) return 0;

        await ValidateDtosAsync(dtos, "Add").ConfigureAwait(false);
        var entities = Mapper.Map<List<Entity>>(dtos);
        var rows = await Repository.AddAsync(entities).ConfigureAwait(false);
        return rows;
    }

    /// <summary>
    /// 修改
    /// </summary>
    /// <param name="dto"></param>
    /// <returns></returns>
    public virtual int Update(Dto dto)
    {
        // Uses the "Update" rule set together with rules outside any rule set; see ValidateDto.
        ValidateDto(dto, "Update");
        var entity = Mapper.Map<Entity>(dto);
        var rows = Repository.Update(entity);
        return rows;
    }

    /// <summary>
    /// 异步 - 修改
    /// </summary>
    /// <param name="dto"></param>
    /// <returns></returns>
    public virtual async Task<int> UpdateAsync(Dto dto)
    {
        // The update is only sent once the awaited validation has completed without throwing.
        await ValidateDtoAsync(dto, "Update").ConfigureAwait(false);
        var entity = Mapper.Map<Entity>(dto);
        var rows = await Repository.UpdateAsync(entity).ConfigureAwait(false);
        return rows;
    }

    /// <summary>
    /// 修改
    /// </summary>
    /// <param name="dtos"></param>
    /// <returns></returns>
    public virtual int Update(List<Dto> dtos)
    {
        // Reached with an empty list when the predicate overloads find no rows, which makes those
        // overloads return 0.
        if (dtos.Count == 0) return 0;

        ValidateDtos(dtos, "Update");
        var entities = Mapper.Map<List<Entity>>(dtos);
        var rows = Repository.Update(entities);
        return rows;
    }

    /// <summary>
    /// 异步 - 修改
    /// </summary>
    /// <param name="dtos"></param>
    /// <returns></returns>
    public virtual async Task<int> UpdateAsync(List<Dto> dtos)
    {
        if (dtos.Count == 0) return 0;

        await ValidateDtosAsync(dtos, "Update").ConfigureAwait(false);
        var entities = Mapper.Map<List<Entity>>(dtos);
        var rows = await Repository.UpdateAsync(entities).ConfigureAwait(false);
        return rows;
    }

    /// <summary>
    /// 修改
    /// </summary>
    /// <param name="dto"></param>
    /// <param name="whereExpressionDtos"></param>
    /// <returns></returns>
    public virtual int Update(Dto dto, params Expression<Func<Dto, object>>[] whereExpressionDtos)
    {
        ValidateDto(dto, "Update");
        var entity = Mapper.Map<Entity>(dto);
        // The DTO member selectors are rewritten as entity member selectors before the repository
        // sees them, because the repository works only with entity expressions.
        var whereExpressionEntities = MapExpressions(whereExpressionDtos);
        var rows = Repository.Update(entity, whereExpressionEntities);
        return rows;
    }

    /// <summary>
    /// 异步 - 修改
    /// </summary>
    /// <param name="dto"></param>
    /// <param name="whereExpressionDtos"></param>
    /// <returns></returns>
    public virtual async Task<int> UpdateAsync(Dto dto, params Expression<Func<Dto, object>>[] whereExpressionDtos)
    {
        await ValidateDtoAsync(dto, "Update").ConfigureAwait(false);
        var entity = Mapper.Map<Entity>(dto);
        // An empty params array becomes an empty entity array, so the repository still gets a
        // non-null argument.
        var whereExpressionEntities = MapExpressions(whereExpressionDtos);
        var rows = await Repository.UpdateAsync(entity, whereExpressionEntities).ConfigureAwait(false);
        return rows;
    }

    /// <summary>
    /// 修改
    /// </summary>
    /// <param name="dtos"></param>
    /// <param name="whereExpressionDtos"></param>
    /// <returns></returns>
    public virtual int Update(List<Dto> dtos, params Expression<Func<Dto, object>>[] whereExpressionDtos)
    {
        if (dtos.Count == 0) return 0;

        // Rows loaded by the predicate overload are validated again here, so stored data that
        // breaks a current rule blocks the update.
        ValidateDtos(dtos, "Update");
        var entities = Mapper.Map<List<Entity>>(dtos);
        var whereExpressionEntities = MapExpressions(whereExpressionDtos);
        var rows = Repository.Update(entities, whereExpressionEntities);
        return rows;
    }

    /// <summary>
    /// 异步 - 修改
    /// </summary>
    /// <param name="dtos"></param>
    /// <param name="whereExpressionDtos"></param>
    /// <returns></returns>
    public virtual async Task<int> UpdateAsync(List<Dto> dtos, params Expression<Func<Dto, object>>[] whereExpressionDtos)
    {
        if (dtos.Count == 0) return 0;

        await ValidateDtosAsync(dtos, "Update").ConfigureAwait(false);
        var entities = Mapper.Map<List<Entity>>(dtos);
        var whereExpressionEntities = MapExpressions(whereExpressionDtos);
        var rows = await Repository.UpdateAsync(entities, whereExpressionEntities).ConfigureAwait(false);
        return rows;
    }

    /// <summary>
    /// 修改
    /// </summary>
    /// <param name="whereExpressionDto"></param>
    /// <param name="whereExpressionDtos"></param>
    /// <returns></returns>
    public virtual int Update(Expression<Func<Dto, bool>> whereExpressionDto, params Expression<Func<Dto, object>>[] whereExpressionDtos)
    {
        // Two steps: load the matching rows as DTOs, then run the list update. Rows changed
        // between the two steps are written in their loaded state.
        var dtos = ToList(whereExpressionDto);
        return Update(dtos, whereExpressionDtos);
    }

    /// <summary>
    /// 异步 - 修改
    /// </summary>
    /// <param name="whereExpressionDto"></param>
    /// <param name="whereExpressionDtos"></param>
    /// <returns></returns>
    public virtual async Task<int> UpdateAsync(Expression<Func<Dto, bool>> whereExpressionDto, params Expression<Func<Dto, object>>[] whereExpressionDtos)
    {
        // The read and the update are awaited one after the other; the update does not start until
        // the read is done.
        var dtos = await ToListAsync(whereExpressionDto).ConfigureAwait(false);
        var rows = await UpdateAsync(dtos, whereExpressionDtos).ConfigureAwait(false);
        return rows;
    }

    /// <summary>
    /// 修改
    /// </summary>
    /// <param name="dtos"></param>
    /// <param name="propertyExpressionDtos"></param>
    /// <returns></returns>
    public virtual int Update(List<Dto> dtos, params (Expression<Func<Dto, object>>, object)[] propertyExpressionDtos)
    {
        // Each tuple pairs a DTO member selector with a value; only the selector is translated,
        // and the value goes to the repository unchanged.
        if (dtos.Count == 0) return 0;

        ValidateDtos(dtos, "Update");
        var entities = Mapper.Map<List<Entity>>(dtos);
        // A call such as (d => d.Name, "x") becomes the same pair with an entity selector and the
        // same "x".
        var propertyExpressionEntities = MapExpressionValues(propertyExpressionDtos);
        var rows = Repository.Update(entities, propertyExpressionEntities);
        return rows;
    }

    /// <summary>
    /// 异步 - 修改
    /// </summary>
    /// <param name="dtos"></param>
    /// <param name="propertyExpressionDtos"></param>
    /// <returns></returns>
    public virtual async Task<int> UpdateAsync(List<Dto> dtos, params (Expression<Func<Dto, object>>, object)[] propertyExpressionDtos)
    {
        if (dtos.Count == 0) return 0;

        await ValidateDtosAsync(dtos, "Update").ConfigureAwait(false);
        var entities = Mapper.Map<List<Entity>>(dtos);
        var propertyExpressionEntities = MapExpressionValues(propertyExpressionDtos);
        var rows = await Repository.UpdateAsync(entities, propertyExpressionEntities).ConfigureAwait(false);
        return rows;
    }

    /// <summary>
    /// 修改
    /// </summary>
    /// <param name="whereExpressionDto"></param>
    /// <param name="propertyExpressionDtos"></param>
    /// <returns></returns>
    public virtual int Update(Expression<Func<Dto, bool>> whereExpressionDto, params (Expression<Func<Dto, object>>, object)[] propertyExpressionDtos)
    {
        // Like the selector-based predicate overload, this loads first and then updates the loaded
        // list.
        var dtos = ToList(whereExpressionDto);
        return Update(dtos, propertyExpressionDtos);
    }

    /// <summary>
    /// 异步 - 修改
    /// </summary>
    /// <param name="whereExpressionDto"></param>
    /// <param name="propertyExpressionDtos"></param>
    /// <returns></returns>
    public virtual async Task<int> UpdateAsync(Expression<Func<Dto, bool>> whereExpressionDto, params (Expression<Func<Dto, object>>, object)[] propertyExpressionDtos)
    {
        var dtos = await ToListAsync(whereExpressionDto).ConfigureAwait(false);
        var rows = await UpdateAsync(dtos, propertyExpressionDtos).ConfigureAwait(false);
        return rows;
    }

    /// <summary>
    /// 修改
    /// </summary>
    /// <param name="dto"></param>
    /// <param name="whereExpressionDtos"></param>
    /// <returns></returns>
    public virtual int UpdateWithout(Dto dto, params Expression<Func<Dto, object>>[] whereExpressionDtos)
    {
        // Same validate-map-translate steps as Update(dto, selectors), but the call goes to the
        // repository's UpdateWithout.
        ValidateDto(dto, "Update");
        var entity = Mapper.Map<Entity>(dto);
        var whereExpressionEntities = MapExpressions(whereExpressionDtos);
        var rows = Repository.UpdateWithout(entity, whereExpressionEntities);
        return rows;
    }

    /// <summary>
    /// 异步 - 修改
    /// </summary>
    /// <param name="dto"></param>
    /// <param name="whereExpressionDtos"></param>
    /// <returns></returns>
    public virtual async Task<int> UpdateWithoutAsync(Dto dto, params Expression<Func<Dto, object>>[] whereExpressionDtos)
    {
        await ValidateDtoAsync(dto, "Update").ConfigureAwait(false);
        var entity = Mapper.Map<Entity>(dto);
        var whereExpressionEntities = MapExpressions(whereExpressionDtos);
        var rows = await Repository.UpdateWithoutAsync(entity, whereExpressionEntities).ConfigureAwait(false);
        return rows;
    }

    /// <summary>
    /// 删除
    /// </summary>
    /// <param name="dto"></param>
    /// <returns></returns>
    public virtual int Delete(Dto dto)
    {
        // The "Delete" rule set runs alone, because ValidateDto adds no rules outside rule sets
        // for it, so only delete-specific rules can block a delete.
        ValidateDto(dto, "Delete");
        // The DTO is mapped to a new entity object; the repository receives that object, not a
        // tracked instance.
        var entity = Mapper.Map<Entity>(dto);
        var rows = Repository.Delete(entity);
        return rows;
    }

    /// <summary>
    /// 异步 - 删除
    /// </summary>
    /// <param name="dto"></param>
    /// <returns></returns>
    public virtual async Task<int> DeleteAsync(Dto dto)
    {
        await ValidateDtoAsync(dto, "Delete").ConfigureAwait(false);
        var entity = Mapper.Map<Entity>(dto);
        var rows = await Repository.DeleteAsync(entity).ConfigureAwait(false);
        return rows;
    }

    /// <summary>
    /// 删除
    /// </summary>
    /// <param name="dtos"></param>
    /// <returns></returns>
    public virtual int Delete(List<Dto> dtos)
    {
        // Empty input returns 0; this is also the result of Delete(predicate) when nothing
        // matches.
        if (dtos.Count == 0) return 0;

        ValidateDtos(dtos, "Delete");
        var entities = Mapper.Map<List<Entity>>(dtos);
        var rows = Repository.Delete(entities);
        return rows;
    }

    /// <summary>
    /// 异步 - 删除
    /// </summary>
    /// <param name="dtos"></param>
    /// <returns></returns>
    public virtual async Task<int> DeleteAsync(List<Dto> dtos)
    {
        if (dtos.Count == 0) return 0;

        await ValidateDtosAsync(dtos, "Delete").ConfigureAwait(false);
        var entities = Mapper.Map<List<Entity>>(dtos);
        var rows = await Repository.DeleteAsync(entities).ConfigureAwait(false);
        return rows;
    }

    /// <summary>
    /// 删除
    /// </summary>
    /// <param name="keyValue"></param>
    /// <returns></returns>
    public virtual int Delete(string keyValue)
    {
        // The row is loaded first so the delete goes through the same validation as Delete(dto).
        var dto = FirstOrDefault(keyValue);
        // A key with no row is passed to the guard as null before any delete is tried.
        NETCore.Guard.NotNull(dto, nameof(dto));

        var rows = Delete(dto);
        return rows;
    }

    /// <summary>
    /// 异步 - 删除
    /// </summary>
    /// <param name="keyValue"></param>
    /// <returns></returns>
    public virtual async Task<int> DeleteAsync(string keyValue)
    {
        // Same lookup-then-delete sequence as the synchronous overload, with each step awaited.
        var dto = await FirstOrDefaultAsync(keyValue).ConfigureAwait(false);
        NETCore.Guard.NotNull(dto, nameof(dto));

        var rows = await DeleteAsync(dto).ConfigureAwait(false);
        return rows;
    }

    /// <summary>
    /// 删除
    /// </summary>
    /// <param name="whereExpressionDto"></param>
    /// <returns></returns>
    public virtual int Delete(Expression<Func<Dto, bool>> whereExpressionDto)
    {
        // Deletes by loading first: every matching row is read, validated against the "Delete"
        // rules and then removed through the repository.
        var dtos = ToList(whereExpressionDto);
        var rows = Delete(dtos);
        return rows;
    }

    /// <summary>
    /// 异步 - 删除
    /// </summary>
    /// <param name="whereExpressionDto"></param>
    /// <returns></returns>
    public virtual async Task<int> DeleteAsync(Expression<Func<Dto, bool>> whereExpressionDto)
    {
        // The async load and delete are awaited in turn, so an exception from validation stops the
        // call before anything is deleted.
        var dtos = await ToListAsync(whereExpressionDto).ConfigureAwait(false);
        var rows = await DeleteAsync(dtos).ConfigureAwait(false);
        return rows;
    }

    /// <summary>
    /// 删除
    /// </summary>
    /// <param name="whereExpressionDto"></param>
    /// <returns></returns>
    public virtual int ExecuteDelete(Expression<Func<Dto, bool>> whereExpressionDto)
    {
        // Unlike Delete(predicate), no rows are loaded and no validation runs; the predicate is
        // translated to the entity type with MapperHelper and passed to the repository's
        // ExecuteDelete.
        var whereExpressionEntity = MapperHelper.Map<Expression<Func<Entity, bool>>>(whereExpressionDto);
        var rows = Repository.ExecuteDelete(whereExpressionEntity);
        return rows;
    }

    /// <summary>
    /// 异步 - 删除
    /// </summary>
    /// <param name="whereExpressionDto"></param>
    /// <returns></returns>
    public virtual Task<int> ExecuteDeleteAsync(Expression<Func<Dto, bool>> whereExpressionDto)
    {
        var whereExpressionEntity = MapperHelper.Map<Expression<Func<Entity, bool>>>(whereExpressionDto);
        // The repository's task is returned as it is, without an await in this method.
        var rows = Repository.ExecuteDeleteAsync(whereExpressionEntity);
        return rows;
    }

    /// <summary>
    /// 删除
    /// </summary>
    /// <param name="keyValues"></param>
    /// <returns></returns>
    public virtual int Delete(List<string> keyValues) => Delete(e => keyValues.Contains(e.Id));

    /// <summary>
    /// 异步 - 删除
    /// </summary>
    /// <param name="keyValues"></param>
    /// <returns></returns>
    public virtual Task<int> DeleteAsync(List<string> keyValues) => DeleteAsync(e => keyValues.Contains(e.Id));

    #region 内部方法

    /// <summary>
    /// 可删除的实体查询
    /// </summary>
    /// <param name="whereExpressionDto"></param>
    /// <returns></returns>
    protected IQueryable<Entity> Deletable(Expression<Func<Dto, bool>> whereExpressionDto) => Repository.DbContext.Set<Entity>().Where(MapperHelper.Map<Expression<Func<Entity, bool>>>(whereExpressionDto));

    /// <summary>
    /// 实体验证
    /// </summary>
    /// <param name="dto"></param>
    /// <param name="ruleSet"></param>
    protected void ValidateDto(Dto dto, string ruleSet)
    {
        // The options callback selects which rules run; it executes within Validate, once per DTO.
        var validateResult = Validator.Validate(dto, options =>
        {
            // Only rules declared in the rule set named by the caller ("Add", "Update" or
            // "Delete") are picked here.
            options.IncludeRuleSets(ruleSet);
            // For any other rule set, rules outside every rule set also run: "Add" runs the Add
            // rules plus the default rules, while "Delete" runs only the Delete rules.
            if (ruleSet != "Delete") options.IncludeRulesNotInRuleSet();
            // With ThrowOnFailures, FluentValidation throws a ValidationException when a rule
            // fails, so the calling write stops there.
            options.ThrowOnFailures();
        });
    }

    /// <summary>
    /// 异步 - 实体验证
    /// </summary>
    /// <param name="dto"></param>
    /// <param name="ruleSet"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    protected Task ValidateDtoAsync(Dto dto, string ruleSet, CancellationToken cancellationToken = default)
    {
        // Same rule selection as ValidateDto, plus the caller's cancellation token.
        var validateResult = Validator.ValidateAsync(dto, options =>
        {
            options.IncludeRuleSets(ruleSet);
            if (ruleSet != "Delete") options.IncludeRulesNotInRuleSet();
            options.ThrowOnFailures();
        }, cancellationToken);

        // The task goes back unawaited, so a validation failure surfaces when the caller awaits
        // it.
        return validateResult;
    }

    /// <summary>
    /// 实体验证
    /// </summary>
    /// <param name="dtos"></param>
    /// <param name="ruleSet"></param>
    protected void ValidateDtos(IEnumerable<Dto> dtos, string ruleSet)
    {
        // DTOs are checked one at a time in order, and the first failure throws, so later DTOs are
        // never checked.
        foreach (var dto in dtos) ValidateDto(dto, ruleSet);
    }

    /// <summary>
    /// 异步 - 实体验证
    /// </summary>
    /// <param name="dtos"></param>
    /// <param name="ruleSet"></param>
    /// <param name="cancellationToken"></param>
    protected async Task ValidateDtosAsync(IEnumerable<Dto> dtos, string ruleSet, CancellationToken cancellationToken = default)
    {
        // Each validation is awaited before the next starts, so they never overlap and the first
        // failure ends the loop.
        foreach (var dto in dtos) await ValidateDtoAsync(dto, ruleSet, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// 转换 Expression
    /// </summary>
    /// <param name="expressions"></param>
    /// <returns></returns>
    private static Expression<Func<Entity, object>>[] MapExpressions(Expression<Func<Dto, object>>[] expressions)
    {
        // Empty input returns an empty entity array without calling the mapper.
        if (expressions.Length == 0) return Array.Empty<Expression<Func<Entity, object>>>();

        // Translation uses the static MapperHelper, not the injected Mapper, so it does not depend
        // on which constructor built this service.
        var whereExpressionEntities = expressions.Select(expression => MapperHelper.Map<Expression<Func<Entity, object>>>(expression)).ToArray();
        return whereExpressionEntities;
    }

    /// <summary>
    /// 转换 Expression
    /// </summary>
    /// <param name="expressions"></param>
    /// <returns></returns>
    private static (Expression<Func<Entity, object>>, object)[] MapExpressionValues((Expression<Func<Dto, object>>, object)[] expressions)
    {
        // No selectors gives an empty array, as in MapExpressions.
        if (expressions.Length == 0) return Array.Empty<(Expression<Func<Entity, object>>, object)>();

        // Item1 is rewritten for the entity type; Item2 is copied into the new tuple as it is.
        var whereExpressionEntities = expressions.Select(expression => (MapperHelper.Map<Expression<Func<Entity, object>>>(expression.Item1), expression.Item2)).ToArray();
        return whereExpressionEntities;
    }
    #endregion
}
