// 替身: 代替制造商的 Common.Mapping 库中的 AssignOptions / stand-in for the maker's Common.Mapping library: AssignOptions
namespace Common.Mapping;

/// <summary>赋值选项 / options of Mapper.Assign</summary>
public sealed class AssignOptions
{
    #region Prop

    /// <summary>只赋这些属性 / the only properties to assign</summary>
    internal List<string> Names { get; } = [];

    #endregion

    #region Method

    /// <summary>只赋指定属性 / assign only the named properties</summary>
    public AssignOptions Only(params string[] propertyNames)
    {
        Names.AddRange(propertyNames);
        return this;
    }

    #endregion
}
