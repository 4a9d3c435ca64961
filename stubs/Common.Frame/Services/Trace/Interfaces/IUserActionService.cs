// 替身: 代替制造商的 Common.Frame 框架中的用户操作日志服务 / stand-in for the maker's Common.Frame framework: user action log service
namespace Common.Frame.Services.Trace.Interfaces;

/// <summary>
/// 用户操作日志 / user action log
/// </summary>
public interface IUserActionService
{
    /// <summary>
    /// 删除早于 day 天的用户操作日志 / deletes the user action log older than <paramref name="day"/> days
    /// </summary>
    /// <returns>删除行数 / rows deleted</returns>
    Task<int> DeleteDayAsync(double day = 30, CancellationToken cancellationToken = default);
}
