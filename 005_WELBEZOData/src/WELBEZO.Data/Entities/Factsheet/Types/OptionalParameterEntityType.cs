/*
 * Maps optional parameters to the factsheet_optional_parameter table as many-to-one children of a
 * protocol features row, each carrying parameter, support and description values.
 */
using Common.Service.Entities.Types;
using WELBEZO.Data.Entities.Factsheet;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace WELBEZO.Data.Entities.Factsheet.Types;

/// <inheritdoc />
public class OptionalParameterEntityType : AuditEntityType<OptionalParameterEntity>
{
    /// <inheritdoc />
    public override void Configure(EntityTypeBuilder<OptionalParameterEntity> builder)
    {
        base.Configure(builder);

        builder.ToTable("factsheet_optional_parameter");

        builder.Property(e => e.ProtocolFeaturesId).HasColumnName("protocol_features_id").HasColumnType("varchar(50)").IsRequired();
        // Parameter and support are required and limited to 50 characters, while description is
        // unbounded text.
        builder.Property(e => e.Parameter).HasColumnName("parameter").HasColumnType("varchar(50)").IsRequired();
        builder.Property(e => e.Support).HasColumnName("support").HasColumnType("varchar(50)").IsRequired();
        builder.Property(e => e.Description).HasColumnName("description").HasColumnType("text");

        // Deleting a protocol features row also deletes its optional parameters by cascade, so
        // none are left pointing at a missing parent.
        builder.HasOne(e => e.ProtocolFeatures)
            .WithMany(e => e.OptionalParameters)
            .HasForeignKey(e => e.ProtocolFeaturesId)
            .OnDelete(DeleteBehavior.Cascade);

        // The index is not unique, because one protocol features row can own many parameters. It
        // speeds up lookups by parent.
        builder.HasIndex(e => e.ProtocolFeaturesId);
    }
}
