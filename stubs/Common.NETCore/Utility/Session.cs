// 替身: 代替制造商的 Common.NETCore 库中的 Utility.Session / stand-in for the maker's Common.NETCore library: Utility.Session
namespace Common.NETCore.Utility;

/// <summary>会话 / the session the audit columns read the user from</summary>
public static class Session
{
    #region Prop

    /// <summary>会话配置 / session configuration</summary>
    public static SessionConfig Config { get; } = new();

    #endregion
}

/// <summary>会话配置 / session configuration</summary>
public sealed class SessionConfig
{
    #region Field

    /// <summary>没有登录用户时的用户 (服务本身) / the user when nobody is signed in: the service itself</summary>
    private readonly SessionUser _system = new() { Id = "system" };

    #endregion

    #region Method

    /// <summary>当前用户, 从不为空 / the current user, never null (it runs in every audit constructor)</summary>
    public SessionUser User() => _system;

    #endregion
}

/// <summary>会话用户 / session user</summary>
public sealed class SessionUser
{
    #region Prop

    /// <summary>用户 Id / user id</summary>
    public string? Id { get; set; }

    #endregion
}
