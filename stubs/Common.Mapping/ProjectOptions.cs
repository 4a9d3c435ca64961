// 替身: 代替制造商的 Common.Mapping 库中的 ProjectOptions / stand-in for the maker's Common.Mapping library: ProjectOptions
namespace Common.Mapping;

/// <summary>投影选项 / options of ProjectTo</summary>
public sealed class ProjectOptions
{
    #region Prop

    /// <summary>不投影的成员 / members left out of the projection</summary>
    internal HashSet<string> Names { get; } = new(StringComparer.Ordinal);

    #endregion

    #region Method

    /// <summary>不查询这些成员 / leave these members out of the query</summary>
    public ProjectOptions Ignore(params string[] memberNames)
    {
        Names.UnionWith(memberNames);
        return this;
    }

    #endregion
}
