/*
 * Maps control points to base_control_point, storing x, y and weight as PostgreSQL float8 and
 * linking each point to its trajectory through trajectory_id.
 */
using Common.Service.Entities.Types;
using WELBEZO.Data.Entities.Base;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace WELBEZO.Data.Entities.Base.Types
{
    /// <summary> 控制点实体类型映射 </summary>
    public class ControlPointEntityType : AuditEntityType<ControlPointEntity>
    {
        /// <summary> 配置实体 </summary>
        /// <param name="builder">实体构建器</param>
        public override void Configure(EntityTypeBuilder<ControlPointEntity> builder)
        {
            // The shared audit mapping runs first, so the table-specific settings below are
            // layered on top of it.
            base.Configure(builder);
            builder.ToTable("base_control_point");
            builder.Property(e => e.TrajectoryId).HasColumnName("trajectory_id").HasColumnType("varchar(50)").IsRequired(true);
            builder.Property(e => e.X).HasColumnName("x").HasColumnType("float8").IsRequired(true);
            builder.Property(e => e.Y).HasColumnName("y").HasColumnType("float8").IsRequired(true);
            builder.Property(e => e.Weight).HasColumnName("weight").HasColumnType("float8");

            // Deleting a trajectory deletes its control points in the database.
            builder.HasOne(e => e.Trajectory).WithMany(e => e.ControlPoints).HasForeignKey(e => e.TrajectoryId).OnDelete(DeleteBehavior.Cascade);

            // Not unique: one trajectory owns many points.
            builder.HasIndex(e => e.TrajectoryId);
        }
    }
}
