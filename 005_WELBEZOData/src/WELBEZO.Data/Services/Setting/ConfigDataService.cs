/*
 * Reads and writes a settings DTO as rows of a code/value table, one row for each property in
 * ConfigDataDto.Properties, with the property name as the code. Reading sets only the properties
 * that have a stored non-null value and returns the normalized DTO. Saving validates the DTO
 * first, updates the rows that exist, adds the missing ones, and writes them all in one
 * SaveChanges call.
 */
using System.Reflection;
using Common.Frame.Contexts;
using Common.Frame.Entities;
using WELBEZO.Data.Dtos.Setting;
using WELBEZO.Data.Services.Setting.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace WELBEZO.Data.Services.Setting;

/// <summary>
/// 系统配置参数服务：每个 ConfigDataDto 属性存为框架配置表的一行（Code = 属性名）/
/// system settings: each ConfigDataDto property is one row of the framework's config store (Code = property name)
/// </summary>
public class ConfigDataService(FrameContext context) : IConfigDataService
{
    #region 方法

    /// <inheritdoc />
    public async Task<ConfigDataDto> GetAsync(CancellationToken cancellationToken = default)
    {
        string[] codes = [.. ConfigDataDto.Properties.Select(property => property.Name)];
        Dictionary<string, string?> values = await context.Set<ConfigEntity>()
            .AsNoTracking()
            .Where(e => codes.Contains(e.Code))
            .ToDictionaryAsync(e => e.Code, e => e.Value, cancellationToken).ConfigureAwait(false);
        ConfigDataDto dto = new();
        foreach (PropertyInfo property in ConfigDataDto.Properties)
        {
            // A missing row or a null stored value leaves the property at its DTO default rather
            // than setting it to null, before Normalize runs.
            if (values.TryGetValue(property.Name, out string? value) && value is not null)
            {
                property.SetValue(dto, value);
            }
        }
        return dto.Normalize();
    }

    /// <inheritdoc />
    public async Task<int> SaveAsync(ConfigDataDto dto, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(dto);
        dto.Validate();
        string[] codes = [.. ConfigDataDto.Properties.Select(property => property.Name)];
        Dictionary<string, ConfigEntity> entities = await context.Set<ConfigEntity>()
            .Where(e => codes.Contains(e.Code))
            .ToDictionaryAsync(e => e.Code, cancellationToken).ConfigureAwait(false);
        foreach (PropertyInfo property in ConfigDataDto.Properties)
        {
            // The cast requires every listed property to be a string; any other property type
            // throws InvalidCastException during the save.
            string value = (string)property.GetValue(dto)!;
            if (entities.TryGetValue(property.Name, out ConfigEntity? entity))
            {
                entity.Value = value;
            }
            else
            {
                // A new row uses the property name both as Code, which later lookups match on, and
                // as Name.
                context.Set<ConfigEntity>().Add(new ConfigEntity { Code = property.Name, Name = property.Name, Value = value });
            }
        }
        return await context.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
    }

    #endregion
}
