/*
 * Maps AgvPositionEntity onto state_agv_position after the shared audit mapping from
 * base.Configure. Pose and score values get float8 columns, and the map fields get varchar or text
 * columns.
 */
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace WELBEZO.Data.Entities.State.Types;

/// <summary>
/// AGV 位置信息（state.agvPosition）数据库类型配置;
/// </summary>
public class AgvPositionEntityType : AuditEntityType<AgvPositionEntity>
{
    public override void Configure(EntityTypeBuilder<AgvPositionEntity> builder)
    {
        base.Configure(builder);

        builder.ToTable("state_agv_position");

        builder.Property(e => e.StateId).HasColumnName("state_id").HasColumnType("varchar(50)").IsRequired();
        // This column keeps the camelCase name positionInitialized, unlike the snake_case names
        // around it, so raw SQL must use it exactly as written.
        builder.Property(e => e.PositionInitialized).HasColumnName("positionInitialized").HasColumnType("bool").IsRequired();
        // Columns without IsRequired still map non-nullable doubles, so EF Core treats them as
        // required by convention.
        builder.Property(e => e.LocalizationScore).HasColumnName("localization_score").HasColumnType("float8");
        builder.Property(e => e.DeviationRange).HasColumnName("deviation_range").HasColumnType("float8");
        builder.Property(e => e.X).HasColumnName("x").HasColumnType("float8").IsRequired();
        builder.Property(e => e.Y).HasColumnName("y").HasColumnType("float8").IsRequired();
        builder.Property(e => e.Theta).HasColumnName("theta").HasColumnType("float8");
        builder.Property(e => e.MapId).HasColumnName("map_id").HasColumnType("varchar(50)").IsRequired();
        builder.Property(e => e.MapDescription).HasColumnName("map_description").HasColumnType("text");

        // The unique index allows at most one position row per state, which matches the single
        // AgvPosition navigation on StateEntity.
        builder.HasIndex(e => e.StateId).IsUnique();
    }
}
