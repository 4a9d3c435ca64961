/*
 * Maps standby entities to data_standby; it mirrors the charge mapping, with a required unique
 * code, a required state and an optional node link.
 */
using Common.Service.Entities.Types;
using WELBEZO.Data.Entities.Data;
using WELBEZO.Data.Entities.Base;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace WELBEZO.Data.Entities.Data.Types;

/// ＜summary＞
/// 节点-待命 实体类型配置
/// ＜/summary＞
public class StandbyEntityType : AuditEntityType<StandbyEntity>
{
    /// ＜summary＞
    /// 配置
    /// ＜/summary＞
    public override void Configure(EntityTypeBuilder<StandbyEntity> builder)
    {
        base.Configure(builder);

        builder.ToTable("data_standby");

        // Left optional so a standby can outlive its node; a required column would conflict with
        // clearing it on delete.
        builder.Property(e => e.NodeId)
            .HasColumnName("node_id")
            .HasColumnType("varchar(50)");

        builder.Property(e => e.Code)
            .HasColumnName("code")
            .HasColumnType("varchar(50)")
            .IsRequired();

        builder.Property(e => e.Name)
            .HasColumnName("name")
            .HasColumnType("varchar(50)");

        builder.Property(e => e.State)
            .HasColumnName("state")
            .HasColumnType("varchar(50)")
            .IsRequired();

        // When a node is deleted its standby rows stay, with node_id set to null, so the
        // car-to-standby links pointing at those standbys remain as well.
        builder.HasOne(e => e.Node)
            .WithMany(e => e.Standbys)
            .HasForeignKey(e => e.NodeId)
            .OnDelete(DeleteBehavior.SetNull);

        builder.HasIndex(e => e.NodeId);
        builder.HasIndex(e => e.Code).IsUnique();
    }
}
