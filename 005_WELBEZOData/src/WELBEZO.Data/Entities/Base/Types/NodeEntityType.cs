/*
 * Maps NodeEntity to base_node. A node row holds its kind, type, code and name, a lock flag, and
 * occupancy state with the occupying car and enter and leave timestamps. It also carries sequence,
 * description, released and rule fields. Code and node_id each carry a unique index, and the node
 * has a one-to-one link to NodePositionEntity.
 */
using Common.Service.Entities.Types;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore;

namespace WELBEZO.Data.Entities.Base.Types
{
    /// <summary>
    /// IEntityTypeConfiguration 节点配置类 / EF configuration of NodeEntity
    /// </summary>
    public class NodeEntityType : AuditEntityType<NodeEntity>
    {
        /// <summary>
        /// 配置表名、列名和关系 / configure table, columns and relations
        /// </summary>
        public override void Configure(EntityTypeBuilder<NodeEntity> builder)
        {
            base.Configure(builder);
            builder.ToTable("base_node");
            builder.Property(e => e.Kind).HasColumnName("kind").HasColumnType("varchar(50)").IsRequired();
            builder.Property(e => e.Type).HasColumnName("type").HasColumnType("varchar(50)").IsRequired();
            builder.Property(e => e.Code).HasColumnName("code").HasColumnType("varchar(50)").IsRequired();
            builder.Property(e => e.Name).HasColumnName("name").HasColumnType("varchar(50)");
            // is_lock and is_occupy are required bool columns, unlike the optional lock flag on
            // zones.
            builder.Property(e => e.IsLock).HasColumnName("is_lock").HasColumnType("bool").IsRequired();
            builder.Property(e => e.IsOccupy).HasColumnName("is_occupy").HasColumnType("bool").IsRequired();
            builder.Property(e => e.OccupyCarId).HasColumnName("occupy_car_id").HasColumnType("varchar(50)");
            builder.Property(e => e.CarEnterTime).HasColumnName("car_enter_time").HasColumnType("timestamp");
            builder.Property(e => e.CarLeaveTime).HasColumnName("car_leave_time").HasColumnType("timestamp");
            builder.Property(e => e.NodeId).HasColumnName("node_id").HasColumnType("varchar(50)").IsRequired();
            builder.Property(e => e.SequenceId).HasColumnName("sequence_id").HasColumnType("int4").IsRequired();
            builder.Property(e => e.NodeDescription).HasColumnName("node_description").HasColumnType("text");
            builder.Property(e => e.Released).HasColumnName("released").HasColumnType("bool").IsRequired();
            builder.Property(e => e.Rule).HasColumnName("rule").HasColumnType("text");
            // SetNull means deleting the occupying car clears occupy_car_id and keeps the node;
            // this works because occupy_car_id is not marked required.
            builder.HasOne(e => e.OccupyCar).WithMany(e => e.NodeOccupyCars).HasForeignKey(e => e.OccupyCarId).OnDelete(DeleteBehavior.SetNull);
            // The position table carries the foreign key, NodePositionEntity.NodeId, which its own
            // configuration indexes uniquely, so each node has at most one position. Deleting the
            // node deletes its position.
            builder.HasOne(e => e.NodePosition).WithOne(e => e.Node).HasForeignKey<NodePositionEntity>(e => e.NodeId).OnDelete(DeleteBehavior.Cascade);
            // A duplicate code or a duplicate node_id is rejected by the database.
            builder.HasIndex(e => e.Code).IsUnique();
            builder.HasIndex(e => e.NodeId).IsUnique();
        }
    }
}
