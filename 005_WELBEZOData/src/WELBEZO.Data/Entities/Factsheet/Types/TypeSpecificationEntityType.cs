/*
 * Maps TypeSpecificationEntity to factsheet_type_specification, holding a series name, kinematic
 * and class strings, a maximum load mass and two JSON lists. Columns use PostgreSQL type names
 * such as varchar, float8 and jsonb, so this mapping expects a PostgreSQL provider.
 */
using Common.Service.Entities.Types;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace WELBEZO.Data.Entities.Factsheet.Types;

public class TypeSpecificationEntityType : AuditEntityType<TypeSpecificationEntity>
{
    public override void Configure(EntityTypeBuilder<TypeSpecificationEntity> builder)
    {
        base.Configure(builder);

        builder.ToTable("factsheet_type_specification");

        // Required link to the owning factsheet; the unique index below makes it one specification
        // per factsheet.
        builder.Property(x => x.FactsheetId).HasColumnName("factsheet_id").HasColumnType("varchar(50)").IsRequired();
        builder.Property(x => x.SeriesName).HasColumnName("series_name").HasColumnType("varchar(50)").IsRequired();
        // varchar(50) limits these strings to 50 characters, so PostgreSQL rejects a longer value
        // when it is saved.
        builder.Property(x => x.SeriesDescription).HasColumnName("series_description").HasColumnType("varchar(50)");
        builder.Property(x => x.AgvKinematic).HasColumnName("agv_kinematic").HasColumnType("varchar(50)").IsRequired();
        builder.Property(x => x.AgvClass).HasColumnName("agv_class").HasColumnType("varchar(50)").IsRequired();
        builder.Property(x => x.MaxLoadMass).HasColumnName("max_load_mass").HasColumnType("float8").IsRequired();
        // LocalizationTypes and NavigationTypes go into jsonb columns and are required, so each
        // must hold a value, even an empty list.
        builder.Property(x => x.LocalizationTypes).HasColumnName("localization_types").HasColumnType("jsonb").IsRequired();
        builder.Property(x => x.NavigationTypes).HasColumnName("navigation_types").HasColumnType("jsonb").IsRequired();

        // A second specification row with the same FactsheetId fails on insert.
        builder.HasIndex(x => x.FactsheetId).IsUnique();
    }
}
