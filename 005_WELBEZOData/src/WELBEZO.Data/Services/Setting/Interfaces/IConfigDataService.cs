using WELBEZO.Data.Dtos.Setting;

namespace WELBEZO.Data.Services.Setting.Interfaces;

/// <summary>
/// 系统配置参数服务接口 / reads and saves the system settings (ConfigDataDto) in the framework's config store
/// </summary>
public interface IConfigDataService
{
    /// <summary>异步读取配置参数 / read the settings (missing keys keep their defaults)</summary>
    Task<ConfigDataDto> GetAsync(CancellationToken cancellationToken = default);

    /// <summary>异步校验并保存配置参数 / validate and save the settings</summary>
    Task<int> SaveAsync(ConfigDataDto dto, CancellationToken cancellationToken = default);
}
