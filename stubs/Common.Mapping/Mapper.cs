// 替身: 代替制造商的 Common.Mapping 库中的静态 Mapper / stand-in for the maker's Common.Mapping library: the static Mapper facade
using System.Collections;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.CompilerServices;
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Common.NETCore.Helpers;

namespace Common.Mapping;

/// <summary>
/// 全局对象映射 / static mapping facade over the application's AutoMapper profiles.
/// 成员都是扩展方法, 既可 Mapper.Map&lt;T&gt;(x) 也可 x.Map&lt;T&gt;() / every member is an extension method, so both forms bind.
/// </summary>
public static class Mapper
{
    #region Field

    /// <summary>类型对之间可复制的属性 / the copy delegates per (source, destination) type pair and values-only flag</summary>
    private static readonly ConcurrentDictionary<(Type, Type, bool), Action<object, object>> CopyActions = new();

    #endregion

    #region Prop

    /// <summary>应用的映射器 (与 MapperHelper 共用) / the application's mapper, shared with MapperHelper</summary>
    public static IMapper Instance
    {
        get => MapperHelper.Instance;
        set => MapperHelper.Instance = value;
    }

    #endregion

    #region Method

    /// <summary>
    /// 映射对象、列表或 Lambda 表达式 / maps an object, a list or a lambda expression to a new <typeparamref name="TDestination"/>;
    /// null 返回默认值 / null gives default.
    /// </summary>
    public static TDestination Map<TDestination>(this object? source, Action<MapOptions>? options = null)
    {
        if (source is null) return default!;

        var destination = MapperHelper.Map<TDestination>(source);
        if (options is null || destination is null) return destination;

        var mapOptions = new MapOptions();
        options(mapOptions);
        mapOptions.Apply(source, destination);
        return destination;
    }

    /// <summary>
    /// 浅复制同名属性到新对象 / shallow copy of the same-named public properties whose types fit into a new <typeparamref name="TDestination"/>
    /// (无需无参构造 / no parameterless constructor needed). 只复制值（值类型、字符串、数组），导航与集合保持新对象构造时的值 /
    /// only values are copied (value types, strings, arrays); navigations and collections keep what the new object was constructed with
    /// (callers such as the core's SnapshotHelper.CopyTask fill the copied collections themselves).
    /// </summary>
    public static TDestination CopyValues<TSource, TDestination>(this TSource source)
    {
        if (source is null) return default!;

        var destinationType = typeof(TDestination).IsAbstract || typeof(TDestination).IsInterface ? source.GetType() : typeof(TDestination);
        var destination = destinationType.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, Type.EmptyTypes) is null
            ? RuntimeHelpers.GetUninitializedObject(destinationType)
            : Activator.CreateInstance(destinationType, true)!;
        GetCopyAction(source.GetType(), destinationType, true)(source, destination);
        return (TDestination)destination;
    }

    /// <summary>
    /// 把源对象的同名属性赋给已有目标 / copies the same-named public properties of <paramref name="source"/> onto an existing <paramref name="target"/>;
    /// 用 Only 限定属性 / Only(...) restricts the copy to the named properties.
    /// </summary>
    public static void Assign<TTarget, TSource>(TTarget target, TSource source, Action<AssignOptions>? options = null)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(source);

        if (options is null)
        {
            GetCopyAction(source.GetType(), target.GetType())(source, target);
            return;
        }

        var assignOptions = new AssignOptions();
        options(assignOptions);
        foreach (var name in assignOptions.Names)
        {
            var sourceProperty = source.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance)
                                 ?? throw new InvalidOperationException($"'{source.GetType().Name}' has no property '{name}'.");
            var targetProperty = target.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance)
                                 ?? throw new InvalidOperationException($"'{target.GetType().Name}' has no property '{name}'.");
            if (!IsCopyable(sourceProperty, targetProperty))
            {
                throw new InvalidOperationException($"'{source.GetType().Name}.{name}' cannot be assigned to '{target.GetType().Name}.{name}'.");
            }

            targetProperty.SetValue(target, sourceProperty.GetValue(source));
        }
    }

    /// <summary>
    /// 按全局配置投影查询 / projects the query with the application's mapping configuration;
    /// Ignore(...) 去掉这些成员 (不查询) / Ignore(...) leaves these members out of the query.
    /// </summary>
    public static IQueryable<TDestination> ProjectTo<TDestination>(this IQueryable source, Action<ProjectOptions>? options = null)
    {
        var query = source.ProjectTo<TDestination>(Instance.ConfigurationProvider);
        if (options is null) return query;

        var projectOptions = new ProjectOptions();
        options(projectOptions);
        if (projectOptions.Names.Count == 0) return query;

        var expression = new IgnoreMemberVisitor(typeof(TDestination), projectOptions.Names).Visit(query.Expression);
        return query.Provider.CreateQuery<TDestination>(expression);
    }

    #endregion

    #region Private

    private static bool IsCopyable(PropertyInfo source, PropertyInfo target)
    {
        return source.CanRead && source.GetIndexParameters().Length == 0 && source.GetMethod!.IsPublic &&
               target.CanWrite && target.GetIndexParameters().Length == 0 && target.SetMethod!.IsPublic &&
               target.PropertyType.IsAssignableFrom(source.PropertyType);
    }

    private static Action<object, object> GetCopyAction(Type sourceType, Type destinationType, bool valuesOnly = false)
    {
        return CopyActions.GetOrAdd((sourceType, destinationType, valuesOnly), static key =>
        {
            var (sourceType, destinationType, valuesOnly) = key;
            var source = Expression.Parameter(typeof(object), "source");
            var destination = Expression.Parameter(typeof(object), "destination");
            var typedSource = Expression.Variable(sourceType, "typedSource");
            var typedDestination = Expression.Variable(destinationType, "typedDestination");
            var body = new List<Expression>
            {
                Expression.Assign(typedSource, Expression.Convert(source, sourceType)),
                Expression.Assign(typedDestination, Expression.Convert(destination, destinationType))
            };

            foreach (var sourceProperty in sourceType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                var targetProperty = destinationType.GetProperty(sourceProperty.Name, BindingFlags.Public | BindingFlags.Instance);
                if (targetProperty is null || !IsCopyable(sourceProperty, targetProperty)) continue;
                if (valuesOnly && !(sourceProperty.PropertyType.IsValueType || sourceProperty.PropertyType == typeof(string) || sourceProperty.PropertyType.IsArray)) continue;

                body.Add(Expression.Assign(
                    Expression.Property(typedDestination, targetProperty),
                    Expression.Convert(Expression.Property(typedSource, sourceProperty), targetProperty.PropertyType)));
            }

            var block = Expression.Block([typedSource, typedDestination], body);
            return Expression.Lambda<Action<object, object>>(block, source, destination).Compile();
        });
    }

    /// <summary>去掉投影中的成员绑定 / removes member bindings from the projection of the destination type</summary>
    private sealed class IgnoreMemberVisitor(Type destinationType, IReadOnlyCollection<string> names) : ExpressionVisitor
    {
        protected override Expression VisitMemberInit(MemberInitExpression node)
        {
            var visited = (MemberInitExpression)base.VisitMemberInit(node);
            if (visited.Type != destinationType) return visited;

            var bindings = visited.Bindings.Where(binding => !names.Contains(binding.Member.Name)).ToList();
            return bindings.Count == visited.Bindings.Count ? visited : visited.Update(visited.NewExpression, bindings);
        }
    }

    #endregion
}
