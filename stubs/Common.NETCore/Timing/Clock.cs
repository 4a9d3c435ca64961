// 替身: 代替制造商的 Common.NETCore 库中的 Timing.Clock / stand-in for the maker's Common.NETCore library: Timing.Clock
namespace Common.NETCore.Timing;

/// <summary>时钟 / the clock the application reads</summary>
public static class Clock
{
    #region Prop

    /// <summary>当前本地时间 (与审计字段同一时钟) / the local time now (the same clock as the audit columns)</summary>
    public static DateTime Now => DateTime.Now;

    #endregion
}
