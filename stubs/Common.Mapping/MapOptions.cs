// 替身: 代替制造商的 Common.Mapping 库中的 MapOptions / stand-in for the maker's Common.Mapping library: MapOptions
using System.Collections;

namespace Common.Mapping;

/// <summary>映射选项 (可链式调用) / options of one Map call, fluent</summary>
public sealed class MapOptions
{
    #region Field

    private readonly List<IMapConfig> _configs = [];

    #endregion

    #region Method

    /// <summary>
    /// 源为 null 的成员覆盖目标 / null source members overwrite the destination.
    /// Map 总是新建目标对象, AutoMapper 本就把 null 成员写入新对象, 因此无需更多处理 /
    /// Map always creates the destination and AutoMapper already writes null members into new objects, so nothing more is done.
    /// </summary>
    public MapOptions OverwriteNulls() => this;

    /// <summary>为一对类型追加映射规则 / adds rules for mapping <typeparamref name="TSource"/> to <typeparamref name="TDestination"/></summary>
    public MapOptions Configure<TSource, TDestination>(Action<MapConfig<TSource, TDestination>> configure)
    {
        var config = new MapConfig<TSource, TDestination>();
        configure(config);
        _configs.Add(config);
        return this;
    }

    /// <summary>对映射结果应用规则 (列表逐项) / applies the rules to the mapped result, item by item for lists</summary>
    internal void Apply(object source, object destination)
    {
        if (_configs.Count == 0) return;

        if (source is IEnumerable sources and not string && destination is IEnumerable destinations and not string)
        {
            using var destinationItems = destinations.Cast<object?>().GetEnumerator();
            foreach (var item in sources)
            {
                if (!destinationItems.MoveNext()) break;
                if (item is not null && destinationItems.Current is not null) ApplyItem(item, destinationItems.Current);
            }

            return;
        }

        ApplyItem(source, destination);
    }

    private void ApplyItem(object source, object destination)
    {
        foreach (var config in _configs)
        {
            config.Apply(source, destination);
        }
    }

    #endregion
}
