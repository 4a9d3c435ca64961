/*
 * Maps trajectories to table order_trajectory. Each row has a required EdgeId, a float8 Degree and
 * a KnotVector stored as jsonb.
 */
using Common.Service.Entities.Types;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace WELBEZO.Data.Entities.Order.Types
{
    /// <summary>
    /// IEntityTypeConfiguration 轨迹配置类 / EF configuration of TrajectoryEntity
    /// </summary>
    public class TrajectoryEntityType : AuditEntityType<TrajectoryEntity>
    {
        /// <summary>
        /// 配置表名、列名和关系 / configure table, columns and relations
        /// </summary>
        public override void Configure(EntityTypeBuilder<TrajectoryEntity> builder)
        {
            base.Configure(builder);
            builder.ToTable("order_trajectory");
            builder.Property(e => e.EdgeId).HasColumnName("edge_id").HasColumnType("varchar(50)").IsRequired();
            builder.Property(e => e.Degree).HasColumnName("degree").HasColumnType("float8");
            builder.Property(e => e.KnotVector).HasColumnName("knot_vector").HasColumnType("jsonb");
            // The unique index allows at most one trajectory per EdgeId, so a second insert for
            // the same edge is rejected. No relationship to an edge table is configured here.
            builder.HasIndex(e => e.EdgeId).IsUnique();
        }
    }
}
