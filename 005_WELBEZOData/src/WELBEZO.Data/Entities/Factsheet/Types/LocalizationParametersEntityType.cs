/*
 * Maps the localization parameters entity to its own table, with a required factsheet id and an
 * optional text description, on top of the base type's configuration.
 */
using Common.Service.Entities.Types;
using WELBEZO.Data.Entities.Factsheet;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace WELBEZO.Data.Entities.Factsheet.Types;

/// <inheritdoc />
public class LocalizationParametersEntityType : AuditEntityType<LocalizationParametersEntity>
{
    /// <inheritdoc />
    public override void Configure(EntityTypeBuilder<LocalizationParametersEntity> builder)
    {
        base.Configure(builder);

        builder.ToTable("factsheet_localization_parameters");

        builder.Property(e => e.FactsheetId).HasColumnName("factsheet_id").HasColumnType("varchar(50)").IsRequired();
        builder.Property(e => e.Description).HasColumnName("description").HasColumnType("text");

        // The unique index allows at most one row per factsheet id, so the database rejects a
        // second insert for the same factsheet.
        builder.HasIndex(e => e.FactsheetId).IsUnique();
    }
}
