/*
 * Maps ActionParameterEntity to the factsheet_action_parameter table in Entity Framework Core. It
 * sets column names and types and the required columns. It also adds a foreign key to the owning
 * AgvActionEntity with cascade delete, plus an index on that key for finding the parameters of one
 * action.
 */
using Common.Service.Entities.Types;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
namespace WELBEZO.Data.Entities.Factsheet.Types;

/// <summary>
/// IEntityTypeConfiguration 参数
/// </summary>
public class ActionParameterEntityType : AuditEntityType<ActionParameterEntity>
{
    public override void Configure(EntityTypeBuilder<ActionParameterEntity> builder)
    {
        // The shared AuditEntityType mapping runs first, and the settings below apply after it, so
        // they win wherever both configure the same property.
        base.Configure(builder);

        // 配置表名、属性类型和长度和列名
        builder.ToTable("factsheet_action_parameter");

        builder.Property(e => e.AgvActionId)
            .HasColumnName("Agv_Action_Id")
            .HasColumnType("varchar(50)")
            .IsRequired();

        // Column names mix styles: Key and Description keep the property name as-is, while the
        // others use underscore names such as Agv_Action_Id.
        builder.Property(e => e.Key)
            .HasColumnName(nameof(ActionParameterEntity.Key))
            .HasColumnType("varchar(50)")
            .IsRequired();

        builder.Property(e => e.ValueDataType)
            .HasColumnName("Value_Data_Type")
            .HasColumnType("varchar(50)")
            .IsRequired();

        builder.Property(e => e.Description)
            .HasColumnName(nameof(ActionParameterEntity.Description))
            .HasColumnType("text");

        builder.Property(e => e.IsOptional)
            .HasColumnName("Is_Optional")
            .HasColumnType("bool");

        // 一对 多  动作-参数
        builder.HasOne(e => e.AgvAction)
            .WithMany(c => c.ActionParameters)
            .HasForeignKey(e => e.AgvActionId)
            .OnDelete(DeleteBehavior.Cascade);

        // 索引
        builder.HasIndex(e => e.AgvActionId);
    }
}
