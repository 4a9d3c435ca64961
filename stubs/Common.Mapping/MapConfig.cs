// 替身: 代替制造商的 Common.Mapping 库中的 MapConfig / stand-in for the maker's Common.Mapping library: MapConfig
using System.Linq.Expressions;
using System.Reflection;
using Common.NETCore.Helpers;

namespace Common.Mapping;

/// <summary>一对类型的映射规则 / mapping rules of one type pair</summary>
internal interface IMapConfig
{
    void Apply(object source, object destination);
}

/// <summary>一对类型的映射规则 / mapping rules for <typeparamref name="TSource"/> → <typeparamref name="TDestination"/></summary>
public sealed class MapConfig<TSource, TDestination> : IMapConfig
{
    #region Field

    private readonly List<Action<TSource, TDestination>> _rules = [];

    #endregion

    #region Method

    /// <summary>
    /// 跨过关联实体映射集合 / fills a destination collection through a join entity:
    /// destination.Items = map(source.Joins.Select(joinTarget)), e.g. Zone.Nodes from ZoneEntity.ZoneNodes[].Node.
    /// </summary>
    public MapConfig<TSource, TDestination> Bridge<TItem, TJoin, TTarget>(
        Expression<Func<TDestination, IEnumerable<TItem>>> destinationMember,
        Expression<Func<TSource, IEnumerable<TJoin>>> joinMember,
        Expression<Func<TJoin, TTarget>> joinTarget)
    {
        var body = destinationMember.Body is UnaryExpression { NodeType: ExpressionType.Convert } unary ? unary.Operand : destinationMember.Body;
        var property = (body as MemberExpression)?.Member as PropertyInfo
                       ?? throw new ArgumentException("Destination member must be a property.", nameof(destinationMember));
        var joins = joinMember.Compile();
        var target = joinTarget.Compile();

        _rules.Add((source, destination) =>
        {
            var targets = (joins(source) ?? []).Select(target).Where(item => item is not null).ToList();
            property.SetValue(destination, MapperHelper.Map<List<TItem>>(targets));
        });
        return this;
    }

    void IMapConfig.Apply(object source, object destination)
    {
        if (source is not TSource typedSource || destination is not TDestination typedDestination) return;

        foreach (var rule in _rules) rule(typedSource, typedDestination);
    }

    #endregion
}
