// 替身: 代替制造商的 Common.NETCore 库中的 Helpers.MapperHelper / stand-in for the maker's Common.NETCore library: Helpers.MapperHelper
using System.Collections;
using System.Linq.Expressions;
using AutoMapper;

namespace Common.NETCore.Helpers;

/// <summary>
/// 全局对象映射 / static mapping facade over the application's AutoMapper <see cref="IMapper"/>;
/// 也映射 Lambda 表达式 (如 Dto 条件 → Entity 条件) / also maps lambda expressions, e.g. a Dto predicate to an Entity predicate.
/// </summary>
public static class MapperHelper
{
    #region Prop

    private static IMapper? _instance;

    /// <summary>应用的映射器 (启动时设置) / the application's mapper, set at start-up</summary>
    public static IMapper Instance
    {
        get => _instance ?? throw new InvalidOperationException("The mapper is not configured: set MapperHelper.Instance (or Common.Mapping.Mapper.Instance) at start-up.");
        set => _instance = value ?? throw new ArgumentNullException(nameof(value));
    }

    #endregion

    #region Method

    /// <summary>映射对象或 Lambda 表达式; null 返回默认值 / maps an object or a lambda expression; null gives default</summary>
    public static TDestination Map<TDestination>(object? source)
    {
        if (source is null) return default!;

        if (source is LambdaExpression lambda && typeof(LambdaExpression).IsAssignableFrom(typeof(TDestination)))
        {
            return (TDestination)(object)ExpressionMapper.Map(lambda, typeof(TDestination));
        }

        return Instance.Map<TDestination>(source);
    }

    /// <summary>逐项映射列表; null 返回空列表 / maps every item of a sequence; null gives an empty list</summary>
    public static List<TDestination> MapList<TDestination>(IEnumerable? source)
    {
        var result = new List<TDestination>();
        if (source is null) return result;

        foreach (var item in source)
        {
            result.Add(Map<TDestination>(item));
        }

        return result;
    }

    #endregion
}
