// 替身: 代替制造商的 Common.NETCore 库中的 Guard / stand-in for the maker's Common.NETCore library: Guard
namespace Common.NETCore;

/// <summary>参数检查 / argument checks</summary>
public static class Guard
{
    #region Method

    /// <summary>值为空时抛出异常, 否则返回该值 / throws ArgumentNullException when the value is null, else returns it</summary>
    public static T NotNull<T>(T? value, string parameterName) where T : class
    {
        return value ?? throw new ArgumentNullException(parameterName);
    }

    #endregion
}
