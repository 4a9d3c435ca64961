// 替身: 代替制造商的 Common.Frame 框架中的配置表 / stand-in for the maker's Common.Frame framework: the config store
// (written for WELBEZO.Data's ConfigDataService, which keeps one row per ConfigDataDto property: Code = name, Value = text)
using Common.Service.Entities;
using Common.Service.Entities.Types;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace Common.Frame.Entities;

/// <summary>
/// 配置项实体 / configuration entry
/// </summary>
public class ConfigEntity : AuditEntity
{
    /// <summary>编码 / code (unique)</summary>
    public required string Code { get; set; }

    /// <summary>名称 / name</summary>
    public string? Name { get; set; }

    /// <summary>值 / value</summary>
    public string? Value { get; set; }
}

/// <summary>
/// 配置项实体配置 / EF configuration of ConfigEntity
/// </summary>
public class ConfigEntityType : AuditEntityType<ConfigEntity>
{
    /// <summary>
    /// 配置表名、列名 / table and columns
    /// </summary>
    public override void Configure(EntityTypeBuilder<ConfigEntity> builder)
    {
        base.Configure(builder);
        builder.ToTable("frame_config");
        builder.Property(e => e.Code).HasColumnName("code").HasColumnType("varchar(100)").IsRequired();
        builder.Property(e => e.Name).HasColumnName("name").HasColumnType("varchar(100)");
        builder.Property(e => e.Value).HasColumnName("value").HasColumnType("text");
        builder.HasIndex(e => e.Code).IsUnique();
    }
}
