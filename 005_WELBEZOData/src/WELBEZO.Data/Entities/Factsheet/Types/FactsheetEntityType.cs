/*
 * Maps FactsheetEntity to factsheet_factsheet and makes it the root of the factsheet tables: it
 * belongs to one car and owns seven one-to-one sections. Each HasForeignKey<T> names the dependent
 * type, so the factsheet_id column lives in the section's table, not here. Every link cascades.
 * Deleting a car deletes its factsheets, and deleting a factsheet deletes its sections and,
 * through them, the action, envelope and load rows configured in the other types.
 */
using WELBEZO.Data.Entities.Factsheet;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace WELBEZO.Data.Entities.Factsheet.Types;

/// <summary>
/// EntityTypeBuilder default
/// </summary>
public class FactsheetEntityType : Common.Service.Entities.Types.AuditEntityType<FactsheetEntity> {
    public override void Configure(EntityTypeBuilder<FactsheetEntity> builder) {
        base.Configure(builder);

        // Table
        builder.ToTable("factsheet_factsheet");

        // Field
        builder.Property(e => e.CarId)
            .HasColumnName("car_id")
            .HasColumnType("varchar(50)")
            .IsRequired();
        builder.Property(e => e.Manufacturer)
            .HasColumnName("manufacturer")
            .HasColumnType("varchar(50)")
            .IsRequired();
        // The three identifying columns are all NOT NULL and capped at 50 characters.
        builder.Property(e => e.SerialNumber)
            .HasColumnName("serial_number")
            .HasColumnType("varchar(50)")
            .IsRequired();

        // Relationships
        builder.HasOne(e => e.Car).WithMany(e => e.Factsheets).HasForeignKey(e => e.CarId).OnDelete(DeleteBehavior.Cascade);
        // The generic argument names the dependent type, so FactsheetId here is the section's
        // property, not the factsheet's. The same pattern repeats for each section below.
        builder.HasOne(e => e.TypeSpecification).WithOne(e => e.Factsheet).HasForeignKey<TypeSpecificationEntity>(e => e.FactsheetId).OnDelete(DeleteBehavior.Cascade);
        builder.HasOne(e => e.PhysicalParameters).WithOne(e => e.Factsheet).HasForeignKey<PhysicalParametersEntity>(e => e.FactsheetId).OnDelete(DeleteBehavior.Cascade);
        builder.HasOne(e => e.ProtocolLimits).WithOne(e => e.Factsheet).HasForeignKey<ProtocolLimitsEntity>(e => e.FactsheetId).OnDelete(DeleteBehavior.Cascade);
        builder.HasOne(e => e.ProtocolFeatures).WithOne(e => e.Factsheet).HasForeignKey<ProtocolFeaturesEntity>(e => e.FactsheetId).OnDelete(DeleteBehavior.Cascade);
        builder.HasOne(e => e.AgvGeometry).WithOne(e => e.Factsheet).HasForeignKey<AgvGeometryEntity>(e => e.FactsheetId).OnDelete(DeleteBehavior.Cascade);
        builder.HasOne(e => e.LoadSpecification).WithOne(e => e.Factsheet).HasForeignKey<LoadSpecificationEntity>(e => e.FactsheetId).OnDelete(DeleteBehavior.Cascade);
        builder.HasOne(e => e.LocalizationParameters).WithOne(e => e.Factsheet).HasForeignKey<LocalizationParametersEntity>(e => e.FactsheetId).OnDelete(DeleteBehavior.Cascade);
    }
}
