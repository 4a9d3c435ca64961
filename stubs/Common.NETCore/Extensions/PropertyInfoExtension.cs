// 替身: 代替制造商的 Common.NETCore 库中的 Extensions (属性读取器) / stand-in for the maker's Common.NETCore library: property getter extensions
using System.Linq.Expressions;
using System.Reflection;

namespace Common.NETCore.Extensions;

/// <summary>属性扩展 / PropertyInfo extensions</summary>
public static class PropertyInfoExtension
{
    #region Method

    /// <summary>编译属性读取器 (返回装箱值) / compiles a getter of the property that returns the boxed value</summary>
    public static Func<T, object> GetValueGetter<T>(this PropertyInfo propertyInfo)
    {
        ArgumentNullException.ThrowIfNull(propertyInfo);

        var parameter = Expression.Parameter(typeof(T), "instance");
        Expression instance = propertyInfo.DeclaringType == typeof(T) || propertyInfo.DeclaringType == null
            ? parameter
            : Expression.Convert(parameter, propertyInfo.DeclaringType);
        var body = Expression.Convert(Expression.Property(instance, propertyInfo), typeof(object));
        return Expression.Lambda<Func<T, object>>(body, parameter).Compile();
    }

    #endregion
}
