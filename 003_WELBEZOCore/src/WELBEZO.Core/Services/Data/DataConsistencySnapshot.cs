namespace WELBEZO.Core.Services.Data;

/// <summary>
/// 数据一致性校验快照。
/// </summary>
/// <param name="IsConsistent">是否通过数据一致性校验。</param>
/// <param name="ErrorCount">未通过的一致性规则数量。</param>
/// <param name="CheckedEntityCount">本次校验执行的实体类型数量。</param>
/// <param name="FirstError">第一条一致性错误；校验通过时为空字符串。</param>
public readonly record struct DataConsistencySnapshot(
    bool IsConsistent,
    int ErrorCount,
    int CheckedEntityCount,
    string FirstError)
{
    /// <summary>
    /// 通过状态的默认快照。
    /// </summary>
    public static DataConsistencySnapshot Empty { get; } = new(true, 0, 0, string.Empty);
}
