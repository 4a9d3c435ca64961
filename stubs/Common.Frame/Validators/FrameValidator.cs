// 替身: 代替制造商的 Common.Frame 框架中的默认验证器 / stand-in for the maker's Common.Frame framework: default validator
using FluentValidation;

namespace Common.Frame.Validators;

/// <summary>
/// 没有专用验证器的 DTO 使用的空验证器 / the empty validator of DTOs that have no validator of their own
/// </summary>
public class FrameValidator<T> : AbstractValidator<T>
{
}
