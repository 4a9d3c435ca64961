/*
 * Extends the base service contract for audited types with add-or-update by key and with enable
 * and disable calls. Each call comes in sync and async form and picks its targets by one key, a
 * key list or a Dto predicate. The constraints to AuditContext, AuditEntity and AuditDto tie these
 * calls to types that carry IsEnable and the audit stamps.
 */
using System.Linq.Expressions;
using Common.Service.Contexts;
using Common.Service.Dtos;
using Common.Service.Entities;

namespace Common.Service.Services.Interfaces;

public interface IAuditService<Context, Entity, Dto> : IBaseService<Context, Entity, Dto>
    where Context : AuditContext
    where Entity : AuditEntity
    where Dto : AuditDto
{
    #region Method

    public int AddOrUpdate(string keyValue, Dto dto);
    public Task<int> AddOrUpdateAsync(string keyValue, Dto dto);

    public int Enable(string keyValue);
    public Task<int> EnableAsync(string keyValue);

    public int Enable(List<string> keyValues);
    public Task<int> EnableAsync(List<string> keyValues);

    public int Enable(Expression<Func<Dto, bool>> whereExpressionDto);
    public Task<int> EnableAsync(Expression<Func<Dto, bool>> whereExpressionDto);

    public int Disable(string keyValue);
    public Task<int> DisableAsync(string keyValue);

    public int Disable(List<string> keyValues);
    public Task<int> DisableAsync(List<string> keyValues);

    public int Disable(Expression<Func<Dto, bool>> whereExpressionDto);
    public Task<int> DisableAsync(Expression<Func<Dto, bool>> whereExpressionDto);

    #endregion
}
