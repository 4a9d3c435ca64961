// 替身: 代替制造商的 Common.NETCore 库中的 Extensions (字符串转换) / stand-in for the maker's Common.NETCore library: string conversion extensions
using System.ComponentModel;
using System.Globalization;

namespace Common.NETCore.Extensions;

/// <summary>字符串扩展 / string extensions</summary>
public static class StringExtension
{
    #region Method

    /// <summary>
    /// 转换为指定类型 (不变区域性) / converts the text to an instance of <paramref name="type"/> (invariant culture).
    /// 空文本对可空类型和引用类型返回 null / empty text gives null for nullable and reference types.
    /// </summary>
    public static object? ConvertTo(this string? value, Type type)
    {
        ArgumentNullException.ThrowIfNull(type);

        var underlyingType = Nullable.GetUnderlyingType(type);
        if (string.IsNullOrEmpty(value) && type != typeof(string))
        {
            if (underlyingType != null || !type.IsValueType)
            {
                return null;
            }

            throw new FormatException($"Empty value cannot be converted to '{type.FullName}'.");
        }

        var targetType = underlyingType ?? type;
        if (targetType == typeof(string) || targetType == typeof(object)) return value;
        if (targetType.IsEnum) return Enum.Parse(targetType, value!, true);
        if (typeof(IConvertible).IsAssignableFrom(targetType)) return Convert.ChangeType(value, targetType, CultureInfo.InvariantCulture);

        return TypeDescriptor.GetConverter(targetType).ConvertFromInvariantString(value!);
    }

    /// <summary>转换为整数, 无法转换时返回 0 / parses an integer; gives 0 when the text is not one</summary>
    public static int ToInt(this string? value)
    {
        return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var result) ? result : 0;
    }

    #endregion
}
