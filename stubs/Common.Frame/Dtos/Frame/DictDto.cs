// 替身: 代替制造商的 Common.Frame 框架中的字典 DTO / stand-in for the maker's Common.Frame framework: dictionary DTO
using Common.Service.Dtos;

namespace Common.Frame.Dtos.Frame;

/// <summary>
/// 字典 / dictionary
/// </summary>
public class DictDto : AuditDto
{
    /// <summary>
    /// 编码 / code
    /// </summary>
    public string? Code { get; set; }
}
