/*
 * Keeps the configuration as a RuntimeConfig reference that readers get through a volatile read
 * and setters replace as a whole under the write lock.
 */
using System.Collections.Immutable;
using Common.Frame.Dtos.Frame;
using WELBEZO.Core.Extensions;
using WELBEZO.Core.Helpers;
using WELBEZO.Core.Utility;
using WELBEZO.Data.Dtos.Setting;

namespace WELBEZO.Core.Services;

public partial class CoreService
{
    private RuntimeConfig _runtimeConfig = new(new ConfigDataDto());
    public int LockCount { get; set; } = 4;
    public List<ConfigDto> Configs { get; set; } = [];

    public ConfigDataDto ConfigData
    {
        get => RuntimeConfig.Source;
        // Null is rejected, and normalizing and wrapping happen before the lock, so the lock
        // guards only the reference swap.
        set { ArgumentNullException.ThrowIfNull(value); RuntimeConfig config = new(value.Normalize()); WriteLock(() => System.Threading.Volatile.Write(ref _runtimeConfig, config)); }
    }
    internal RuntimeConfig RuntimeConfig => System.Threading.Volatile.Read(ref _runtimeConfig);
}
