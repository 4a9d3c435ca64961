/*
 * Maps car-on-edge records to table data_car_edge. Besides the required CarId and EdgeId foreign
 * keys, each row stores the car and edge codes as required strings, an optional Type and a float8
 * Process value. Deleting the car or the edge cascades to these rows, and both key columns are
 * indexed.
 */
using Common.Service.Entities.Types;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore;

namespace WELBEZO.Data.Entities.Data.Types
{
    /// <summary>
    /// IEntityTypeConfiguration 车辆边配置类 / EF configuration of CarEdgeEntity
    /// </summary>
    public class CarEdgeEntityType : AuditEntityType<CarEdgeEntity>
    {
        /// <summary>
        /// 配置表名、列名和关系 / configure table, columns and relations
        /// </summary>
        public override void Configure(EntityTypeBuilder<CarEdgeEntity> builder)
        {
            base.Configure(builder);
            builder.ToTable("data_car_edge");
            builder.Property(e => e.CarId).HasColumnName("car_id").HasColumnType("varchar(50)").IsRequired();
            builder.Property(e => e.EdgeId).HasColumnName("edge_id").HasColumnType("varchar(50)").IsRequired();
            // The codes sit beside the ids, so a row can be read without a join. No constraint
            // configured here ties a code to the row that its id points at.
            builder.Property(e => e.CarCode).HasColumnName("car_code").HasColumnType("varchar(50)").IsRequired();
            builder.Property(e => e.EdgeCode).HasColumnName("edge_code").HasColumnType("varchar(50)").IsRequired();
            builder.Property(e => e.Type).HasColumnName("type").HasColumnType("varchar(50)");
            builder.Property(e => e.Process).HasColumnName("process").HasColumnType("float8");
            builder.HasOne(e => e.Car).WithMany(e => e.CarEdges).HasForeignKey(e => e.CarId).OnDelete(DeleteBehavior.Cascade);
            builder.HasOne(e => e.Edge).WithMany(e => e.CarEdges).HasForeignKey(e => e.EdgeId).OnDelete(DeleteBehavior.Cascade);
            builder.HasIndex(e => e.CarId);
            builder.HasIndex(e => e.EdgeId);
        }
    }
}
