// 替身: 代替制造商的 Common.Frame 框架中的日志服务实现 / stand-in for the maker's Common.Frame framework: trace log services
using Common.Frame.Services.Trace.Interfaces;

namespace Common.Frame.Services.Trace;

/// <summary>
/// 用户操作日志：本替身不记录用户操作（没有该表），故无可删除 / user action log: this stand-in keeps no user action table, so nothing is deleted
/// </summary>
public class UserActionService : IUserActionService
{
    /// <inheritdoc />
    public Task<int> DeleteDayAsync(double day = 30, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(0);
    }
}

/// <summary>
/// 数据审计日志：审计只写实体的审计列（AuditInterceptor），没有日志表，故无可删除 /
/// data audit log: auditing only stamps the entities' audit columns (AuditInterceptor); there is no log table, so nothing is deleted
/// </summary>
public class DataAuditService : IDataAuditService
{
    /// <inheritdoc />
    public Task<int> DeleteDayAsync(double day = 30, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(0);
    }
}
