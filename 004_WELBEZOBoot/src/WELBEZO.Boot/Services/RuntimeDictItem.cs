namespace WELBEZO.Boot.Services;

/// <summary>
/// 运行时字典项 / Runtime dictionary item.
/// </summary>
/// <param name="DictCode">字典编码 / Dictionary code</param>
/// <param name="Code">字典项编号 / Item code</param>
/// <param name="Value">字典项值 / Item value</param>
/// <param name="Name">字典项名称 / Item name</param>
/// <param name="Param">字典项参数 / Item parameter</param>
public sealed record RuntimeDictItem(string DictCode, string Code, int Value, string? Name, string? Param);
