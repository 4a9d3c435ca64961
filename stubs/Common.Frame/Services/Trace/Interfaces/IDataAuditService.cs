// 替身: 代替制造商的 Common.Frame 框架中的数据审计日志服务 / stand-in for the maker's Common.Frame framework: data audit log service
namespace Common.Frame.Services.Trace.Interfaces;

/// <summary>
/// 数据审计日志 / data audit log
/// </summary>
public interface IDataAuditService
{
    /// <summary>
    /// 删除早于 day 天的数据审计日志 / deletes the data audit log older than <paramref name="day"/> days
    /// </summary>
    /// <returns>删除行数 / rows deleted</returns>
    Task<int> DeleteDayAsync(double day = 30, CancellationToken cancellationToken = default);
}
