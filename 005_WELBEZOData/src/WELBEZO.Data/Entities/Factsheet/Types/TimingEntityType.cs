/*
 * Maps TimingEntity to factsheet_timing with one required link column and four interval values
 * stored as float8.
 */
using Common.Service.Entities.Types;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace WELBEZO.Data.Entities.Factsheet.Types;

public class TimingEntityType : AuditEntityType<TimingEntity>
{
    public override void Configure(EntityTypeBuilder<TimingEntity> builder)
    {
        base.Configure(builder);

        builder.ToTable("factsheet_timing");

        // The ProtocolLimitsId property is stored in a column named factsheet_id, so raw SQL must
        // use that column name.
        builder.Property(x => x.ProtocolLimitsId).HasColumnName("factsheet_id").HasColumnType("varchar(50)").IsRequired();
        builder.Property(x => x.MinOrderInterval).HasColumnName("min_order_interval").HasColumnType("float8").IsRequired();
        builder.Property(x => x.MinStateInterval).HasColumnName("min_state_interval").HasColumnType("float8").IsRequired();
        // DefaultStateInterval and VisualizationInterval are not marked required, unlike the two
        // minimum intervals above.
        builder.Property(x => x.DefaultStateInterval).HasColumnName("default_state_interval").HasColumnType("float8");
        builder.Property(x => x.VisualizationInterval).HasColumnName("visualization_interval").HasColumnType("float8");

        // The unique index allows at most one timing row for each ProtocolLimitsId value.
        builder.HasIndex(x => x.ProtocolLimitsId).IsUnique();
    }
}
