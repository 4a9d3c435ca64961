using Common.EntityFramework.Services.Interfaces;
using Common.Service.Contexts;
using Common.Service.Dtos;
using Common.Service.Entities;
using Common.Service.Services.Interfaces;
using FluentValidation;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq.Expressions;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.EntityFrameworkCore;

namespace Common.Service.Service;

/// <summary>
/// 操作记录接口实现类
/// </summary>
/// <typeparam name="Dto"></typeparam>
public partial class AuditService<Context, Entity, Dto> : BaseService<Context, Entity, Dto>, IAuditService<Context, Entity, Dto>
  where Context : AuditContext
  where Entity : AuditEntity
  where Dto : AuditDto
{
    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="repository"></param>
    /// <param name="mapper"></param>
    /// <param name="validator"></param>
    public AuditService(IRepository<Context, Entity> repository, IMapper mapper, IValidator<Dto> validator) : base(repository, mapper, validator)
    {
    }

    /// <summary>
    /// 构造函数 (使用全局映射器)
    /// </summary>
    /// <param name="repository"></param>
    /// <param name="validator"></param>
    public AuditService(IRepository<Context, Entity> repository, IValidator<Dto> validator) : base(repository, validator)
    {
    }

    /// <summary>
    /// 新增或修改
    /// </summary>
    /// <param name="keyValue"></param>
    /// <param name="dto"></param>
    /// <returns></returns>
    public virtual int AddOrUpdate(string keyValue, Dto dto)
    {
        // Null, empty or whitespace-only keys mean insert. On that path the dto's own Id is left
        // as it is.
        if (string.IsNullOrWhiteSpace(keyValue))
        {
            return Add(dto);
        }
        else
        {
            // A non-blank key overwrites the caller's dto.Id before the update, so the key
            // argument wins over any Id already in the dto.
            dto.Id = keyValue;
            return Update(dto);
        }
    }

    /// <summary>
    /// 异步 - 新增或修改
    /// </summary>
    /// <param name="keyValue"></param>
    /// <param name="dto"></param>
    /// <returns></returns>
    public virtual Task<int> AddOrUpdateAsync(string keyValue, Dto dto)
    {
        // Same split as AddOrUpdate: a blank key inserts, otherwise the key is copied into dto.Id
        // and the dto is updated.
        if (string.IsNullOrWhiteSpace(keyValue))
        {
            return AddAsync(dto);
        }
        else
        {
            dto.Id = keyValue;
            return UpdateAsync(dto);
        }
    }

    /// <summary>
    /// 批量启用
    /// </summary>
    /// <param name="keyValue"></param>
    /// <returns></returns>
    public virtual int Enable(string keyValue)
    {
        // Only rows whose Id equals keyValue are touched. An unknown key updates nothing and
        // returns 0.
        return SetEnable(e => e.Id == keyValue, true);
    }

    /// <summary>
    /// 异步 - 批量启用
    /// </summary>
    /// <param name="keyValue"></param>
    /// <returns></returns>
    public virtual Task<int> EnableAsync(string keyValue)
    {
        return SetEnableAsync(e => e.Id == keyValue, true);
    }

    /// <summary>
    /// 批量启用
    /// </summary>
    /// <param name="keyValues"></param>
    /// <returns></returns>
    public virtual int Enable(List<string> keyValues)
    {
        // Every key in the list is matched in one statement. Keys with no row are simply not
        // counted.
        return SetEnable(BuildKeyPredicate(keyValues), true);
    }

    /// <summary>
    /// 异步 - 批量启用
    /// </summary>
    /// <param name="keyValues"></param>
    /// <returns></returns>
    public virtual Task<int> EnableAsync(List<string> keyValues)
    {
        return SetEnableAsync(BuildKeyPredicate(keyValues), true);
    }

    /// <summary>
    /// 批量启用
    /// </summary>
    /// <param name="whereExpressionDto"></param>
    /// <returns></returns>
    public virtual int Enable(Expression<Func<Dto, bool>> whereExpressionDto)
    {
        return SetEnable(MapPredicate(whereExpressionDto), true);
    }

    /// <summary>
    /// 异步 - 批量启用
    /// </summary>
    /// <param name="whereExpressionDto"></param>
    /// <returns></returns>
    public virtual Task<int> EnableAsync(Expression<Func<Dto, bool>> whereExpressionDto)
    {
        return SetEnableAsync(MapPredicate(whereExpressionDto), true);
    }

    /// <summary>
    /// 批量禁用
    /// </summary>
    /// <param name="keyValue"></param>
    /// <returns></returns>
    public virtual int Disable(string keyValue)
    {
        return SetEnable(e => e.Id == keyValue, false);
    }

    /// <summary>
    /// 异步 - 批量禁用
    /// </summary>
    /// <param name="keyValue"></param>
    /// <returns></returns>
    public virtual Task<int> DisableAsync(string keyValue)
    {
        return SetEnableAsync(e => e.Id == keyValue, false);
    }

    /// <summary>
    /// 批量禁用
    /// </summary>
    /// <param name="keyValues"></param>
    /// <returns></returns>
    public virtual int Disable(List<string> keyValues)
    {
        return SetEnable(BuildKeyPredicate(keyValues), false);
    }

    /// <summary>
    /// 异步 - 批量禁用
    /// </summary>
    /// <param name="keyValues"></param>
    /// <returns></returns>
    public virtual Task<int> DisableAsync(List<string> keyValues)
    {
        return SetEnableAsync(BuildKeyPredicate(keyValues), false);
    }

    /// <summary>
    /// 批量禁用
    /// </summary>
    /// <param name="whereExpressionDto"></param>
    /// <returns></returns>
    public virtual int Disable(Expression<Func<Dto, bool>> whereExpressionDto)
    {
        return SetEnable(MapPredicate(whereExpressionDto), false);
    }

    /// <summary>
    /// 异步 - 批量禁用
    /// </summary>
    /// <param name="whereExpressionDto"></param>
    /// <returns></returns>
    public virtual Task<int> DisableAsync(Expression<Func<Dto, bool>> whereExpressionDto)
    {
        return SetEnableAsync(MapPredicate(whereExpressionDto), false);
    }

    /// <summary>
    /// 批量修改 是否可用
    /// </summary>
    /// <param name="predicate"></param>
    /// <param name="isEnable"></param>
    /// <returns></returns>
    private int SetEnable(Expression<Func<Entity, bool>> predicate, bool isEnable)
    {
        // One set-based UPDATE of IsEnable over all matching rows. No entity is loaded and no dto
        // is validated. The result is the repository's affected-row count.
        var count = Repository.ExecuteUpdate(predicate, setters => setters.SetProperty(entity => entity.IsEnable, isEnable));
        return count;
    }

    /// <summary>
    /// 异步 - 批量修改 是否可用
    /// </summary>
    /// <param name="predicate"></param>
    /// <param name="isEnable"></param>
    /// <returns></returns>
    private Task<int> SetEnableAsync(Expression<Func<Entity, bool>> predicate, bool isEnable)
    {
        // The task is returned unawaited. The update runs and its row count arrives when the
        // caller awaits.
        var count = Repository.ExecuteUpdateAsync(predicate, setters => setters.SetProperty(entity => entity.IsEnable, isEnable));
        return count;
    }

    /// <summary>
    /// 映射 Where 条件表达式
    /// </summary>
    /// <param name="whereExpressionDto"></param>
    /// <returns></returns>
    private static Expression<Func<Entity, bool>> MapPredicate(Expression<Func<Dto, bool>> whereExpressionDto)
    {
        // The Dto predicate is rewritten onto Entity through the static MapperHelper, not the
        // mapper given to the constructor. MapperHelper's configuration decides how Dto members
        // translate.
        var predicate = NETCore.Helpers.MapperHelper.Map<Expression<Func<Entity, bool>>>(whereExpressionDto);
        return predicate;
    }
}
