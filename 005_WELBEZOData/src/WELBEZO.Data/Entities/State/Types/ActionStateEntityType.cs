/*
 * Maps ActionStateEntity onto the state_action_state table. base.Configure applies the shared
 * audit mapping first, each property then gets a snake_case varchar(50) column, and each row is
 * tied to its parent StateEntity.
 */
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace WELBEZO.Data.Entities.State.Types;

/// <summary>
/// 动作状态信息（order.actionState）数据库类型配置;
/// </summary>
public class ActionStateEntityType : AuditEntityType<ActionStateEntity>
{
    public override void Configure(EntityTypeBuilder<ActionStateEntity> builder)
    {
        base.Configure(builder);

        builder.ToTable("state_action_state");

        builder.Property(e => e.StateId).HasColumnName("state_id").HasColumnType("varchar(50)").IsRequired();
        builder.Property(e => e.ActionId).HasColumnName("action_id").HasColumnType("varchar(50)").IsRequired();
        builder.Property(e => e.ActionType).HasColumnName("action_type").HasColumnType("varchar(50)");
        builder.Property(e => e.ActionDescription).HasColumnName("action_description").HasColumnType("varchar(50)");
        builder.Property(e => e.ActionStatus).HasColumnName("action_status").HasColumnType("varchar(50)").IsRequired();
        builder.Property(e => e.ResultDescription).HasColumnName("result_description").HasColumnType("varchar(50)");

        // Many action states belong to one StateEntity through StateId and fill its ActionStates
        // collection. Deleting a state row cascades to all of its action states.
        builder.HasOne(e => e.State)
            .WithMany(e => e.ActionStates)
            .HasForeignKey(e => e.StateId)
            .OnDelete(DeleteBehavior.Cascade);

        // Both indexes are non-unique, because a state holds many action rows and ActionId has no
        // uniqueness constraint.
        builder.HasIndex(p => p.StateId);

        builder.HasIndex(p => p.ActionId);
    }
}
