/*
 * Maps node states to state_node_state and ties each one to its parent state and to a single node
 * position. Deleting a state cascades to its node states. Deleting a node state cascades to its
 * position row, which holds the NodeStateId foreign key.
 */
using Common.Service.Entities.Types;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace WELBEZO.Data.Entities.State.Types;

// Entity Framework 实体配置类

public class NodeStateEntityType : AuditEntityType<NodeStateEntity>
{
    public override void Configure(EntityTypeBuilder<NodeStateEntity> builder)
    {
        base.Configure(builder);
        builder.ToTable("state_node_state");
        builder.Property(e => e.StateId).HasColumnName("state_id").HasColumnType("varchar(50)").IsRequired();
        builder.Property(e => e.NodeId).HasColumnName("node_id").HasColumnType("varchar(50)").IsRequired();
        // SequenceId is stored as int4, so a value is limited to the 32-bit signed range.
        builder.Property(e => e.SequenceId).HasColumnName("sequence_id").HasColumnType("int4").IsRequired();
        builder.Property(e => e.NodeDescription).HasColumnName("node_description").HasColumnType("text");
        builder.Property(e => e.Released).HasColumnName("released").HasColumnType("bool").IsRequired();
        // 一对多 关系绑定，删除状态时级联删除相关节点信息
        builder.HasOne(e => e.State).WithMany(e => e.NodeStates).HasForeignKey(e => e.StateId).OnDelete(DeleteBehavior.Cascade);
        // 一对一 关系绑定，删除节点状态时级联删除相关位置信息
        builder.HasOne(e => e.NodePosition).WithOne(e => e.NodeState).HasForeignKey<NodePositionEntity>(e => e.NodeStateId).OnDelete(DeleteBehavior.Cascade);
        // These are separate single-column indexes, each serving lookups on one key. The StateId
        // index also supports the cascade from state deletion.
        builder.HasIndex(p => p.StateId);
        builder.HasIndex(p => p.NodeId);
        builder.HasIndex(p => p.SequenceId);
    }
}
