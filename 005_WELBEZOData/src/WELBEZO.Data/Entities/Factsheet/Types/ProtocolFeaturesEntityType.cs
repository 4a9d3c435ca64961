/*
 * Maps protocol features to the factsheet_protocol_features table with only a required factsheet
 * id. Its optional parameters are children whose relationship is configured from their own side.
 */
using Common.Service.Entities.Types;
using WELBEZO.Data.Entities.Factsheet;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace WELBEZO.Data.Entities.Factsheet.Types;

/// <inheritdoc />
public class ProtocolFeaturesEntityType : AuditEntityType<ProtocolFeaturesEntity>
{
    /// <inheritdoc />
    public override void Configure(EntityTypeBuilder<ProtocolFeaturesEntity> builder)
    {
        base.Configure(builder);

        builder.ToTable("factsheet_protocol_features");

        builder.Property(e => e.FactsheetId).HasColumnName("factsheet_id").HasColumnType("varchar(50)").IsRequired();

        // The unique index keeps one protocol features row per factsheet.
        builder.HasIndex(e => e.FactsheetId).IsUnique();
    }
}
