// 替身: 代替制造商的 Common.Frame 框架中的配置 DTO / stand-in for the maker's Common.Frame framework: configuration DTO
using Common.Service.Dtos;

namespace Common.Frame.Dtos.Frame;

/// <summary>
/// 配置项（调用方只用到类型）/ configuration entry (callers use the type only)
/// </summary>
public class ConfigDto : AuditDto
{
}
