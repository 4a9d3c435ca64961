// 替身: 代替制造商的 Common.Frame 框架中的 FrameOption / stand-in for the maker's Common.Frame framework: FrameOption
namespace Common.Frame.Options;

/// <summary>
/// 框架选项 / frame options
/// </summary>
public class FrameOption
{
}
