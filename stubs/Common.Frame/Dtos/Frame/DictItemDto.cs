// 替身: 代替制造商的 Common.Frame 框架中的字典项 DTO / stand-in for the maker's Common.Frame framework: dictionary item DTO
using Common.Service.Dtos;

namespace Common.Frame.Dtos.Frame;

/// <summary>
/// 字典项 / dictionary item
/// </summary>
public class DictItemDto : AuditDto
{
    /// <summary>
    /// 所属字典 / the dictionary it belongs to
    /// </summary>
    public DictDto? Dict { get; set; }

    /// <summary>
    /// 编码 / code
    /// </summary>
    public string? Code { get; set; }

    /// <summary>
    /// 值 / value
    /// </summary>
    public int Value { get; set; }

    /// <summary>
    /// 名称 / name
    /// </summary>
    public string? Name { get; set; }

    /// <summary>
    /// 参数 / parameter
    /// </summary>
    public string? Param { get; set; }
}
