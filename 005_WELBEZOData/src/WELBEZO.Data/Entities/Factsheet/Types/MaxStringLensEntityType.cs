/*
 * Maps string-length limits to the factsheet_max_string_lens table. It has the same shape as the
 * array-length mapping: a required key to the owning protocol limits row, plus required int4
 * lengths and one flag.
 */
using Common.Service.Entities.Types;
using WELBEZO.Data.Entities.Factsheet;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace WELBEZO.Data.Entities.Factsheet.Types;

/// <inheritdoc />
public class MaxStringLensEntityType : AuditEntityType<MaxStringLensEntity>
{
    /// <inheritdoc />
    public override void Configure(EntityTypeBuilder<MaxStringLensEntity> builder)
    {
        base.Configure(builder);

        builder.ToTable("factsheet_max_string_lens");

        // As in the array-length mapping, ProtocolLimitsId is stored in the factsheet_id column.
        builder.Property(e => e.ProtocolLimitsId).HasColumnName("factsheet_id").HasColumnType("varchar(50)").IsRequired();
        builder.Property(e => e.MsgLen).HasColumnName("msg_len").HasColumnType("int4").IsRequired();
        builder.Property(e => e.TopicSerialLen).HasColumnName("topic_serial_len").HasColumnType("int4").IsRequired();
        builder.Property(e => e.TopicElemLen).HasColumnName("topic_elem_len").HasColumnType("int4").IsRequired();
        builder.Property(e => e.IdLen).HasColumnName("id_len").HasColumnType("int4").IsRequired();
        // This is the only setting here that is not a length, and it is stored as a required
        // PostgreSQL bool.
        builder.Property(e => e.IdNumericalOnly).HasColumnName("id_numerical_only").HasColumnType("bool").IsRequired();
        builder.Property(e => e.EnumLen).HasColumnName("enum_len").HasColumnType("int4").IsRequired();
        builder.Property(e => e.LoadIdLen).HasColumnName("load_id_len").HasColumnType("int4").IsRequired();

        // The unique index allows one string-length row per protocol limits row.
        builder.HasIndex(e => e.ProtocolLimitsId).IsUnique();
    }
}
