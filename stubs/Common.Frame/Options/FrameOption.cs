// 替身: 代替制造商的 Common.Frame 框架中的 FrameOption / stand-in for the maker's Common.Frame framework: FrameOption
namespace Common.Frame.Options;

/// <summary>
/// 框架选项 / frame options
/// </summary>
public class FrameOption
{
    /// <summary>
    /// 数据库连接字符串；为空时读取 ConnectionStrings:{应用名} / connection string; when empty, ConnectionStrings:{app name} is read
    /// </summary>
    public string? ConnectionString { get; set; }
}
