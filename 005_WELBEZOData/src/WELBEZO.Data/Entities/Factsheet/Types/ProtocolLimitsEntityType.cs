/*
 * Maps protocol limits to the factsheet_protocol_limits table, one row per factsheet. It links the
 * row one-to-one to its string-length, array-length and timing rows, and each of those holds the
 * foreign key ProtocolLimitsId.
 */
using Common.Service.Entities.Types;
using WELBEZO.Data.Entities.Factsheet;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace WELBEZO.Data.Entities.Factsheet.Types;

/// <inheritdoc />
public class ProtocolLimitsEntityType : AuditEntityType<ProtocolLimitsEntity>
{
    /// <inheritdoc />
    public override void Configure(EntityTypeBuilder<ProtocolLimitsEntity> builder)
    {
        base.Configure(builder);

        builder.ToTable("factsheet_protocol_limits");

        builder.Property(e => e.FactsheetId).HasColumnName("factsheet_id").HasColumnType("varchar(50)").IsRequired();

        // In a one-to-one relationship, HasForeignKey must name the dependent type, because either
        // side could hold the key. Deleting a protocol limits row also deletes its string-length
        // row by cascade, and the two relationships below do the same for the array-length and
        // timing rows.
        builder.HasOne(e => e.MaxStringLens)
            .WithOne(e => e.ProtocolLimits)
            .HasForeignKey<MaxStringLensEntity>(e => e.ProtocolLimitsId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasOne(e => e.MaxArrayLens)
            .WithOne(e => e.ProtocolLimits)
            .HasForeignKey<MaxArrayLensEntity>(e => e.ProtocolLimitsId)
            .OnDelete(DeleteBehavior.Cascade);

        builder.HasOne(e => e.Timing)
            .WithOne(e => e.ProtocolLimits)
            .HasForeignKey<TimingEntity>(e => e.ProtocolLimitsId)
            .OnDelete(DeleteBehavior.Cascade);

        // The index is unique, so a factsheet has at most one protocol limits row.
        builder.HasIndex(e => e.FactsheetId).IsUnique();
    }
}
